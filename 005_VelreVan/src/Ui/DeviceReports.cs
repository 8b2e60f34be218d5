/*
 * Builds and sends this phone's telemetry: a device reporter, a support reporter and a PBX
 * diagnostics queue are created lazily for each PhoneHost and kept in weak tables, so they live as
 * long as the host does. Attach connects a shell's answer data, connector, PA channel and engine
 * events to those objects, moving every handler onto the shell's dispatcher, and starts timers for
 * diagnostics polling and periodic reports once per host. Report content is gathered at send time
 * by FactsAsync and BuildReportAsync from the account, engine line, preferences, audio devices and
 * network interfaces.
 */
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.Check;
using VelreVan.Device;
using VelreVan.Calls;
using VelreVan.Diag;
using VelreVan.UiModel;
using Garvora.Voip;
using Garvora.Voip.Windows;
using Garvora.Voip.Rtc;

namespace VelreVan.Ui;

/// <summary>Device telemetry: launch, changes, periodic ticker, registration errors, support button.</summary>
public static class DeviceReports
{
    /// <summary>
    /// Weak tables keyed by host: GetValue runs its factory at most once per host, and an entry
    /// disappears when its host is collected.
    /// </summary>
    static readonly ConditionalWeakTable<PhoneHost, DeviceReporter> All = [];
    /// <summary>
    /// Only the presence of an entry matters; it marks a host whose timers and event handlers are
    /// already wired.
    /// </summary>
    static readonly ConditionalWeakTable<PhoneHost, object> Started = [];
    static readonly ConditionalWeakTable<PhoneHost, SupportReporter> Supports = [];
    static readonly ConditionalWeakTable<PhoneHost, PaDiagQueue> PaQueues = [];
    /// <summary>
    /// Written on the dispatcher by the engine handler and read through the delegate handed to
    /// PaDiagQueue; volatile makes the latest write visible to a read on any thread.
    /// </summary>
    static readonly ConditionalWeakTable<PhoneHost, CallFlag> InCall = [];
    /// <summary>
    /// Holds the PhoneData currently bound to each host, compared by reference in Attach and read
    /// by FactsAsync for the answers block.
    /// </summary>
    static readonly ConditionalWeakTable<PhoneHost, PhoneData> Datas = [];

    sealed class CallFlag { public volatile bool On; }

    public static PaDiagQueue PaQueue(PhoneHost host) => PaQueues.GetValue(host, h =>
    {
        // The queue persists to pa-diag.json under the host root; a missing file reads as null,
        // and writes go to a .tmp file that then overwrites the target with File.Move.
        var file = Path.Combine(h.Layout.Root, "pa-diag.json");
        return new PaDiagQueue(
            new PaSessionDiagLink(h.PaChannel),
            Now,
            () => h.Connector.Account?.OwnerId,
            () => InCall.GetOrCreateValue(h).On,
            () => File.Exists(file) ? File.ReadAllText(file) : null,
            s => { var tmp = file + ".tmp"; File.WriteAllText(tmp, s); File.Move(tmp, file, true); },
            m => h.Log.Info("pa-diag", m));
    });

    /// <summary>
    /// The reporter is created once, but the owner is rebound on every call, so a later call picks
    /// up an account change or a null owner when signed out.
    /// </summary>
    public static DeviceReporter For(PhoneHost host)
    {
        var r = All.GetValue(host, Create);
        r.BindOwner(host.Connector.Account?.OwnerId);
        return r;
    }

    /// <summary>
    /// The third argument of the report builder is ignored, and the support-sent callback goes
    /// through For, so the owner is rebound at that moment.
    /// </summary>
    public static SupportReporter Support(PhoneHost host) => Supports.GetValue(host, h => new SupportReporter(
        (source, lines, _) => BuildReportAsync(h, source, lines),
        (report, ct) => SendReportAsync(h, report, ct),
        (diagId, ct) => For(h).SupportSentAsync(diagId, ct),
        m => h.Log.Info("support", m)));

