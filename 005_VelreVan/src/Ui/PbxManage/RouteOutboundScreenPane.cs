/*
 * Builds the outbound-routing pane from a PmRoutesState, clearing and refilling Root's children on
 * every Render call. Render draws the enabled switch, the default-trunk combo box, the countries
 * section (through Countries) and a read-only list of pattern rules. User edits go out through the
 * PmRouteActions callbacks instead of changing the displayed view. The country search box is
 * recreated on each render, so its text and focus are read first and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI;
using Garvora.UI.Controls;
using Garvora.UiPersonalization;
namespace VelreVan.Ui.PbxManage;

internal sealed class RouteOutboundScreenPane
{
    private PmRouteActions cnx;
    public const string HeaderBack = "\uE72B";
    private TextBox? _search;
    /// <summary>
    /// Country codes and names, loaded the first time list mode is drawn, using the UI culture
    /// current at that moment, and then reused on later renders.
    /// </summary>
    private IReadOnlyList<(string Code, string Name)>? _all;
    public RouteOutboundScreenPane(PmRouteActions a)
    {
        cnx = a;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId("pm_route_outbound");
    }
    public StackPanel Root { get; }
    public void Render(PmRoutesState s)
    {
        // Read before Children.Clear, because the old search TextBox is discarded and a new one is
        // built from these values.
        var search = _search?.Text;
        var focus = _search?.IsKeyboardFocusWithin ?? false;
        Root.Children.Clear();
        var c = s.Canon;
        // With no Canon the pane is left empty after the clear.
        if (c is null) return;
        Root.Children.Add(PmKit.Title(SsText.T("pmRouteOutboundTitle")));
        if (s.Error is { } e)
        {
            Root.Children.Add(PmKit.Error(SsText.T(e), "pm_route_out_error"));
            if (s.ErrorWeb) Root.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_route_out_error_web", cnx.EditWeb));
        }
        var v = PbxOutbound.View(c);
        var st = s.S("outbound.basic", "outbound");
        var box = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmOutboundBasic));
        { var cb = Kit.Switch(SsText.T("pmRtOutEnabled"), null, v.Enabled, "pm_route_out_enabled", cnx.OutboundEnabled); PmKit.Grey(cb, st); box.Children.Add(cb); }
        box.Children.Add(PmKit.FieldLabel(SsText.T("pmRtOutDefaultTrunk")));
        var choices = PbxOutbound.Choices(c);
        var cb2 = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch }.TestId("pm_route_out_default");
        System.Windows.Automation.AutomationProperties.SetName(cb2, SsText.T("pmRtOutDefaultTrunk"));
        // Adds a disabled placeholder with a null Tag when the current fallback is null or is not
        // among the choices, so the combo box shows the real current value rather than appearing
        // to pick another trunk.
        if (v.Fallback == null || choices.All(x => x.Item1 != v.Fallback)) cb2.Items.Add(new ComboBoxItem { Content = PbxOutbound.Label(v.Fallback, c, PmKit.T), Tag = null, IsEnabled = false });
        foreach (var (via, label) in choices) cb2.Items.Add(new ComboBoxItem { Content = label, Tag = via }.TestId("pm_route_out_default_" + via.Ref));
        // Selects the item whose Tag equals the fallback, otherwise the first item. For example, a
        // fallback missing from the choices matches nothing, so the placeholder is selected. This
        // runs before the handler is attached, so it sends no action.
        cb2.SelectedItem = cb2.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, v.Fallback)) ?? cb2.Items.OfType<ComboBoxItem>().FirstOrDefault();
        cb2.SelectionChanged += (_, _) =>
        {
            var via = (cb2.SelectedItem as ComboBoxItem)?.Tag as PbxOutboundVia;
            // Ignores the placeholder (null Tag) and any reselection of the current fallback.
            if (via != null && via != v.Fallback) cnx.OutboundFallback(via);
        };
        // When there are no trunk choices and the section would otherwise be enabled, greys the
        // combo box with the "pmTrkEmpty" reason.
        PmKit.Grey(cb2, choices.Count == 0 && st.IsEnabled ? PbxElementState.Off("pmTrkEmpty") : st);
        box.Children.Add(cb2);
        if (st.Why is { } why) box.Children.Add(PmKit.WhyLine(why, cnx.Why, "pm_route_out_why"));
        Countries(box, c, v, st, search, focus);
        Root.Children.Add(box);
        var st2 = s.S("outbound.patterns");
        var box2 = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmOutboundPatterns));
        box2.Children.Add(Kit.Label(SsText.T("pmRtOutPatternRules"), 0));
        foreach (var pp in v.PatternRules)
            box2.Children.Add(Kit.Caption(pp.Enabled ? pp.Name : pp.Name + " · " + SsText.T("pmRtOutPatternDisabled"), 2));
        box2.Children.Add(Kit.Caption(SsText.T("pmRtOutLimits"), 6));
        if (st2.Why is { } why2) box2.Children.Add(PmKit.WhyLine(why2, cnx.Why, "pm_route_out_patterns_why"));
        box2.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_route_out_web", cnx.EditWeb));
        Root.Children.Add(box2);
    }

    private void Countries(StackPanel box, PbxRouteCanon c, PbxOutboundView v, PbxElementState st, string? typed, bool focus)
    {
        box.Children.Add(Kit.Label(SsText.T("pmRtOutCountries"), 12));
        // Country controls are disabled with a web-only reason whenever Outbound has no value.
        var st2 = st.IsEnabled && !c.Outbound.HasValue ? PbxElementState.Off("pmWhyWebOnly") : st;
        // Switching mode resends the current country list, so the list survives a round trip
        // through "all".
        var segRow = Kit.Segmented(["all", "list"], v.CountriesMode, m => SsText.T(m == "all" ? "pmRtOutCountriesAll" : "pmRtOutCountriesList"), m => { if (m != v.CountriesMode) cnx.OutboundCountries(m, v.Countries); }, "pm_route_out_countries_mode", m => "pm_route_out_countries_" + m).TestId("pm_route_out_countries_mode");
        foreach (var x in segRow.Children.OfType<System.Windows.Controls.Control>()) PmKit.Grey(x, st2);
        box.Children.Add(segRow);
        if (v.CountriesMode != "list") return;
        _all ??= PbxOutbound.AllCountries(CultureInfo.CurrentUICulture);
        foreach (var cc in v.Countries)
        {
            var code = cc; var row = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
            // Removal sends the list without this code and keeps the mode as "list".
            var rem = Kit.TextButton(SsText.T("pmGrpRemoveMember"), "pm_route_out_country_remove_" + code, () => cnx.OutboundCountries("list", v.Countries.Where(x => x != code).ToList()));
            PmKit.Grey(rem, st2);
            DockPanel.SetDock(rem, Dock.Right);
            row.Children.Add(rem);
            row.Children.Add(Kit.Text(NameOf(code), "Garvora.Text.Body"));
            box.Children.Add(row);
        }
        box.Children.Add(PmKit.FieldLabel(SsText.T("pmRtOutCountrySearch")));
        // A new TextBox on each render, seeded with the text typed before the re-render.
        _search = PmKit.Field(typed, "pm_route_out_country_search", 40);
        System.Windows.Automation.AutomationProperties.SetName(_search!, SsText.T("pmRtOutCountrySearch"));
        PmKit.Grey(_search, st2);
        var results = new IdStack().TestId("pm_route_out_country_results");
        var search = _search!;
        // Refills results: fewer than 2 trimmed characters shows nothing. Otherwise it lists at
        // most 8 countries that are not already chosen (case-insensitive) and whose code equals
        // the query or whose name contains it. For example, "de" matches code DE plus every name
        // containing "de".
        void req()
        {
            results.Children.Clear();
            var q = search.Text.Trim();
            if (q.Length < 2) { return; }
            var skip = new HashSet<string>(v.Countries, StringComparer.OrdinalIgnoreCase);
            foreach (var (code, nm) in _all!.Where(x => !skip.Contains(x.Code) && (x.Code.Equals(q, StringComparison.OrdinalIgnoreCase) || x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))).Take(8))
            {
                var b = Kit.TextButton("+ " + nm + " (" + code + ")", "pm_route_out_country_add_" + code, () =>
                {
                    // Clearing the text fires TextChanged, which empties the results before the
                    // new list is sent.
                    search.Text = ""; cnx.OutboundCountries("list", v.Countries.Append(code).ToList());
                });
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                // Add buttons are disabled once 260 countries are listed.
                PmKit.Grey(b, v.Countries.Count >= 260 && st2.IsEnabled ? PbxElementState.Off("pmErrInvalidField") : st2);
                results.Children.Add(b);
            }
        }
        _search!.TextChanged += (_, _) => req();
        box.Children.Add(_search);
        box.Children.Add(results);
        // Runs once right away, so restored search text shows its results after a re-render.
        req();
        if (focus) _search.Focus();
    }
    /// <summary>
    /// Without a cache hit the tuple default has a null Name, so the code is shown twice, e.g. "XX
    /// (XX)".
    /// </summary>
    private string NameOf(string cc) => (_all?.FirstOrDefault(x => x.Code.Equals(cc, StringComparison.OrdinalIgnoreCase)).Name ?? cc) + " (" + cc + ")";
}
