using System.Net;
using System.Net.Sockets;
using VelreVan.UiModel;
using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>
/// Step bodies for the network / clock / DNS / transport / registration / NAT / SIP options / TURN group.
/// Split from the main file so the partial keeps one screenful of navigation; this file is a continuation,
/// not a different responsibility.
/// </summary>
public sealed partial class PhoneCheckRunner
{
    /// <summary>Offline or a failed probe is Fail; any answer other than 204 is a captive portal;
    /// an active VPN is Warn.</summary>
    private async Task<CheckResult> NetworkStepAsync(CancellationToken ct)
    {
        var (up, vpn) = probes.Network();
        // The capture probe is not tried while offline, so an offline machine is never reported as
        // a captive portal.
        if (!up) return new CheckResult(PhoneCheckStep.Network, CheckStatus.Fail, "offline", ["no_network"]);
        int? code = await probes.CaptiveProbe(ct).ConfigureAwait(false);
        if (code is null) return new CheckResult(PhoneCheckStep.Network, CheckStatus.Fail, "probe failed", ["no_network"]);
        // Any answer other than 204, including a redirect or a 200 from a login page, counts as a
        // captive portal.
        if (code != 204) return new CheckResult(PhoneCheckStep.Network, CheckStatus.Fail, $"HTTP {code}", ["captive_portal"]);
        return vpn is null
            ? CheckResult.Ok(PhoneCheckStep.Network, "ok")
            : new CheckResult(PhoneCheckStep.Network, CheckStatus.Warn, $"VPN: {vpn}", ["vpn_active"]);
    }

    /// <summary>±60 s is the threshold; outside it SIP auth tends to fail with no account-shaped
    /// explanation. No server <c>Date</c> means Skipped.</summary>
    private async Task<CheckResult> ClockStepAsync(CancellationToken ct)
    {
        var serverDate = await probes.ServerDate(ct).ConfigureAwait(false);
        if (serverDate is not { } pbx) return CheckResult.Skipped(PhoneCheckStep.Clock, "no Date");
        // A positive skew means the local clock is ahead of the PBX; for example, local 12:00:45
        // against server 12:00:00 gives +45 s, which is Ok.
        var skew = ClockSkew(probes.Now(), pbx);
        // Exactly ±60 s still passes; only a skew strictly beyond 60 s fails.
        return Math.Abs(skew.TotalSeconds) > 60
            ? new CheckResult(PhoneCheckStep.Clock, CheckStatus.Fail, $"{skew.TotalSeconds:+0;-0} s", ["clock_skew"])
            : CheckResult.Ok(PhoneCheckStep.Clock, $"{skew.TotalSeconds:+0;-0} s");
    }

    /// <summary>A raw IP address in Host is not a lookup and skips it.</summary>
    private async Task<CheckResult> DnsStepAsync(SipUaAccount? account, CancellationToken ct)
    {
        if (account is null) return CheckResult.Skipped(PhoneCheckStep.Dns, "no account");
        // A literal IP address needs no lookup, so it is Ok at once and the host is echoed back.
        if (IPAddress.TryParse(account.Host, out _)) return CheckResult.Ok(PhoneCheckStep.Dns, account.Host);
        try
        {
            var addrs = await probes.Resolve(account.Host, ct).ConfigureAwait(false);
            // At most three addresses are listed so that the verdict text stays short.
            return addrs.Length == 0
                ? new CheckResult(PhoneCheckStep.Dns, CheckStatus.Fail, account.Host, ["dns_fail"])
                : CheckResult.Ok(PhoneCheckStep.Dns, string.Join(", ", addrs.Take(3).Select(i => i.ToString())));
        }
        catch (SocketException)
        {
            return new CheckResult(PhoneCheckStep.Dns, CheckStatus.Fail, account.Host, ["dns_fail"]);
        }
    }