    /// <summary>Leaving a PBX: a different cabinet's answers and counters are nobody's.</summary>
    public static void Forget(PhoneHost host)
    {
        For(host).Forget();
        PaQueue(host).Forget();
    }

    public static void Attach(PhoneShell shell)
    {
        var host = shell.Host;
        var reporter = For(host);
        // A new PhoneData for the same host gets its own AnswerChanged handler; handlers on
        // earlier data remain subscribed but do nothing, because each checks that its data is
        // still the one stored in Datas.
        if (!Datas.TryGetValue(host, out var bound) || !ReferenceEquals(bound, shell.Data))
        {
            Datas.AddOrUpdate(host, shell.Data);
            shell.Data.AnswerChanged += answer =>
            {
                if (Datas.TryGetValue(host, out var current) && ReferenceEquals(current, shell.Data))
                    _ = reporter.ReportAsync("change");
            };
        }
        // Everything below runs once per host; a second Attach for the same host only rebinds the
        // data above.
        if (Started.TryGetValue(host, out _)) return;
        Started.Add(host, new object());

        _ = reporter.ReportAsync("launch");
        var dispatcher = shell.Dispatcher;
        host.Connector.DiagRequested += d => dispatcher.BeginInvoke(() => reporter.HandleDiagAsync(d));

        // Polls the connector at its own interval, and only while an account is signed in.
        var poll = new DispatcherTimer { Interval = PhoneDeviceConnector.DiagPollInterval };
        poll.Tick += async (_, _) =>
        {
            if (host.Connector.Account is not null)
                await host.Connector.PollDiagAsync();
        };
        poll.Start();

        // Every ten minutes: a due periodic report is sent, otherwise queued reports are flushed;
        // with nothing due and Queued at 3, only the flush runs.
        var ticker = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        ticker.Tick += async (_, _) =>
        {
            if (host.Connector.Account is null) return;
            if (reporter.PeriodicDue(Now()))
                await reporter.ReportAsync("periodic");
            else if (reporter.Queued > 0)
                await reporter.FlushAsync();
        };
        ticker.Start();

        var paQueue = PaQueue(host);

        var paAsks = new PaDiagRequests(host.PaChannel, paQueue);
        paQueue.Asked += ask => dispatcher.BeginInvoke(() => AnswerPbxAskAsync(host, reporter, paQueue, ask));

        // A socket re-Open clears the pending-ask set; we owe the panel every ask it
        // issued while we were away, so sync on every channel change and kick when the
        // session opens or the caps change.
        host.PaChannel.Changed += why => dispatcher.BeginInvoke(() =>
        {
            paAsks.Sync();
            if (why == "caps" || why.StartsWith("session:Open", StringComparison.Ordinal))
                paQueue.Kick();
        });
        // Syncs once now, so asks already pending at attach time are picked up without waiting for
        // a channel change.
        paAsks.Sync();

        // reg_error: edge-triggered once per lost registration.
        var failed = false;
        PhoneEngine? engine = host.Engine;
        if (engine is not null)
        {
            // A burst of signaling switches yields one change report, thirty seconds after the first.
            var change = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Stopping first makes the timer fire once; the IsEnabled check below keeps later
            // switches from restarting it, so switches at 0, 10 and 20 seconds produce one report
            // at 30 seconds.
            change.Tick += (_, _) => { change.Stop(); _ = reporter.ReportAsync("change"); };
            engine.SignalingSwitched += _ => dispatcher.BeginInvoke(() =>
            {
                if (!change.IsEnabled) change.Start();
            });
            var inCall = false;
            // A torn-down call no longer sits in Calls: snapshot only what is alive.
            engine.Changed += () => dispatcher.BeginInvoke(() =>
            {
                // Publishes the in-call flag to the queue, and when a call ends while jobs are
                // still waiting, kicks the queue so they go out.
                var on = engine.Calls.Any(c => c.IsActive);
                InCall.GetOrCreateValue(host).On = on;
                if (inCall && !on && paQueue.Jobs.Count > 0) paQueue.Kick();
                inCall = on;
                var f = engine.Line.State == SipUaRegistrationState.Failed;
                // Reports only on the transition into Failed: states Failed, Failed, Registered,
                // Failed give two reg_error reports.
                if (f && !failed) _ = reporter.ReportAsync("reg_error");
                failed = f;
            });
        }
    }

