/*
 * Builds the PBX diagnostics screen as a WPF tree and rebuilds it from a PmDiagState on every
 * Render call. Render always shows the title and a card of status lights. If the state is loading,
 * unavailable or revoked, it stops there; otherwise it goes on to add rows for the chain, server,
 * audit, trunks, phones, route check, this phone and support. Every tap is passed back through the
 * PmDiagActions given to the constructor. The support element is created once and moved into each
 * new tree. Nav and LightRow draw a coloured dot with an automation name and status, and Selected
 * outlines the card currently shown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.Manage.Pbx;
using VelreVan.Strings;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// Root is created once in the constructor and refilled by each Render, so a host can keep a single
/// reference to it.
/// </summary>
internal sealed class DiagScreenPane
{
    /// <summary>The back chevron glyph.</summary>
    public const string HeaderBack = "\uE72B";

    /// <summary>
    /// Receives every tap on the screen: opens, card switches, retry, why lines, route check and
    /// this phone.
    /// </summary>
    private readonly PmDiagActions _a;
    /// <summary>
    /// Factory for the support element; Render calls it only while _support is still null.
    /// </summary>
    private readonly Func<FrameworkElement> _supportButton;
    /// <summary>
    /// Caches the factory's element so the same instance is reused across renders instead of being
    /// rebuilt.
    /// </summary>
    private FrameworkElement? _support;

    /// <summary>
    /// Only stores its arguments and creates the empty Root; nothing is drawn until Render is
    /// called.
    /// </summary>
    public DiagScreenPane(PmDiagActions actions, Func<FrameworkElement> supportButton)
    {
        _a = actions;
        _supportButton = supportButton;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }
            .TestId(PhoneUiElements.Id(PhoneUiElement.PmDiagView));
    }

    public StackPanel Root { get; }

    public void Render(PmDiagState s)
    {
        // Each Render discards the previous tree, so only _support survives from one render to the
        // next.
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmDiagTitle")));

        // The lights.
        var hub = new StackPanel();
        var overview = s.Overview;
        if (overview is not null)
        {
            // The current time from the state is passed in along with the overview.
            foreach (var l in PbxHubModel.Lights(overview, PmKit.T, s.Now))
            {
                hub.Children.Add(LightRow(l));
            }

            var fresh = PbxHubModel.Freshness(overview, PmKit.T);
            if (fresh is not null)
            {
                hub.Children.Add(Kit.Caption(fresh, 6).TestId("pm_diag_fresh"));
            }

            // What needs attention; a tap opens it.
            var attention = PbxHubModel.Attention(overview, PmKit.T, int.MaxValue);
            hub.Children.Add(Kit.Label(SsText.T("pmAttnTitle"), 12));
            // The attention label is always added, and this caption appears only when there are no
            // rows.
            if (attention.Count is 0)
            {
                hub.Children.Add(Kit.Caption(SsText.T("pmAttnNone")).TestId("pm_diag_attention_none"));
            }

            // The index gives test ids pm_diag_attention_0, pm_diag_attention_1 and so on, and row
            // is declared inside the loop so each click handler opens its own target.
            for (var i = 0; i < attention.Count; i++)
            {
                var row = attention[i];
                hub.Children.Add(Nav(
                    row.Text,
                    null,
                    row.Error ? PbxLevel.Error : PbxLevel.Warn,
                    "pm_diag_attention_" + i,
                    () => _a.Open(row.Open)));
            }
        }
        else
        {
            // With no overview, this caption replaces the lights, and the freshness and attention
            // parts are left out as well.
            hub.Children.Add(Kit.Caption(SsText.T("pmWhyUnknown")).TestId("pm_diag_lights_unknown"));
        }

        Root.Children.Add(Kit.Card(hub).TestId("pm_diag_lights").A11yName(SsText.T("pmTrkState")));

        // Loading, Unavailable and Revoked return early and leave the links section out; any other
        // Load value goes on to build it.
        switch (s.Load)
        {
            case PbxHubLoad.Loading:
                Root.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_diag_loading"));
                return;
            case PbxHubLoad.Unavailable:
                Root.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable).TestId("pm_diag_unavailable"));
                // The retry button is wired straight to _a.Retry.
                Root.Children.Add(Kit.Button(SsText.T("pmRetry"), true, "pm_diag_retry", _a.Retry));
                return;
            case PbxHubLoad.Revoked:
                Root.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked")).TestId("pm_diag_revoked"));
                return;
        }

        var links = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId("pm_diag_links");

        // The last run, and when it ran.
        var runWhen = s.Run?.At is { } runAt
            ? SsText.F("pmChainRanAt", ("time", PbxDiag.Clock(runAt, s.Overview)))
            : SsText.T("pmChainNeverRun");
        // The subtitle uses the run time from s.Run.At, formatted by PbxDiag.Clock together with
        // the overview, or the never-run text when there is no time; the row is outlined when the
        // Chain card is showing.
        links.Children.Add(Selected(
            Kit.NavRow(SsText.T("pmDiagChainTitle"), runWhen, "pm_diag_chain", () => _a.Show(PmDiagCard.Chain)),
            s.Card is PmDiagCard.Chain));

        // s.S returns a health value for a key; PmKit.Grey applies it to the row, and a why line
        // follows the row only when Why is set.
        var serverHealth = s.S("diag.server");
        var server = Selected(Kit.NavRow(SsText.T("pmDiagServerTitle"), null, "pm_diag_server", () => _a.Show(PmDiagCard.Server)), s.Card is PmDiagCard.Server);
        PmKit.Grey(server, serverHealth);
        links.Children.Add(server);
        if (serverHealth.Why is { } sw)
        {
            links.Children.Add(PmKit.WhyLine(sw, _a.Why, "pm_diag_server_why"));
        }

        var auditHealth = s.S("diag.audit");
        var audit = Selected(Kit.NavRow(SsText.T("pmDiagAuditTitle"), null, "pm_diag_audit", () => _a.Show(PmDiagCard.AuditLog)), s.Card is PmDiagCard.AuditLog);
        PmKit.Grey(audit, auditHealth);
        links.Children.Add(audit);
        if (auditHealth.Why is { } aw)
        {
            links.Children.Add(PmKit.WhyLine(aw, _a.Why, "pm_diag_audit_why"));
        }

        // Trunks; one that is off reads muted.
        var trunks = new IdStack().TestId("pm_diag_trunks");
        trunks.Children.Add(Kit.Label(SsText.T("pmTrunksTitle"), 12));
        var trunkRows = s.TrunkRows;
        // With no trunk rows, the caption stands alone because the loop below adds nothing.
        if (trunkRows.Count is 0)
        {
            trunks.Children.Add(Kit.Caption(SsText.T("pmTrkEmpty")).TestId("pm_diag_trunks_empty"));
        }

        foreach (var row in trunkRows)
        {
            // The trunk id feeds both the test id, such as pm_diag_trunk_ plus the id, and the
            // PbxOpen that the handler sends.
            var local = row.Trunk.Id;
            trunks.Children.Add(
                Nav(
                    row.Trunk.Name,
                    PbxTrunkModel.StatusText(row.Status, PmKit.T),
                    row.Status.Off ? PbxLevel.Unknown : row.Status.Level,
                    "pm_diag_trunk_" + local,
                    () => _a.Open(new PbxOpen(PbxTarget.Trunks, local))));
        }

        links.Children.Add(trunks);

        // Phones, problems first.
        var phones = new IdStack().TestId("pm_diag_phones").A11yName(SsText.T("pmLightPhones"));
        phones.Children.Add(Kit.Label(SsText.T("pmDiagProblemsFirst"), 12));
        // A null Health shows the unknown caption. The loop below still adds any rows in s.Phones,
        // since it runs in every case.
        if (s.Health is null)
        {
            phones.Children.Add(Kit.Caption(SsText.T("pmWhyUnknown")).TestId("pm_diag_phones_unknown"));
        }
        else if (s.Phones.Count is 0)
        {
            phones.Children.Add(Kit.Caption(SsText.T("pmDiagNoProblemPhones")).TestId("pm_diag_phones_none"));
        }

        foreach (var row in s.Phones)
        {
            var conn = row.Device.ConnectionId;
            var opKind = row.Op.Id;
            phones.Children.Add(Nav(
                row.Label,
                PmKit.Platform(row.Device.Platform),
                PbxStaffModel.LevelOf(row.Device.Health),
                "pm_diag_phone_" + conn,
                () => _a.Open(new PbxOpen(PbxTarget.Staff, conn, opKind))));
        }

        // This all-staff row is always added after the phone rows; its PbxOpen carries only the
        // target.
        phones.Children.Add(Kit.NavRow(SsText.T("pmDiagAllStaff"), null, "pm_diag_phones_all", () => _a.Open(new PbxOpen(PbxTarget.Staff))));
        links.Children.Add(phones);

        // Route check.
        var routeState = s.S("route.check");
        // The route check and this-phone rows are never marked as selected; only Grey applies
        // their health.
        var route = Kit.NavRow(SsText.T("pmRouteCheckTitle"), null, "pm_diag_route", _a.OpenRouteCheck);
        PmKit.Grey(route, routeState);
        links.Children.Add(route);

        // This phone.
        var me = s.S("diag.thisPhone");
        var fix = Kit.NavRow(SsText.T("pmDiagThisPhone"), PhoneStrings.CallHelp, PhoneUiElements.Id(PhoneUiElement.PmDiagThisPhone), _a.ThisPhone);
        PmKit.Grey(fix, me);
        links.Children.Add(fix);

        // Support is the last step.
        _support ??= _supportButton();
        if (_support.Parent is Panel p)
        {
            p.Children.Remove(_support);
        }

        var send = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_diag_support");
        send.Children.Add(Kit.Label(SsText.T("pmDiagSendSupport"), 12));
        send.Children.Add(_support);
        links.Children.Add(send);

        Root.Children.Add(links);
    }

    /// <summary>
    /// Builds a borderless, transparent button with the dot docked on the left and the title
    /// stacked over the optional subtitle; a click calls onClick.
    /// </summary>
    private static Button Nav(string title, string? subtitle, PbxLevel level, string testId, Action onClick)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (subtitle is not null)
        {
            text.Children.Add(Kit.Caption(subtitle, 0));
        }

        var row = new DockPanel();
        var dot = PmKit.Dot(level, 10);
        dot.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        row.Children.Add(text);
        var b = new Button
        {
            Content = row,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 2, 0, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        }.TestId(testId);

        // A dot is colour and nothing else, so the row is named and statused as itself.
        AutomationProperties.SetName(b, subtitle is null ? title : title + ", " + subtitle);
        // The level's enum name in lower case, so PbxLevel.Warn gives "warn".
        AutomationProperties.SetItemStatus(b, level.ToString().ToLowerInvariant());
        // The sender and event arguments are ignored, so onClick takes none.
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Draws one status light, not clickable, with its dot aligned to the top so it lines up with
    /// the first line of text.
    /// </summary>
    private static FrameworkElement LightRow(PbxLight light)
    {
        // Any id other than the three listed, including an unknown one, uses the inbound label
        // key.
        var name = SsText.T(
            light.Id switch
            {
                "pbx" => "pmLightPbx",
                "trunks" => "pmLightTrunks",
                "phones" => "pmLightPhones",
                _ => "pmLightInbound",
            });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Caption(name, 0));
        text.Children.Add(new TextBlock { Text = light.Text, TextWrapping = TextWrapping.Wrap });
        if (light.Detail is { } d)
        {
            text.Children.Add(Kit.Caption(d, 0));
        }

        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        var dot = PmKit.Dot(light.Level, 10);
        dot.Margin = new Thickness(0, 4, 12, 0);
        dot.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        row.Children.Add(text);

        // A dot is colour and nothing else.
        var border = new IdBorder { Child = row, Focusable = true }
            .TestId("pm_diag_light_" + light.Id);
        // The name joins only the parts that are not empty, so a name N with text T and no detail
        // gives "N, T".
        AutomationProperties.SetName(border, string.Join(", ", new[] { name, light.Text, light.Detail }.Where(x => !string.IsNullOrEmpty(x))));
        AutomationProperties.SetItemStatus(border, light.Level.ToString().ToLowerInvariant());
        return border;
    }

    /// <summary>
    /// An on value gives a 2-unit border and off gives none; the brush is set in both cases as a
    /// resource reference, so it follows that resource if it changes.
    /// </summary>
    private static Button Selected(Button b, bool on)
    {
        b.BorderThickness = new Thickness(on ? 2 : 0);
        b.SetResourceReference(Control.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        return b;
    }
}