    /// <summary>Five TCP connects, one sample each, give round trip, jitter and loss. Over TLS the
    /// handshake verdict follows: a failed handshake or pin mismatch is Fail, otherwise "TLS ok" is appended.
    /// A fallback signalling path turns an unreachable PBX or a failed handshake into Warn.</summary>
    private async Task<CheckResult> TcpTlsStepAsync(SipUaAccount? account, CancellationToken ct)
    {
        if (account is null) return CheckResult.Skipped(PhoneCheckStep.TcpTls, "no account");
        var times = new List<double?>();
        for (int i = 0; i < 5; i++)
            times.Add(await probes.TcpConnect(account.Host, account.Port, ct).ConfigureAwait(false));
        // Each connect that fails adds a null sample; for example, three successes out of five
        // give Ok 3 and Total 5.
        var stats = ProbeStats.Of(times);
        // A fallback signalling path is appended to the verdict text.
        string? fb = probes.SignalingPath?.Invoke() is { } sp && SignalingPaths.IsFallback(sp)
            ? " · " + SignalingPaths.Wire(sp) : null;
        // When no connect succeeds, the TLS handshake is never tried.
        if (stats.Ok == 0)
            return fb is null
                ? new CheckResult(PhoneCheckStep.TcpTls, CheckStatus.Fail, $"{account.Host}:{account.Port}", ["pbx_tcp_unreachable"])
                : new CheckResult(PhoneCheckStep.TcpTls, CheckStatus.Warn, $"{account.Host}:{account.Port}{fb}", []);
        var warnings = new List<string>();
        if (stats.AvgMs > HighRttMs) warnings.Add("high_rtt");
        // Two lost samples out of five (40 %) is enough to add packet_loss.
        if (stats.LossPct >= 40) warnings.Add("packet_loss");
        var line = $"{account.Transport} {account.Port}: {stats.AvgMs:0} ms ±{stats.JitterMs:0}, {stats.Ok}/{stats.Total}";
        if (account.Transport == SipTransportKind.Tls)
        {
            var verdict = await probes.TlsHandshake(account.Host, account.Port, account.TlsPinSha256, ct)
                .ConfigureAwait(false);
            // Only when a fallback path exists does a handshake failure soften to Warn; a pin
            // mismatch stays Fail even then.
            if (verdict is not null && fb is not null && !verdict.StartsWith("pin", StringComparison.Ordinal))
                return new CheckResult(PhoneCheckStep.TcpTls, CheckStatus.Warn, $"{line} · {verdict}{fb}", warnings);
            // The failure tag goes first, followed by the latency warnings.
            if (verdict is not null) return new CheckResult(PhoneCheckStep.TcpTls,
                CheckStatus.Fail,
                $"{line} · {verdict}",
                [verdict.StartsWith("pin", StringComparison.Ordinal) ? "tls_pin_mismatch" : "tls_handshake_fail", ..warnings]);
            line += " · TLS ok";
        }
        return new CheckResult(PhoneCheckStep.TcpTls, warnings.Count > 0 ? CheckStatus.Warn : CheckStatus.Ok, line, warnings);
    }

    /// <summary>Registered is Ok; Failed is Fail, split into rejected credentials (401/403) and any other
    /// refusal; anything else — the registration still pending when the probe gives up — is Fail as a
    /// timeout. Manual mode registers with the settings' own flow.</summary>
    private async Task<CheckResult> RegisterStepAsync(SipUaAccount? account, PhoneCheckMode mode, CancellationToken ct)
    {
        if (account is null) return new CheckResult(PhoneCheckStep.Register, CheckStatus.Fail, "no account", []);
        // The flag tells the probe whether to use the Manual registration flow.
        var (state, code, reason) = await probes.Register(mode == PhoneCheckMode.Manual, ct).ConfigureAwait(false);
        // Any state other than Registered or Failed, such as one still pending when the probe
        // returns, lands in the timeout arm.
        return state switch
        {
            SipUaRegistrationState.Registered => CheckResult.Ok(PhoneCheckStep.Register,
                probes.SignalingPath?.Invoke() is { } sp ? $"200 · {SignalingPaths.Wire(sp)}" : "200"),
            // 401/403 is the PBX rejecting these credentials; any other code is the registrar refusing
            // the request.
            SipUaRegistrationState.Failed when code is 401 or 403 => new CheckResult(
                PhoneCheckStep.Register, CheckStatus.Fail, $"{code} {reason}", ["sip_auth_failed"]),
            // The wire reason rides along with the code.
            SipUaRegistrationState.Failed => new CheckResult(
                PhoneCheckStep.Register, CheckStatus.Fail, $"{code} {reason}".Trim(), ["register_rejected"]),
            // Timeout: a finite verdict for the step, not a spinner that hangs the row.
            _ => new CheckResult(PhoneCheckStep.Register, CheckStatus.Fail, state.ToString(), ["register_timeout"]),
        };
    }