    /// <summary>
    /// Milliseconds since the Unix epoch in UTC, used as the clock for every reporter and queue
    /// built here.
    /// </summary>
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static DeviceReporter Create(PhoneHost host)
    {
        var file = Path.Combine(host.Layout.Root, "device-report.json");
        // Prefers the assembly version and falls back to Program.Version when the assembly has
        // none.
        var updateId = typeof(Program).Assembly.GetName().Version?.ToString() ?? Program.Version;
        return new DeviceReporter(
            async (body, ct) => await host.Api.DeviceReportAsync(body, ct),
            async ct => await FactsAsync(host),
            (Program.Version, updateId),
            Now,
            (requestId, ct) => RemoteRunAsync(host, requestId, ct),
            () => File.Exists(file) ? File.ReadAllText(file) : null,
            s =>
            {
                // Only an IOException is caught and logged, so a failed save leaves the previous
                // file and does not stop reporting.
                try { File.WriteAllText(file, s); }
                catch (IOException e) { host.Log.Warn("report", "не сохранено: " + e.Message); }
            },
            m => host.Log.Info("report", m),
            ct => Support(host).SendRemoteLogAsync(ct),
            () => host.Connector.Account?.OwnerId);
    }

    internal static string OsLabel => PcFacts.OsLabel(Environment.OSVersion.Version);

    static Task<DiagnosticsReport> BuildReportAsync(
        PhoneHost host, string source, IReadOnlyList<string> screenLines)
    {
        var checks = new Dictionary<string, string>();
        var account = host.Connector.Account;
        var engine = host.Engine;
        if (engine is not null)
        {
            var line = engine.Line;
            // State, then code when above zero, then reason when not empty: Failed with 403 and
            // Forbidden gives "Failed 403 Forbidden", while a null code and empty reason give just
            // the state.
            checks["engine"] = $"{line.State}{(line.Code is > 0 ? $" {line.Code}" : "")}{(line.Reason is { Length: > 0 } ? " " + line.Reason : "")}";
            checks["pinMismatch"] = line.PinMismatch.ToString();
        }
        if (account is not null)
        {
            checks["extension"] = account.Extension ?? "-";
            var voip = account.ToVoip(PhoneHost.UserAgent, host.Prefs.ForceTurnsOnly);
            // Records the transport the account resolves to with the TURN-only preference applied,
            // the ICE server count, and whether a TLS pin is configured.
            checks["sipTransport"] = $"{voip.Transport} ice={account.Transport.IceServers.Count} tls={(account.Transport.Tls is null ? "no" : "pin")}";
        }
        // Policy switches in scope: a build with TURN-only on is not a build without it.
        checks["forceTurnsOnly"] = host.Prefs.ForceTurnsOnly.ToString();
        checks["sipTrace"] = host.SipTrace.ToString();
        checks["webview2"] = WebView2RtcHost.RuntimeVersion() ?? "?";
        SupportReporter.AddSoundCheck(checks, CheckHub.For(host).Sound.Run);

        var device = For(host);
        var lines = new List<string>(screenLines)
        {
            $"VelreVan {Program.Version} · {OsLabel} · {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}",
            $"health={device.Health ?? "-"} problems={string.Join(",", device.Problems.Select(p => p.Code))} queued={device.Queued}",
        };
        // Appends recent lines from the phone and sip-trace logs, passing 262144 as the limit to
        // DiagLogFiles.Read.
        lines.AddRange(DiagLogFiles.Read(host.Layout.Logs, ["phone", "sip-trace"], 262144));
        // All work above is synchronous; the Task only matches the delegate shape SupportReporter
        // expects.
        return Task.FromResult(new DiagnosticsReport(source, lines, checks, Program.Version, OsLabel,
            account?.LocationId, System.Globalization.CultureInfo.CurrentUICulture.Name,
            TimeZoneInfo.Local.Id, "production", device.SupportCode));
    }

