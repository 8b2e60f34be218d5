/*
 * Renders the rule list into Root, and each Render discards and rebuilds every row from a
 * PmRulesListView. Depending on the load state it shows a progress bar, an unavailable message
 * with a retry button, a revoked-access message, or one button per rule card in a fixed order.
 * _rowByCard maps each card to its current button. This lets keyboard focus return to the same
 * card after a rebuild and lets FocusSelected move focus on request. Clicking any row calls the
 * Select action, and a rule the summary marks with a reason is only shown as disabled.
 */
namespace VelreVan.Ui.PbxManage;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.Manage.Pbx;
using VelreVan.Strings;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

/// <summary>The rule list with its current state. Rendering only.</summary>
internal sealed class RulesScreenPane
{
    public const string HeaderBack = "\uE72B";

    private readonly PmRulesListActions _a;
    private readonly StackPanel _rows = new IdStack();
    /// <summary>
    /// Cleared together with the rows, so it only ever holds buttons that are currently on screen.
    /// </summary>
    private readonly Dictionary<PbxRuleCard, Button> _rowByCard = [];

    public RulesScreenPane(PmRulesListActions actions)
    {
        _a = actions;
        Root = new IdStack
        {
            Margin = new(16, 8, 16, 16),
        }.TestId(PhoneUiElements.Id(PhoneUiElement.PmPoliciesView));

        Root.Children.Add(PmKit.Title(SsText.T("pmRulesTitle")));
        Root.Children.Add(_rows.TestId("pm_rules_cards").A11yName(SsText.T("pmRulesTitle")));
    }

    public StackPanel Root { get; }

    public void Render(PmRulesListView v)
    {
        // Remember which card had keyboard focus, to restore it after the rebuild.
        PbxRuleCard? had = null;
        // If more than one row reports focus within, the last match wins.
        foreach (var (card, row) in _rowByCard)
            if (row.IsKeyboardFocusWithin)
                had = card;

        // Both are cleared together to keep the map in step with the visible rows.
        _rows.Children.Clear();
        _rowByCard.Clear();
        switch (v.Load)
        {
            case PbxHubLoad.Loading:
                _rows.Children.Add(new ProgressBar
                {
                    IsIndeterminate = true,
                    Height = 4,
                    Margin = new(0, 8, 0, 0),
                }.TestId("pm_rules_loading"));
                break;

            case PbxHubLoad.Unavailable:
                _rows.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable, "Garvora.Text.Body", 8).TestId("pm_rules_unavailable"));
                _rows.Children.Add(Kit.Button(SsText.T("pmRetry"), primary: true, "pm_rules_retry", _a.Retry));
                break;

            case PbxHubLoad.Revoked:
                _rows.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked"), "Garvora.Text.Body", 8).TestId("pm_rules_revoked"));
                break;

            // Any other load state counts as loaded and shows seven rows, always in this order.
            default:
                Row("pm_rules_translate", PbxRuleCard.Translate, v);
                Row("pm_rules_intercom", PbxRuleCard.Intercom, v);
                Row("pm_rules_recording", PbxRuleCard.Recording, v);
                Row("pm_rules_presence", PbxRuleCard.Presence, v);
                Row("pm_rules_connection", PbxRuleCard.Connection, v);
                Row("pm_rules_security", PbxRuleCard.Security, v);
                Row("pm_rules_hours", PbxRuleCard.Hours, v);

                // Focus is restored only here, because the loading, unavailable and revoked states
                // have no rows to focus.
                if (had is { } backTo &&
                    _rowByCard.TryGetValue(backTo, out var back))
                    back.Focus();
                break;
        }
    }

    /// <summary>Moves keyboard focus to the given card's row, if it is shown.</summary>
    public void FocusSelected(PbxRuleCard? card)
    {
        // Does nothing when the card is null or has no row, for example while loading.
        if (card is { } c && _rowByCard.TryGetValue(c, out var row))
            row.Focus();
    }

    private void Row(string id, PbxRuleCard card, PmRulesListView v)
    {
        // The summary supplies an optional caption line and an optional reason key that marks the
        // rule as disabled.
        var sm = PbxRulesModel.Summary(card, v.Data, v.Ctx, v.Overview, PmKit.T);
        var title = SsText.T(PbxRulesModel.TitleKey(card));
        var text = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

        text.Children.Add(Kit.Text(title));
        if (sm.Text is { } line)
        {
            var caption = Kit.Caption(line);
            caption.TextWrapping = TextWrapping.Wrap;
            text.Children.Add(caption);
        }

        var child = new Button
        {
            Content = text,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Padding = new(8, 6, 8, 6),
            Margin = new(0, 2, 0, 2),
            Background = Brushes.Transparent,
            BorderThickness =
                new(card == v.Selected
                                ? 2
                                : 0),
        }.TestId(id);
        child.SetResourceReference(Control.BorderBrushProperty, "Garvora.Brand.Brand.Brush");

        var row = child;

        // Stays focusable and clickable; the disabled state is only shown and announced.
        AutomationProperties.SetName(
            row,
            sm.Text is { } lab ? title + ", " + lab : title);
        // Disabled rows are dimmed to 0.6 and get the reason as a tooltip and automation help
        // text. Both branches still select the card, so the hub decides what opening a disabled
        // rule does.
        if (sm.Why is { } why)
        {
            row.Opacity = 0.6;
            row.ToolTip = SsText.T(why);
            AutomationProperties.SetHelpText(row, SsText.T(why));
            AutomationProperties.SetItemStatus(row, "disabled");
            row.Click += (_, _) => _a.Select(card);
        }
        else
        {
            row.Click += (_, _) => _a.Select(card);
        }

        // Assignment by indexer means a repeated card would overwrite the earlier button in the
        // map while both stay in the list.
        _rowByCard[card] = row;
        _rows.Children.Add(row);
    }
}
