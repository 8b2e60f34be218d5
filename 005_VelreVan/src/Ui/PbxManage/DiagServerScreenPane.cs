/*
 * Renders the PBX server diagnostics pane from a PmDiagState snapshot. Render clears Root and
 * rebuilds it on each call, adding a title and then a status stack. A disabled "diag.server"
 * state, or a first load with no data yet, ends rendering early. Otherwise PbxDiag.Server derives
 * a summary, and lines are added only for the fields that have values. The error-log list and the
 * retry and web-log buttons follow, and the buttons call back into PmDiagActions.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

internal sealed class DiagServerScreenPane
{
    public const string HeaderBack = "\uE72B";
    PmDiagActions Act;

    public DiagServerScreenPane(PmDiagActions a)
    {
        Act = a;
        // Root is created once and kept for the life of the pane, so hosts can hold onto it while
        // Render only replaces its children.
        Root = new IdStack { Margin = new(16, 8, 16, 16) }.TestId("pm_diag_server_pane");
    }

    public StackPanel Root { get; }

    public void Render(PmDiagState s)
    {
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmDiagServerTitle")));
        var stat = new IdStack { Margin = new(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmDiagServer));
        Root.Children.Add(stat);
        var e = s.S("diag.server");
        // A disabled state shows only its reason and why-line, then returns before the buttons are
        // added. A disabled state with no Why leaves the status stack empty under the title.
        if (!e.IsEnabled)
        {
            if (e.Why is { } why)
            {
                stat.Children.Add(Kit.Text(SsText.T(why), "Garvora.Text.Body").TestId("pm_diag_server_off"));
                stat.Children.Add(PmKit.WhyLine(why, Act.Why, "pm_diag_server_off_why"));
            }
            return;
        }

        // The spinner appears only when nothing has loaded yet. During a reload where earlier
        // status or stats exist, rendering goes on with the older data.
        if (s.Busy.Contains("server") && s.ServerStatus == null && s.ServerStats == null)
        {
            stat.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Height = 4,
                Margin = new(0, 8, 0, 0),
            }.TestId("pm_diag_server_loading"));
            return;
        }

        // Each block below adds a line only when its summary field has a value, so a missing field
        // leaves no placeholder.
        var d = PbxDiag.Server(s.ServerStatus, s.ServerStats, s.Overview);
        stat.Children.Add(Kit.Label(SsText.T("pmSrvState"), 0));
        // The state line uses the hub light whose Id is "pbx". With no overview, or no such light,
        // it falls back to an Unknown dot with the pmWhyUnknown text.
        if (s.Overview is { } ov
            && PbxHubModel.Lights(ov, PmKit.T, s.Now).FirstOrDefault(l => l.Id == "pbx") is { } light)
        {
            stat.Children.Add(PmKit.DotLine(light.Level, light.Text).TestId("pm_diag_server_state"));
            if (light.Detail is { } detail) stat.Children.Add(Kit.Caption(detail, 0));
        }
        else
        {
            stat.Children.Add(PmKit.DotLine(PbxLevel.Unknown, SsText.T("pmWhyUnknown")).TestId("pm_diag_server_state"));
        }

        // Only these two tier values get a caption; any other tier, including null, adds nothing.
        if (d.Tier is "dedicated" or "shared")
            stat.Children.Add(Kit.Caption(
                SsText.T(d.Tier == "dedicated" ? "pmPbxDedicated" : "pmPbxShared"), 2));
        if (d.LastSeenAt is { } seen)
            stat.Children.Add(Kit.Text(
                SsText.F("pmSrvHeartbeat", ("time", PbxDiag.Stamp(seen, s.Overview, s.Now))),
                "Garvora.Text.Body", 6).TestId("pm_diag_server_heartbeat"));
        if (d.Version is { } v)
            stat.Children.Add(Kit.Text(SsText.F("pmSrvVersion", ("version", v)),
                "Garvora.Text.Body", 2).TestId("pm_diag_server_version"));
        if (d.LastError is { } lastError)
            stat.Children.Add(PmKit.Error(
                SsText.F("pmSrvLastError", ("error", lastError)),
                "pm_diag_server_last_error"));
        if (PbxDiag.HealthKey(d.HealthVerdict) is { } healthKey)
            stat.Children.Add(PmKit.DotLine(
                PbxDiag.HealthLevel(d.HealthVerdict),
                SsText.T(healthKey)).TestId("pm_diag_server_health"));
        if (d.HealthStale)
            stat.Children.Add(PmKit.DotLine(
                PbxLevel.Unknown,
                SsText.T("pmSrvHealthStale")).TestId("pm_diag_server_stale"));
        if (d.LoadPct is { } pctLoad)
            stat.Children.Add(Kit.Text(SsText.F("pmSrvLoad", ("pct", pctLoad)), "Garvora.Text.Body", 2));
        if (d.MemFreePct is { } pctMem)
            stat.Children.Add(Kit.Text(SsText.F("pmSrvMemFree", ("pct", pctMem)), "Garvora.Text.Body", 2));
        if (d.DiskFreePct is { } pctDisk)
            stat.Children.Add(Kit.Text(SsText.F("pmSrvDiskFree", ("pct", pctDisk)), "Garvora.Text.Body", 2));
        if (d.HangsDay is { } hangs)
            stat.Children.Add(Kit.Text(
                SsText.F("pmSrvHangs", ("n", hangs)),
                "Garvora.Text.Body", 6).TestId("pm_diag_server_hangs"));
        if (d.LastHangAt is { } hangSeen)
            stat.Children.Add(Kit.Caption(
                SsText.F("pmSrvLastHang", ("time", PbxDiag.Stamp(hangSeen, s.Overview, s.Now))), 2));
        // The failure caption is added after any fields already rendered, so older values and the
        // unknown notice can appear together.
        if (s.ServerFailed)
            stat.Children.Add(Kit.Caption(SsText.T("pmWhyUnknown"), 6).TestId("pm_diag_server_unknown"));

        stat.Children.Add(Kit.Label(SsText.T("pmSrvErrorsHour"), 12));
        var errors = new IdStack().TestId("pm_diag_server_errors");
        // Null logs show pmWhyUnknown, while an empty list shows the no-errors caption. The "??
        // []" below makes the loop run zero times for null.
        if (s.Logs == null)
            errors.Children.Add(Kit.Caption(SsText.T("pmWhyUnknown"), 4));
        else if (s.Logs.Count == 0)
            errors.Children.Add(Kit.Caption(SsText.T("pmSrvNoErrors"), 4).TestId("pm_diag_server_no_errors"));
        foreach (var line in s.Logs ?? [])
        {
            var text = Kit.Caption(
                $"{PbxDiag.Stamp(line.Ts, s.Overview, s.Now)} · {line.Service} · {line.Msg}", 2);
            text.TextWrapping = System.Windows.TextWrapping.Wrap;
            errors.Children.Add(text);
        }

        stat.Children.Add(errors);
        var actions = new WrapPanel { Margin = new(0, 8, 0, 0) };
        actions.Children.Add(Kit.TextButton(SsText.T("pmRetry"), "pm_diag_server_reload", Act.ReloadServer));
        actions.Children.Add(Kit.TextButton(SsText.T("pmDiagWebLogs"), "pm_diag_server_web_logs", Act.WebLogs));
        Root.Children.Add(actions);
    }
}