    /// <summary>Answer a panel "phone information request": the phone holds the OS
    /// probes and the recent log; the box holds the account. Each answer points back
    /// at the requestId so the panel can show what it asked for.</summary>
    static async Task AnswerPbxAskAsync(PhoneHost host, DeviceReporter reporter,
        PaDiagQueue queue, PaDiagAsk ask)
    {
        // FactsAsync gives null when no account is signed in, so the device-report part is skipped
        // then while a log request is still answered.
        if (ask.Kinds.Contains("device-report") && await FactsAsync(host) is { } f)
        {
            // The same builder the periodic report uses: one body shape, two senders.
            var updateId = typeof(Program).Assembly.GetName().Version?.ToString() ?? Program.Version;
            // Built with source "remote" and the ask's requestId, so the panel can match the
            // answer to its request.
            var payload = DeviceReportBody.Build(f.Scope, "remote", Now(),
                (Program.Version, updateId), f.Pc, f.Engine, null, reporter.LastRun, ask.RequestId,
                null, f.Transport, f.EchoLoop);
            queue.Offer("device-report", payload.ToJsonString(), ask.RequestId);
        }
        if (ask.Kinds.Contains("log"))
        {
            var report = await BuildReportAsync(host, "pbx-request", []);
            // Screen lines are empty here; each log line is scrubbed separately before the lines
            // are joined with newlines.
            queue.Offer("log", string.Join('\n', report.LogLines.Select(DiagScrubber.Scrub)), ask.RequestId);
        }
        // Logged whether or not anything was offered, so an ask with unknown kinds still leaves a
        // trace.
        host.Log.Info("pa-diag", "запрос через АТС: " + string.Join(",", ask.Kinds));
    }

    /// <summary>The actual send: ONE POST, no internal retry.</summary>
    static async Task<DiagnosticsSent> SendReportAsync(
        PhoneHost host, DiagnosticsReport report, CancellationToken ct) =>
        await PhoneDiagnostics.SendAsync(report, host.Api.ApiRoot,
            async (url, body, token) =>
            {
                // The body is sent as UTF-8 text/plain, and only the status code is returned; a
                // non-success status is passed back as a number rather than thrown.
                using var content = new StringContent(body, Encoding.UTF8, "text/plain");
                using var response = await TelemetryHttp.PostAsync(url, content, token);
                return (int)response.StatusCode;
            },
            Now, ct);

