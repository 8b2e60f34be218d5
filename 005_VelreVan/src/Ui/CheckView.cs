/*
 * Shows a dialog that runs the phone check once it loads and lists each phase as it finishes,
 * followed by the distinct problems with their fix texts. Probes turns PhoneHost's engine, media,
 * connector and prefs into delegates for PhoneCheckRunner; most of them give null, zero or an
 * empty value when that service is missing. Each result passes through a callback that records it,
 * adds a report line for the support button and inserts a row above the spinner. Closing the
 * dialog cancels the shared token source, and a cancelled run logs and returns without reporting.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Support;
using VelreVan.Check;
using VelreVan.Diag;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;
using Garvora.Voip.Rtc;

namespace VelreVan.Ui;

/// <summary>Check window: phases and connections</summary>
public sealed class CheckView : GarvoraDialog
{
    /// <summary>
    /// Rows for finished phases; the spinner stays last, so each new row goes just before it.
    /// </summary>
    private readonly StackPanel _steps = new();
    private readonly StackPanel _problems = new();
    /// <summary>
    /// Report lines for the support button; it gets a fresh copy through ToList on each request, so
    /// it also sees lines added later.
    /// </summary>
    private readonly List<string> _reportLines = new();
    /// <summary>
    /// Cancelled when the dialog asks to close; its token goes to the runner.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private CheckView(PhoneShell shell)
    {
        Title = PhoneStrings.ChkTitle; PrimaryText = PhoneStrings.Done; ShowSecondary = false;
        var body = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        body.Children.Add(Kit.Caption(PhoneStrings.ChkIntro));
        body.Children.Add(_steps);
        body.Children.Add(_problems);
        body.Children.Add(new SupportButton(shell, "channel_test",
            () => _reportLines.ToList()));
        body.Children.Add(new DeviceReportSection(shell));
        Content = new ScrollViewer { MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
        // The check starts only after the dialog has loaded.
        Loaded += async (_, _) => await RunAsync(shell);
        CloseRequested += (_, _) => _cts.Cancel();
    }

    public static void Open(PhoneShell shell) => GarvoraDialogs.ShowAsync(shell, new CheckView(shell));

    /// <summary>
    /// Shared by both HTTP probes; a 6-second timeout surfaces as TaskCanceledException, which
    /// those probes turn into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>Check probes backed by <see cref="PhoneHost"/></summary>
    internal static CheckProbes Probes(PhoneHost host) => new()
    {
        CaptiveProbe = async ct =>
        {
            // Gives the response status code as an int, or null on a network error or timeout.
            try { using var r = await Http.GetAsync("https://connectivitycheck.gstatic.com/generate_204", ct); return (int)r.StatusCode; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
        },
        ServerDate = async ct =>
        {
            // Only the Date response header is used, whatever the status code; it is null if the
            // header is absent or the request fails.
            try { using var r = await Http.GetAsync(host.Api.ApiRoot + "/sip/my-extension", ct); return r.Headers.Date; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
        },
        Register = async (re, ct) =>
        {
            // With re set, it awaits a reregistration limited to 8 seconds; otherwise it reads the
            // current line. Without an engine the line is null, so the result is the default state
            // with a null code and reason.
            var line = host.Engine is { } e
                ? re ? await e.ReregisterAsync(TimeSpan.FromSeconds(8), ct) : e.Line
                : null;
            return (line?.State ?? default(SipUaRegistrationState), line?.Code, line?.Reason);
        },
        Microphones = async () => host.Media is { } m
            ? (await m.DevicesAsync()).Count(d => d.IsInput) : 0,
        SignalingPath = () => host.Engine is { Line.Registered: true } e ? e.SignalingPath : null,
        Relay = async ct =>
        {
            // The transport refresh is capped at 3 seconds; a timeout or HTTP failure is swallowed
            // so the relay config is still read from whatever account data exists, while
            // cancellation still propagates.
            try { await host.Connector.RefreshTransportIfDueAsync(false, ct).WaitAsync(TimeSpan.FromSeconds(3), ct); }
            catch (Exception ex) when (ex is TimeoutException or HttpRequestException) { }
            return host.Connector.Account is { } a
                ? new RelayConfig(a.Transport.VoipIceServers(), a.Transport.TurnUnavailable,
                    host.Connector.LastStatus?.TurnHealth?.Problem)
                : null;
        },
        ProbeRelay = async (servers, waitMs, ct) =>
        {
            if (host.Media is not { } m) return null;
            // The outer wait is the probe's own wait plus 2 seconds (waitMs 4000 gives 6000 ms);
            // going past it throws TimeoutException, which is not caught here.
            var (rtt, proto, lcProblem) = await m.ProbeRelayAsync(servers, waitMs)
                .WaitAsync(TimeSpan.FromMilliseconds(waitMs + 2000), ct);
            return new RelayProbeResult(rtt, proto, lcProblem);
        },
        ProbeRelayMedia = async (servers, budgetMs, packets, intervalMs, ct) =>
        {
            if (host.Media is not { } m) return null;
            // Same guard as the relay probe, but with the budget plus 3 seconds.
            return await m.ProbeRelayMediaAsync(servers, budgetMs, packets, intervalMs)
                .WaitAsync(TimeSpan.FromMilliseconds(budgetMs + 3000), ct);
        },
        Mic = async (ms, ct) =>
        {
            if (host.Media is not { } m) return null;
            // Allows the recording length plus 5 seconds, so 3000 ms of measuring may take up to
            // 8000 ms.
            var (ok, peak, frames, error) = await m.MicLevelAsync(ms)
                .WaitAsync(TimeSpan.FromMilliseconds(ms + 5000), ct);
            return new MicMeasure(ok, peak, frames, error);
        },
        AudioOutputs = async () =>
        {
            // Without media there are no outputs and no selected output.
            if (host.Media is not { } m) return (Array.Empty<(string Id, string Label)>(), null);
            return (
                (await m.DevicesAsync()).Where(d => !d.IsInput).Select(d => (d.Id, d.Label)).ToList(),
                host.Prefs.AudioOutput);
        },
        CallStats = async () =>
        {
            if (host.Engine is not { } e) return null;
            // Stats come only for the first call that is talking; with none talking the result is
            // null.
            var call = e.Calls.FirstOrDefault(c => c.IsTalking);
            return call is null ? null : await e.StatsAsync(call.Id);
        },
        CallTestLine = () => CheckHub.For(host).CallTestLine,
        CallTest = ct => CheckHub.For(host).CallTestAsync(ct),
    };

    private async Task RunAsync(PhoneShell shell)
    {
        var host = shell.Host;
        var probes = Probes(host);
        // Auto-mode recorder that stamps steps with the current Unix time in milliseconds.
        var rec = new PhoneCheckRecorder(PhoneCheckMode.Auto, null, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Null when the connector has no account.
        var account = host.Connector.Account?.ToVoip(PhoneHost.UserAgent, host.Prefs.ForceTurnsOnly, null);
        var spinner = new LoadingBox();
        _steps.Children.Add(spinner);
        IReadOnlyList<CheckResult> results;
        try
        {
            results = await new PhoneCheckRunner(probes).RunAsync(PhoneCheckMode.Auto, account,
                r =>
                {
                    rec.Step(r);
                    // For example "[check] id=Warn · detail"; the separator and detail appear only
                    // when Detail is non-empty.
                    _reportLines.Add($"[check] {PhoneCheckSteps.Id(r.Step)}={r.Status}"
                        + (r.Detail.Length > 0 ? " · " + r.Detail : ""));
                    // Inserts before the spinner, which is the last child.
                    _steps.Children.Insert(_steps.Children.Count - 1, Row(r));
                }, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Returning here skips removing the spinner, the device report and the problem list.
            host.Log.Info("check", "проверка отменена: окно закрыто");
            return;
        }
        // The finished record is sent without awaiting it.
        _ = DeviceReports.For(host).CheckFinishedAsync(rec.Finish(results));
        _steps.Children.Remove(spinner);

        // Problem codes are deduplicated across phases, so each one is listed once.
        var distinct = results.SelectMany(r => r.Problems).Distinct().ToList();
        _problems.Children.Add(Kit.Label(PhoneStrings.ChkProblemsTitle, 12));
        if (distinct.Count == 0) _problems.Children.Add(Kit.Caption(PhoneStrings.ChkNoProblems));
        else foreach (var code in distinct)
        {
            var p = PhoneCheckProblem.Of(code);
            // Codes with no known problem entry are not shown but are still logged below.
            if (p is null) continue;
            _problems.Children.Add(Kit.Text(PhoneStrings.Table.Get(p.TitleKey), "Garvora.Text.Section", 6));
            _problems.Children.Add(Kit.Caption(PhoneStrings.Table.Get(p.FixKey)));
        }
        host.Log.Info("check", string.Join(" ", results.Select(r => $"{PhoneCheckSteps.Id(r.Step)}={r.Status}"))
            + (distinct.Count > 0 ? " · " + string.Join(",", distinct) : ""));
        // Details are logged only for phases that are neither Ok nor Skipped and have non-empty
        // detail text.
        var details = results.Where(r => r.Status is not (CheckStatus.Ok or CheckStatus.Skipped) && r.Detail.Length > 0).ToList();
        if (details.Count > 0) host.Log.Info("check",
            "подробности: " + string.Join("; ", details.Select(r => $"{PhoneCheckSteps.Id(r.Step)}: {r.Detail}")));
    }

    /// <summary>A phase span with a status colour and a localized name</summary>
    private static UIElement Row(CheckResult r)
    {
        // Any other status, such as Skipped, gets a dash and gray.
        var mark = r.Status switch { CheckStatus.Ok => "✓", CheckStatus.Warn => "⚠", CheckStatus.Fail => "✕", _ => "–" };
        var dot = new TextBlock
        {
            Text = mark, Width = 24, FontSize = 16, VerticalAlignment = VerticalAlignment.Center,
            Foreground = r.Status switch { CheckStatus.Ok => Kit.Green, CheckStatus.Warn => Kit.Amber, CheckStatus.Fail => Kit.Red, _ => Kit.Gray },
        };
        // structured texts are rendered and joined; otherwise the plain Detail is shown
        var note = r.Texts.Count > 0 ? string.Join(r.Separator, r.Texts.Select(x => x.Render(PhoneStrings.Table.Get)))
            : r.Detail;
        // The hint goes on its own line under the note.
        if (r.Hint is { } hint) note += "\n" + hint.Render(PhoneStrings.Table.Get);
        var row = Kit.Row(dot, PhoneStrings.Table.Get(r.LabelKey), note);
        // The test id is "check." plus the step id.
        return row.TestId("check." + PhoneCheckSteps.Id(r.Step));
    }
}
