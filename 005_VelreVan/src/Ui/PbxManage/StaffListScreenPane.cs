/*
 * Shows a searchable, filterable list of staff rows in WPF. A caller builds StaffListScreenPane
 * with a set of callbacks, places Root in its layout, and calls Render with each new immutable
 * PmStaffListView snapshot. Render clears and rebuilds the header, filter chips and rows from that
 * snapshot. Typing, picking a chip, clicking a row or pressing Add only invokes the matching
 * callback, so the list content changes only when a later snapshot is rendered. _rowById maps
 * operator ids to row buttons so that focus can be put back on a row after a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Themes;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// Everything one Render needs. Load chooses between the row list and the loading, unavailable or
/// revoked messages, and Query defaults to empty when no search text is given.
/// </summary>
internal sealed record PmStaffListView(
    PbxHubLoad Load,
    PhoneSsContext Ctx,
    PbxOverview Overview,
    IReadOnlyList<PbxStaffRow> Rows,
    PbxStaffFilter Filter,
    string? Selected,
    TimeZoneInfo Zone,
    string Query = "");

/// <summary>
/// Callbacks through which the pane reports user input. Select receives the operator id of the
/// clicked row, and Search receives the raw search text.
/// </summary>
internal sealed record PmStaffListActions(
    Action Add,
    Action<string> Search,
    Action<PbxStaffFilter> Filter,
    Action<string> Select,
    Action<string> Why,
    Action Retry);

internal sealed class StaffListScreenPane
{
    public const string HeaderBack = "\uE72B";

    private readonly PmStaffListActions _a;
    private readonly StackPanel _head = new();
    private readonly TextBox _search;
    private readonly WrapPanel _chips = new IdWrap { Margin = new Thickness(0, 6, 0, 6) };
    private readonly StackPanel _rows = new IdStack();
    /// <summary>
    /// Filled only by RowOf during Render, keyed by operator id with ordinal comparison. If two
    /// rows share an id, the later row replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, Button> _rowById = new(StringComparer.Ordinal);
    private PmStaffListView? _view;

    public StaffListScreenPane(PmStaffListActions actions)
    {
        _a = actions;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }
            .TestId(PhoneUiElements.Id(PhoneUiElement.PmStaffList));
        Root.Children.Add(_head);
        _search = PmKit.Field("", "pm_staff_search", 64);
        AutomationProperties.SetName(_search, SsText.T("pmStaffSearch"));
        _search.ToolTip = SsText.T("pmStaffSearch");
        // Fires on every text change, not only on commit. A null Text is passed on as an empty
        // string.
        _search.TextChanged += (_, _) => _a.Search(_search.Text ?? "");
        Root.Children.Add(_search);
        Root.Children.Add(_chips.TestId("pm_staff_filters"));
        Root.Children.Add(_rows.TestId("pm_staff_rows").A11yName(SsText.T("pmStaffTitle")));
    }

    public StackPanel Root { get; }

    public void Render(PmStaffListView v)
    {
        _view = v;
        _head.Children.Clear();
        _chips.Children.Clear();
        // Must run before the rows are cleared, because a detached button no longer reports
        // keyboard focus. The id found here is used after the rebuild to put focus back on the
        // same operator's row.
        string? focusedId = _rows.IsKeyboardFocusWithin ? _rowById.FirstOrDefault(kv => kv.Value.IsKeyboardFocusWithin).Key : null;
        _rows.Children.Clear();
        _rowById.Clear();
        // The add state is worked out once and shared by the header button and the empty-roster
        // button, so both stay consistent.
        var add = PbxStaffModel.State("staff.add", v.Ctx, v.Overview);
        var head = new DockPanel { LastChildFill = true };
        var addB = PmKit.Action(SsText.T("pmStaffAdd"), add, PhoneUiElements.Id(PhoneUiElement.PmStaffAdd), true, _a.Add, _a.Why);
        DockPanel.SetDock(addB, Dock.Right);
        head.Children.Add(addB);
        head.Children.Add(PmKit.Title(SsText.T("pmStaffTitle")));
        _head.Children.Add(head);
        foreach (var filter in Enum.GetValues<PbxStaffFilter>())
        {
            // Each Checked handler uses the filter value of its own iteration.
            var picked = filter;
            var chip = Kit.Radio(new RadioButton
            {
                Content = SsText.T(filter switch
                {
                    PbxStaffFilter.Problem => "pmFilterProblem",
                    PbxStaffFilter.Offline => "pmFilterOffline",
                    PbxStaffFilter.NoPhone => "pmFilterNoPhone",
                    _ => "pmFilterAll"
                }),
                GroupName = "pm_staff_filter",
                IsChecked = filter == v.Filter,
                Margin = new Thickness(0, 0, 14, 4)
            }.TestId("pm_staff_filter_" + filter.ToString().ToLowerInvariant()));
            // Calls back only when the chosen filter differs from the one in the current snapshot.
            // Checking the chip that is already active therefore does not raise Filter again.
            chip.Checked += (_, _) => { if (_view?.Filter != picked) _a.Filter(picked); };
            _chips.Children.Add(chip);
        }
        // Rows are built only in the default branch. In the other states _rowById stays empty, so
        // neither focus restore nor FocusSelected can find a row.
        switch (v.Load)
        {
            case PbxHubLoad.Loading:
                _rows.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_staff_loading"));
                break;
            case PbxHubLoad.Unavailable:
                _rows.Children.Add(Kit.Text(VelreVan.Strings.PhoneStrings.ManageUnavailable, "Garvora.Text.Body", 8).TestId("pm_staff_unavailable"));
                _rows.Children.Add(Kit.Button(SsText.T("pmRetry"), true, "pm_staff_retry", _a.Retry));
                break;
            case PbxHubLoad.Revoked:
                _rows.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked"), "Garvora.Text.Body", 8).TestId("pm_staff_revoked"));
                break;
            default:
                IReadOnlyList<PbxStaffRow> shown = PbxStaffModel.Filter(v.Rows, v.Query, v.Filter);
                // An empty roster is told apart from a search or filter that matched nothing. Only
                // the empty roster offers the add-first-staff button.
                if (v.Rows.Count == 0)
                {
                    _rows.Children.Add(Kit.Text(SsText.T("pmStaffEmpty"), "Garvora.Text.Body", 12).TestId("pm_staff_empty"));
                    _rows.Children.Add(PmKit.Action(SsText.T("pmHubAddFirstStaff"), add, "pm_staff_empty_add", true, _a.Add, _a.Why));
                }
                else if (shown.Count == 0)
                    _rows.Children.Add(Kit.Caption(SsText.T("pmNothingFound"), 12).TestId("pm_staff_nothing"));
                else
                {
                    foreach (var row in shown)
                        _rows.Children.Add(RowOf(row, v));
                }
                // This succeeds only when the previously focused operator is still among the shown
                // rows. Otherwise focus is not moved.
                if (focusedId is not null && _rowById.TryGetValue(focusedId, out var focused))
                    focused.Focus();
                break;
        }
    }

    /// <summary>Put focus on the selected row if it survived the refresh, the Search box
    /// otherwise.</summary>
    public void FocusSelected()
    {
        string? sel = _view?.Selected;
        // Reads the selected id from the last rendered snapshot.
        if (sel is not null && _rowById.TryGetValue(sel, out var row))
            row.Focus();
        else _search.Focus();
    }

    private Button RowOf(PbxStaffRow r, PmStaffListView v)
    {
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Kit.Text(r.Op.Extension + " · " + r.Op.Display, "Garvora.Text.Body"));
        // Empty parts are left out before joining. For example, an empty person text and a state
        // text of "Offline" give a detail of just "Offline", with no separator.
        string detail = string.Join(" · ", new[] { PbxStaffModel.PersonText(r, PmKit.T), PbxStaffModel.StateText(r, PmKit.T, v.Zone) }
            .Where(s => !string.IsNullOrEmpty(s)));
        if (detail.Length > 0) body.Children.Add(Kit.Caption(detail));
        var devices = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        foreach (var (label, level) in r.Devices)
        {
            var d = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 0) };
            var dot = PmKit.Dot(level, 8);
            dot.Margin = new Thickness(0, 0, 4, 0);
            d.Children.Add(dot);
            d.Children.Add(Kit.Caption(PmKit.Platform(label)));
            devices.Children.Add(d);
        }
        // The device strip is added only when the row lists at least one device.
        if (devices.Children.Count > 0) body.Children.Add(devices);
        var dock = new DockPanel();
        var sign = PmKit.Dot(r.Level, 12);
        sign.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(sign, Dock.Left);
        dock.Children.Add(sign);
        dock.Children.Add(body);
        var row = new Button
        {
            Content = dock,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 2, 0, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(r.Op.Id == v.Selected ? 2 : 0)
        }.TestId("pm_staff_row_" + r.Op.Extension);
        row.SetResourceReference(Button.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        // For example, extension 101 with display "Front desk" and detail "Offline" is read as
        // "101 Front desk, Offline".
        AutomationProperties.SetName(row, r.Op.Extension + " " + r.Op.Display + (detail.Length > 0 ? ", " + detail : ""));
        AutomationProperties.SetItemStatus(row, r.Level.ToString().ToLowerInvariant());
        string id = r.Op.Id;
        // The id is copied into a local so the click handler reports this row's operator id.
        row.Click += (_, _) => _a.Select(id);
        _rowById[id] = row;
        return row;
    }
}