    /// <summary>Up to two STUN servers; two replies mapping this host to different endpoints mean a
    /// symmetric NAT.</summary>
    private async Task<CheckResult> NatStepAsync(SipUaAccount? account, CancellationToken ct)
    {
        // Only the first two distinct servers are asked, one at a time.
        var servers = StunServers(account?.IceServers ?? []).Take(2).ToList();
        if (servers.Count == 0) return CheckResult.Skipped(PhoneCheckStep.Nat, "no STUN");
        var mapped = new List<IPEndPoint?>();
        foreach (var (host, port) in servers) mapped.Add(await probes.Stun(host, port, ct).ConfigureAwait(false));
        // When no server replies, the verdict is Warn rather than Fail.
        if (mapped.All(m => m is null)) return new CheckResult(PhoneCheckStep.Nat, CheckStatus.Warn, "no reply", []);
        var first = mapped.First(m => m is not null)!;
        // Symmetric NAT needs at least two replies with different mapped endpoints; a single reply
        // is always Ok.
        return mapped.Count(m => m is not null) >= 2 && mapped.Where(m => m is not null).Any(m => !m!.Equals(first))
            ? new CheckResult(PhoneCheckStep.Nat, CheckStatus.Warn, $"symmetric · {first.Address}", ["symmetric_nat"])
            : CheckResult.Ok(PhoneCheckStep.Nat, first.Address.ToString());
    }

    /// <summary>SIP OPTIONS, 5 × 3 s; the round trip, jitter and loss ride along as metrics.
    /// No reply at all is Warn.</summary>
    private async Task<CheckResult> SipOptionsStepAsync(SipUaAccount? account, CancellationToken ct)
    {
        if (account is null)
            return CheckResult.Skipped(PhoneCheckStep.SipOptions, "no account") with { Texts = [CheckText.Of("ChkRegNoAccount")] };
        var wire = account.Transport == SipTransportKind.Tls ? "TLS" : "TCP";
        var series = await probes.SipOptions(account.Host, account.Port,
            account.Transport == SipTransportKind.Tls, account.TlsPinSha256, account.Domain,
            5, 3000, ct).ConfigureAwait(false);
        var stats = series.Stats;
        // With no replies, the average and jitter carry no meaning, so only a 100 % loss figure is
        // reported.
        var metrics = stats.Ok > 0
            ? new Dictionary<string, double>
              { ["rttMs"] = Math.Round(stats.AvgMs), ["jitterMs"] = Math.Round(stats.JitterMs),
                ["lossPct"] = Math.Round(stats.LossPct) }
            : new Dictionary<string, double> { ["lossPct"] = 100 };
        var line = $"{wire} {account.Port}: {series.LastCode} · {stats.AvgMs:0} ms ±{stats.JitterMs:0}, {stats.Ok}/{stats.Total}";
        // A last code of 0 means no reply was recorded, and the latency warnings are not added.
        if (series.LastCode == 0)
            return new CheckResult(PhoneCheckStep.SipOptions, CheckStatus.Warn, line, [])
            { Texts = [CheckText.Of("ChkSipNoReply")], Metrics = metrics };
        var warnings = new List<string>();
        if (stats.AvgMs > HighRttMs) warnings.Add("high_rtt");
        if (stats.LossPct >= 40) warnings.Add("packet_loss");
        return new CheckResult(PhoneCheckStep.SipOptions,
            warnings.Count > 0 ? CheckStatus.Warn : CheckStatus.Ok, line, warnings)
        {
            Texts = [CheckText.Of("ChkSipOk",
                ("code", series.LastCode), ("ms", (int)Math.Round(stats.AvgMs)))],
            Metrics = metrics,
        };
    }

    /// <summary>The TURN relay round trip, probed over all servers and over the 443-only set.</summary>
    private async Task<CheckResult> TurnStepAsync(CancellationToken ct)
    {
        var relay = await probes.Relay(ct).ConfigureAwait(false);
        if (relay is null || relay.TurnUnavailable || !relay.HasTurn)
            return TurnVerdict.Of(null, null, null, waitSec: 5);
        const int timeoutMs = 5000;
        // Any TURN server decides the verdict; the 443-only set, when there is one, is the second row.
        var anyTurn = probes.ProbeRelay(relay.Servers, timeoutMs, ct);
        var servers = relay.TurnsOnly;
        var rebind = servers is not null ? probes.ProbeRelay(servers, timeoutMs, ct) : Task.FromResult<RelayProbeResult?>(null);
        var any = await anyTurn.ConfigureAwait(false);
        return TurnVerdict.Of(any, await rebind.ConfigureAwait(false), relay.CloudHealth, waitSec: 5);
    }
}