    /// <summary>
    /// One client shared by all hosts, with a 30 second timeout on each POST.
    /// </summary>
    static readonly HttpClient TelemetryHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    static async Task<DeviceReporter.Facts> FactsAsync(PhoneHost host)
    {
        var account = host.Connector.Account;
        // With no account there are no facts; the null is returned despite the non-nullable type,
        // and callers test for it.
        if (account is null) return null!;
        bool? audio = null;
        var media = host.Media;
        // True if any input device exists, false if none do, and null when there is no media host
        // or listing throws one of the two caught exceptions.
        if (media is not null)
            try { audio = (await media.DevicesAsync()).Any(d => d.IsInput); }
            catch (Exception e) when (e is InvalidOperationException or TimeoutException) { audio = null; }
        var (network, vpn) = Network();
        // Network is "none" only when no interface has a default route.
        var up = network != "none";
        EngineFacts? engine = null;
        var core = host.Engine;
        if (core is not null)
        {
            var line = core.Line;
            var (turnAttempted, turnFailed) = core.TurnAtCall24h;
            engine = new EngineFacts(
                DeviceReportBody.EngineState(line.State, !line.Revoked, up),
                account.ToVoip(PhoneHost.UserAgent).Transport == SipTransportKind.Tls ? "tls" : "tcp",
                line.Code,
                DeviceReportBody.Reason(line.Reason),
                line.State != default ? !line.PinMismatch : null,
                null,
                "webrtc",
                turnAttempted,
                turnFailed);
        }
        var policy = host.Engine;
        // The signaling path is reported only while the line is registered; the rest of the block
        // is sent regardless.
        JsonObject? signaling = policy is null ? null : TransportReport.Block(
            policy.SignalingPolicyId,
            policy.Line.Registered ? policy.SignalingPath : null,
            policy.SignalingSinceMs,
            host.Prefs.ForceTurnsOnly,
            policy.SignalingSwitches,
            Now(),
            policy.LastMediaPath?.Path,
            policy.LastMediaPath?.At);
        var facts = new DeviceReporter.Facts(
            new ReportScope(account.OwnerId, account.LocationId, host.Connector.DeviceId),
            new PcFacts(OsLabel, audio, network, vpn),
            engine,
            signaling,
            CheckHub.For(host).Sound.Run?.Loop?.ToJson(),
            Datas.TryGetValue(host, out var data) ? data.AnswerBlock() : null);
        return facts;
    }

    /// <summary>Which interface carries the default route, labelled the array's way
    /// (wifi|ethernet|cellular|vpn|other). A tun/ppp up counts as vpn: that is what
    /// the path is through the network. No default route → "none".</summary>
    internal static (string Network, bool Vpn) Network()
    {
        try
        {
            var ifs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();
            // The VPN flag is separate from the primary label: a PPP interface or an adapter
            // description containing VPN or WireGuard sets it even when traffic uses Wi-Fi.
            var vpn = ifs.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Ppp
                                   || n.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase)
                                   || n.Description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase));
            // The primary is the up interface with a default route; Windows labels
            // Wi-Fi "Wireless80211" (802.11), cellular "Wwanpp", Ethernet/Ether* the rest.
            var primary = ifs.FirstOrDefault(n => n.GetIPProperties().GatewayAddresses
                .Any(g => !g.Address.Equals(System.Net.IPAddress.Any)))?.NetworkInterfaceType;
            // A Wireless80211 primary with a WireGuard adapter up gives ("wifi", true); no gateway
            // anywhere gives ("none", false) unless a VPN interface is up.
            return (primary switch
            {
                NetworkInterfaceType.Wireless80211 => "wifi",
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
                    or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.FastEthernetT
                    or NetworkInterfaceType.GigabitEthernet => "ethernet",
                NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "cellular",
                NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel => "vpn",
                null => "none",
                _ => "other",
            }, vpn);
        }
        catch (NetworkInformationException) { return ("other", false); }
    }

    /// <summary>The same run the check button runs, recorded under the panel's requestId.</summary>
    static async Task<PhoneCheckRun?> RemoteRunAsync(PhoneHost host, string requestId,
        CancellationToken ct)
    {
        var account = host.Connector.Account;
        if (account is null) return null;
        // Records steps in manual mode under the panel's requestId, so the result is linked to
        // that request.
        var recorder = new PhoneCheckRecorder(PhoneCheckMode.Manual, requestId, Now);
        var runner = new PhoneCheckRunner(CheckView.Probes(host));
        var results = await runner.RunAsync(PhoneCheckMode.Manual,
            account.ToVoip(PhoneHost.UserAgent, host.Prefs.ForceTurnsOnly), recorder.Step, ct);
        host.Log.Info("report", "удалённая проверка: "
            + string.Join(" ", results.Select(r => $"{PhoneCheckSteps.Id(r.Step)}={r.Status}")));
        return recorder.Finish(results);
    }
}
