/*
 * Builds the WPF view for PBX call routing: a closed/open status line with a day/night action,
 * inbound/outbound tabs, per-line inbound sections with rule cards, navigation rows for outbound,
 * ring groups and route check, and a blocklist editor. Render clears Root and rebuilds all of it
 * from a PmRoutesState on every call, and every user action is forwarded to the PmRouteActions
 * given at construction. The only state carried across renders is the blocklist text box: its
 * typed text and keyboard focus are captured before clearing and restored on the new box. RuleBody
 * is internal static, so it can build a rule's switch and web-edit row with any actions object.
 */
namespace VelreVan.Ui.PbxManage;

using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Strings;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

internal sealed class RoutesScreenPane
{
    public const string HeaderBack = "\uE72B";
    /// <summary>
    /// Receives every callback raised from this pane; the pane never changes it after construction.
    /// </summary>
    private readonly PmRouteActions _a;
    /// <summary>
    /// Blocklist number box from the most recent render; it stays null until a render reaches the
    /// blocklist, because loading, error and no-data states return earlier.
    /// </summary>
    private TextBox? _block;

    public RoutesScreenPane(PmRouteActions actions)
    {
        _a = actions;
        // Root is created once and Render only replaces its children, so a host can keep the same
        // panel across renders.
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmRoutesView));
    }

    public StackPanel Root { get; }

    public void Render(PmRoutesState s)
    {
        // Text and focus are read before Clear drops the old box, so a re-render while the user is
        // typing keeps the input and the caret owner; both are handed to Blocklist.
        var typed = _block?.Text;
        var focus = _block?.IsKeyboardFocusWithin == true;
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmRoutesTitle")));
        // Loading, Unavailable and Revoked each show the title plus one indicator and stop; any
        // other Load value falls through to the full view.
        switch (s.Load)
        {
            case PbxHubLoad.Loading:
                Root.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_routes_loading"));
                return;
            case PbxHubLoad.Unavailable:
                Root.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable, "Garvora.Text.Body", 8).TestId("pm_routes_unavailable"));
                Root.Children.Add(Kit.Button(SsText.T("pmRetry"), true, "pm_routes_retry", _a.Retry));
                return;
            case PbxHubLoad.Revoked:
                Root.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked"), "Garvora.Text.Body", 8).TestId("pm_routes_revoked"));
                return;
        }
        // Without canonical route data only the title is shown.
        if (s.Canon is not { } c)
        {
            return;
        }
        // An explicit Closed value wins, otherwise it is computed from Overview; null means the
        // closed state is unknown.
        var closed = s.Closed ?? PbxHubModel.ClosedNow(s.Overview);
        var dayNight = s.S("hub.daynight", "daynight");
        // Only an enabled action is downgraded: unknown closed state turns it off with
        // pmWhyUnknown, and c.PhoneCode false turns it off as web-only. A state that is already
        // off keeps its own reason.
        if (dayNight.IsEnabled)
        {
            dayNight = !closed.HasValue ? PbxElementState.Off("pmWhyUnknown")
                : !c.PhoneCode ? PbxElementState.Off("pmWhyWebOnly")
                : dayNight;
        }

        var status = new StackPanel();
        // Dot level maps null to Unknown, true to Warn, false to Ok; the text prefers ClosedText
        // from RoutingNow and falls back to a key chosen by the same three cases.
        status.Children.Add(PmKit.DotLine(!closed.HasValue ? PbxLevel.Unknown : closed.Value ? PbxLevel.Warn : PbxLevel.Ok, PbxRouteChecks.ClosedText(s.RoutingNow, PmKit.T) ?? SsText.T(!closed.HasValue ? "pmWhyUnknown" : closed.Value ? "pmInboundClosedHoliday" : "pmInboundOpen")));
        // For closed == true the label is pmOpenNow and the call is SetClosed(false); for false or
        // null it is pmCloseDay and SetClosed(true).
        status.Children.Add(PmKit.Action(SsText.T(closed == true ? "pmOpenNow" : "pmCloseDay"), dayNight, PhoneUiElements.Id(PhoneUiElement.PmHubDaynight), false, () => _a.SetClosed(closed != true), _a.Why));
        Root.Children.Add(status);

        // Errors are shown here only while the hub card is current, so errors belonging to other
        // cards stay off this screen.
        if (s.Error is { } e && s.Card == PmRouteCard.Hub)
        {
            Root.Children.Add(PmKit.Error(SsText.T(e), "pm_routes_error"));
            if (s.ErrorWeb)
            {
                Root.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_routes_error_web", _a.EditWeb));
            }
        }

        // Two options, false for inbound and true for outbound; s.OutboundTab picks the selected
        // one and _a.Tab receives the chosen value.
        var tabs = Kit.Segmented(new[] { false, true }, s.OutboundTab, o => SsText.T(o ? "pmRtTabOutbound" : "pmRtTabInbound"), _a.Tab, "pm_routes_tab", o => o ? "pm_routes_tab_out" : "pm_routes_tab_in").TestId("pm_routes_tabs");
        tabs.Margin = new Thickness(0, 12, 0, 0);
        Root.Children.Add(tabs);

        if (s.TrunkFilter is { } filter)
        {
            // Shows the trunk's name when c.Trunk resolves the filter id, otherwise the raw id.
            Root.Children.Add(Kit.Caption(SsText.F("pmTrkFilteredBy", ("name", c.Trunk(filter)?.Name ?? filter)), 2).TestId("pm_routes_filter"));
        }

        // The inbound panel is always built and only collapsed on the outbound tab; the rows added
        // after it appear on both tabs.
        var inbound = new IdStack { Visibility = s.OutboundTab ? Visibility.Collapsed : Visibility.Visible }.TestId("pm_routes_inbound").A11yName(SsText.T("pmRtTabInbound"));
        // Sections already honour TrunkFilter; an empty result gets the empty caption and the loop
        // below adds nothing.
        var sections = PbxRoutes.Inbound(c, s.TrunkFilter);
        if (sections.Count == 0)
        {
            inbound.Children.Add(Kit.Caption(SsText.T("pmTrkEmpty"), 8).TestId("pm_routes_inbound_empty"));
        }

        foreach (var section in sections)
        {
            inbound.Children.Add(SectionOf(section, s, c));
        }

        Root.Children.Add(inbound);

        var outbound = PbxOutbound.View(c);
        // Detail is the fallback label when outbound routing is enabled, otherwise the missing
        // caption; the border marks it when the outbound card is current.
        Root.Children.Add(Nav(SsText.T("pmRouteOutboundTitle"), outbound.Enabled ? PbxOutbound.Label(outbound.Fallback, c, PmKit.T) : SsText.T("pmLtCaptionMissing"), "pm_routes_outbound", s.Card == PmRouteCard.Outbound, _a.OpenOutbound));
        var groups = PbxRingGroups.Groups(c).Count;
        // A count of zero gives a null detail, so no number is shown; other counts are formatted
        // in the current culture.
        Root.Children.Add(Nav(SsText.T("pmRingGroupsTitle"), groups == 0 ? null : groups.ToString(System.Globalization.CultureInfo.CurrentCulture), "pm_routes_groups", s.Card == PmRouteCard.Groups, _a.OpenGroups));
        var check = s.S("route.check");
        var checkLink = Nav(SsText.T("pmRouteCheckTitle"), null, "pm_routes_check", s.Card == PmRouteCard.Check, () => _a.OpenCheck(null));
        // The check row is always added and greyed by the route.check state rather than hidden.
        PmKit.Grey(checkLink, check);
        Root.Children.Add(checkLink);
        if (check.Why is { } why)
        {
            Root.Children.Add(PmKit.WhyLine(why, _a.Why, "pm_routes_check_why"));
        }

        Root.Children.Add(Blocklist(s, c, typed, focus));
    }

    /// <summary>
    /// Selected rows get a 2-unit border, others 0; SetResourceReference keeps the brush following
    /// resource changes.
    /// </summary>
    private static Button Nav(string title, string? detail, string testId, bool selected, Action open)
    {
        var b = Kit.NavRow(title, detail, testId, open);
        b.BorderThickness = new Thickness(selected ? 2 : 0);
        b.SetResourceReference(Control.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        b.Margin = new Thickness(0, 4, 0, 0);
        return b;
    }

    private UIElement SectionOf(PbxInboundSection sec, PmRoutesState s, PbxRouteCanon c)
    {
        // Colons in the id become underscores in the test id, e.g. "line:12" gives
        // "pm_routes_section_line_12".
        var panel = new IdStack { Margin = new Thickness(0, 10, 0, 0) }.TestId("pm_routes_section_" + sec.Id.Replace(':', '_'));
        // A disabled line's title gets the missing caption appended; provider sections fall back
        // to the trunk id when no name is known.
        var heading = sec.Kind switch
        {
            PbxInboundKind.Line => sec.Line.Enabled ? sec.Line.Title : sec.Line.Title + " · " + SsText.T("pmLtCaptionMissing"),
            PbxInboundKind.Provider => SsText.F("pmRtFromTrunk", ("name", sec.TrunkName ?? sec.TrunkId)),
            _ => SsText.T("pmRtAllNumbers"),
        };
        panel.Children.Add(Kit.Label(heading));
        if (sec.Kind == PbxInboundKind.Line)
        {
            var line = sec.Line;
            var shape = PbxRoutes.Shape(c, line.Id);
            // A simple shape is summarised from its single route, a complex one gets generic text,
            // and any other shape reads as routed by general rules.
            var primary = shape switch
            {
                PbxRouteShape.Simple simple => PbxRoutes.Summary(simple.Route, c, PmKit.T),
                PbxRouteShape.Complex => SsText.T("pmRtComplex"),
                _ => SsText.T("pmRtByGeneral"),
            };
            // Only a complex shape adds the explanation detail; the row counts as selected only on
            // the inbound card for this same line.
            var open = Nav(primary, shape is PbxRouteShape.Complex ? SsText.T("pmWhyComplexRule") : null, "pm_routes_line_" + line.Id, s.Card == PmRouteCard.Inbound && s.LineId == line.Id, () => _a.OpenLine(line.Id));
            // The accessible name joins line title and summary, since the button text holds only
            // the summary.
            AutomationProperties.SetName(open, line.Title + ", " + primary);
            panel.Children.Add(open);
            // Rule cards are listed only for complex lines; a simple line shows just its summary
            // row.
            if (shape is PbxRouteShape.Complex)
            {
                foreach (var rule in sec.Rules)
                {
                    panel.Children.Add(RuleCard(rule, s, c));
                }
            }
        }
        else
        {
            // Provider and catch-all sections always list every rule.
            foreach (var rule in sec.Rules)
            {
                panel.Children.Add(RuleCard(rule, s, c));
            }
        }

        return panel;
    }

    private UIElement RuleCard(PbxRouteRule r, PmRoutesState s, PbxRouteCanon c) => Kit.Card(RuleBody(r, s, c, _a), 6);

    internal static StackPanel RuleBody(PbxRouteRule r, PmRoutesState s, PbxRouteCanon c, PmRouteActions a, bool webLink = true)
    {
        var panel = new StackPanel();
        // Each rule has its own toggle state, keyed "toggle:" plus the rule id; an enabled state
        // becomes off when ToggleWhy returns a reason.
        var toggle = s.S("route.toggle", "toggle:" + r.Id);
        if (toggle.IsEnabled && PbxRoutes.ToggleWhy(r) is { } t)
        {
            toggle = PbxElementState.Off(t);
        }

        // The switch label is the rule name, else the localized ComplexKind key, else pmRtComplex.
        var sw = Kit.Switch(r.Name ?? SsText.T(r.ComplexKind ?? "pmRtComplex"), PbxRoutes.Retell(r, c, PmKit.T), r.Enabled, PhoneUiElements.Id(PhoneUiElement.PmRouteToggle) + "_" + r.Id, on => a.Toggle(r.Id, on));
        PmKit.Grey(sw, toggle);
        panel.Children.Add(sw);
        if (toggle.Why is { } why)
        {
            panel.Children.Add(PmKit.WhyLine(why, a.Why, "pm_route_rule_why_" + r.Id));
        }

        // With webLink false only the switch and its reason line are returned.
        if (!webLink)
        {
            return panel;
        }

        var dock = new IdDock { Margin = new Thickness(0, 2, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmRouteComplexEdit) + "_" + r.Id);
        var edit = Kit.TextButton(SsText.T("pmEditWeb"), "pm_route_rule_web_" + r.Id, a.EditWeb);
        DockPanel.SetDock(edit, Dock.Right);
        dock.Children.Add(edit);
        // Caption text is the localized ComplexKind or empty; added last, it fills the space left
        // of the right-docked edit button.
        dock.Children.Add(Kit.Caption(r.ComplexKind is { } k ? SsText.T(k) : string.Empty));
        panel.Children.Add(dock);
        return panel;
    }

    private UIElement Blocklist(PmRoutesState s, PbxRouteCanon c, string? typed, bool focus)
    {
        // One blocklist.edit state greys every remove button as well as the add button and the
        // number box.
        var e = s.S("blocklist.edit", "block");
        var panel = new IdStack { Margin = new Thickness(0, 16, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmBlocklistEdit));
        panel.Children.Add(Kit.Label(SsText.T("pmBlTitle")));
        if (PbxBlocklist.Anonymous(c))
        {
            panel.Children.Add(Kit.Caption(SsText.T("pmBlAnonymous"), 2));
        }

        var entries = PbxBlocklist.Entries(c);
        if (entries.Count == 0)
        {
            panel.Children.Add(Kit.Caption(SsText.T("pmBlEmpty"), 4).TestId("pm_routes_block_empty"));
        }

        foreach (var entry in entries)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            // Only "number" entries can be removed here; any other kind gets a web-only reason
            // line instead, and "prefix" entries show a trailing ellipsis.
            if (entry.Kind == "number")
            {
                var number = entry.Value;
                var remove = Kit.TextButton(SsText.T("pmBlRemove"), "pm_routes_block_remove_" + number, () => _a.BlockRemove(number));
                PmKit.Grey(remove, e);
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
            }
            else
            {
                var webOnly = PmKit.WhyLine("pmWhyWebOnly", _a.Why, "pm_routes_block_web_" + entry.Value);
                DockPanel.SetDock(webOnly, Dock.Right);
                row.Children.Add(webOnly);
            }

            var inner = new StackPanel();
            inner.Children.Add(Kit.Text(entry.Kind == "prefix" ? entry.Value + "…" : entry.Value, "Garvora.Text.Body", 0));
            if (entry.Note is { } note)
            {
                inner.Children.Add(Kit.Caption(note));
            }

            row.Children.Add(inner);
            panel.Children.Add(row);
        }

        var form = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // A fresh box is created on each render and seeded with the text captured before the
        // clear.
        _block = PmKit.Field(typed, "pm_routes_block_number", 32);
        AutomationProperties.SetName(_block, SsText.T("pmBlNumberHint"));
        _block.ToolTip = SsText.T("pmBlNumberHint");
        // The click reads _block when pressed, so it uses the current box; empty or null text adds
        // nothing, and the box is not cleared here.
        var add = Kit.Button(SsText.T("pmBlAdd"), false, "pm_routes_block_add", () => { if (_block?.Text is { Length: > 0 } n) _a.BlockAdd(n); });
        add.Margin = new Thickness(8, 0, 0, 0);
        PmKit.Grey(add, e);
        PmKit.Grey(_block, e);
        DockPanel.SetDock(add, Dock.Right);
        form.Children.Add(add);
        form.Children.Add(_block);
        panel.Children.Add(form);
        if (e.Why is { } why)
        {
            panel.Children.Add(PmKit.WhyLine(why, _a.Why, "pm_routes_block_why"));
        }

        // Focus is restored only when the previous box held keyboard focus.
        if (focus)
        {
            _block.Focus();
        }

        return panel;
    }

    /// <summary>
    /// Empties the current box, and does nothing before the blocklist has rendered; because Render
    /// reseeds from this box, the next render also starts empty.
    /// </summary>
    public void ClearBlock()
    {
        if (_block is not null)
        {
            _block.Text = string.Empty;
        }
    }
}
