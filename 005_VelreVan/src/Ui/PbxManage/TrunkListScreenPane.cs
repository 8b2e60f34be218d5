/*
 * Builds the WPF trunk list screen for PBX management: a header with a gated Add button and a
 * title, over a rows panel. Render rebuilds both panels from a PmTrunkListView on every call. For
 * loading, unavailable or revoked states it shows a matching message and stops; otherwise it shows
 * an empty-state prompt or one button per trunk. It then restores keyboard focus to the trunk row
 * that held it before the rebuild. FocusSelected reuses the id-to-button map from the last Render,
 * so it only works after rows have been built.
 */
using System.Collections.Generic;
using System.Linq;
using VelreVan.Manage.Pbx;
using VelreVan.Strings;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

// pm_trunks rows: gated Add (trunk.add), row Select (pm_trunk_row_{id}),
// in-app Retry after a load failure.
internal sealed record PmTrunkListActions(
    System.Action Add, System.Action<string> Select, System.Action<string> Why,
    System.Action Retry);

internal sealed class TrunkListScreenPane
{
    public const string HeaderBack = "\uE72B";

    private readonly PmTrunkListActions _a;
    private readonly System.Windows.Controls.StackPanel _head = new();
    private readonly System.Windows.Controls.StackPanel _rows = new IdStack();
    /// <summary>
    /// Maps trunk id to its row button with ordinal comparison. It is cleared and refilled on each
    /// Render, and is what focus restore and FocusSelected look up.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Controls.Button> _rowById = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Last view passed to Render; while it is null, FocusSelected does nothing.
    /// </summary>
    private PmTrunkListView? _view;

    public TrunkListScreenPane(PmTrunkListActions actions)
    {
        _a = actions;
        // The header goes in before the rows, so the header always renders above the list.
        Root = new IdStack { Margin = new System.Windows.Thickness(16, 8, 16, 16) }
            .TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunksList));
        Root.Children.Add(_head);
        Root.Children.Add(_rows.TestId("pm_trunks_rows").A11yName(SsText.T("pmTrunksTitle")));
    }

    public System.Windows.Controls.StackPanel Root { get; }

    public void Render(PmTrunkListView v)
    {
        _view = v;
        _head.Children.Clear();
        // Records which row had focus before the children are cleared, because clearing drops
        // those buttons. If focus is inside the rows panel but not on a row, for example on Retry,
        // FirstOrDefault yields a default pair whose key is null.
        var keep = _rows.IsKeyboardFocusWithin
            ? _rowById.FirstOrDefault(kv => kv.Value.IsKeyboardFocusWithin).Key : null;
        _rows.Children.Clear();
        _rowById.Clear();
        // One gate state is computed here and shared by the header Add button and the empty-state
        // Add button.
        var add = PbxHubModel.State("trunk.add", v.Ctx, v.Overview);
        var head = new System.Windows.Controls.DockPanel { LastChildFill = true };
        var addBtn = PmKit.Action(SsText.T("pmTrunkAddTitle"), add,
            PhoneUiElements.Id(PhoneUiElement.PmTrunkAdd), true, _a.Add, _a.Why);
        // The title is added after the right-docked button, so with LastChildFill it takes the
        // remaining width.
        System.Windows.Controls.DockPanel.SetDock(addBtn, System.Windows.Controls.Dock.Right);
        head.Children.Add(addBtn);
        head.Children.Add(PmKit.Title(SsText.T("pmTrunksTitle")));
        _head.Children.Add(head);
        // Each of these three states returns early, so no rows are built and focus is not
        // restored. Any other load value falls through to the row list.
        switch (v.Load)
        {
            case PbxHubLoad.Loading:
                _rows.Children.Add(new System.Windows.Controls.ProgressBar
                {
                    IsIndeterminate = true, Height = 4,
                    Margin = new System.Windows.Thickness(0, 8, 0, 0),
                }.TestId("pm_trunks_loading"));
                return;
            case PbxHubLoad.Unavailable:
                _rows.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable,
                    "Garvora.Text.Body", 8).TestId("pm_trunks_unavailable"));
                _rows.Children.Add(Kit.Button(SsText.T("pmRetry"), true, "pm_trunks_retry", _a.Retry));
                return;
            case PbxHubLoad.Revoked:
                _rows.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked"), "Garvora.Text.Body", 8)
                    .TestId("pm_trunks_revoked"));
                return;
        }
        if (v.Rows.Count == 0)
        {
            _rows.Children.Add(Kit.Text(SsText.T("pmTrkEmpty"), "Garvora.Text.Body", 12)
                .TestId("pm_trunks_empty"));
            _rows.Children.Add(PmKit.Action(SsText.T("pmTrunkAddTitle"), add,
                "pm_trunks_empty_add", true, _a.Add, _a.Why));
            return;
        }
        foreach (var r in v.Rows)
            _rows.Children.Add(RowOf(r, v));
        // Focus returns only if the same trunk id exists in the new rows. If the trunk is gone,
        // focus is not moved.
        if (keep is not null && _rowById.TryGetValue(keep, out var b))
            b.Focus();
    }

    public void FocusSelected()
    {
        var sel = _view?.Selected;
        if (sel is not null && _rowById.TryGetValue(sel, out var b))
            b.Focus();
    }

    private System.Windows.Controls.Button RowOf(VelreVan.Manage.Pbx.PbxTrunkRow r, PmTrunkListView v)
    {

        var text = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        text.Children.Add(Kit.Text(r.Trunk.Name, "Garvora.Text.Body", 0));
        // This line feeds both the caption and the automation name, so the two always match.
        var sub = PbxTrunkModel.RowText(r, PmKit.T);
        text.Children.Add(Kit.Caption(sub, 0));
        var row = new System.Windows.Controls.DockPanel();
        var dot = PmKit.Dot(r.Status.Level, 12);
        dot.Margin = new System.Windows.Thickness(0, 0, 12, 0);
        System.Windows.Controls.DockPanel.SetDock(dot, System.Windows.Controls.Dock.Left);
        row.Children.Add(dot);
        row.Children.Add(text);

        var container = new System.Windows.Controls.Button
        {
            Content = row,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Padding = new System.Windows.Thickness(8, 6, 8, 6),
            Margin = new System.Windows.Thickness(0, 2, 0, 2),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new System.Windows.Thickness(r.Trunk.Id == v.Selected ? 2 : 0),
        }.TestId("pm_trunk_row_" + r.Trunk.Id);
        // A resource reference rather than a fixed brush, so the border follows resource changes
        // without a re-render.
        container.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
            "Garvora.Brand.Brand.Brush");
        // The dot shows the status level; a11y adds level/off.
        System.Windows.Automation.AutomationProperties.SetName(container,
            r.Trunk.Name + ", " + sub);
        // Screen readers get "off" when the status is off; otherwise they get the level's ToString
        // in lower case.
        System.Windows.Automation.AutomationProperties.SetItemStatus(container,
            r.Status.Off ? "off" : r.Status.Level.ToString().ToLowerInvariant());
        var id = r.Trunk.Id;
        container.Click += (_, _) => _a.Select(id);
        // If two rows share an id, the later row overwrites the earlier one, and focus lookups
        // land on the later row.
        _rowById[id] = container;
        return container;
    }
}

/// <summary>
/// Busy defaults to false and Error to null, so callers can omit both.
/// </summary>
internal sealed record PmTrunkNumbersView(
    VelreVan.SelfServe.PhoneSsContext Ctx,
    VelreVan.Manage.Pbx.PbxOverview Overview,
    VelreVan.Manage.Pbx.PbxTrunk Trunk,
    System.Collections.Generic.IReadOnlyList<VelreVan.Manage.Pbx.PbxLine> Lines,
    System.Collections.Generic.IReadOnlyDictionary<string, string> Goes,
    System.Collections.Generic.IReadOnlyList<VelreVan.Manage.Pbx.PbxDiscovered> Discovered,
    bool Busy = false, string? Error = null);

internal sealed record PmTrunkNumbersActions(
    System.Action<VelreVan.Manage.Pbx.PbxLine, string, bool, string> Update,
    System.Action<string, string> Add,
    System.Action<string, string> Found,
    System.Action<string> Why);
