using System.Net;
using System.Net.Sockets;
using VelreVan.UiModel;
using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>
/// Runs the checklist plan for a mode in order. All IO goes through <see cref="CheckProbes"/> so the loop
/// and each body are unit-testable.
///
/// The whole plan is bounded by 30 s: a step cut off by that budget collapses to Skipped("timeout") and the
/// loop moves on. <c>onStep</c> fires as each finishes so the UI fills in progressively.
/// </summary>
public sealed partial class PhoneCheckRunner(CheckProbes probes)
{
    private readonly CheckProbes probes = probes;

    /// <summary>Above this average round trip a high_rtt warning is added.</summary>
    public const double HighRttMs = 300;

    /// <summary>Length of the call test in seconds.</summary>
    public const int CallTestSeconds = 10;

    public async Task<IReadOnlyList<CheckResult>> RunAsync(
        PhoneCheckMode mode, SipUaAccount? account,
        Action<CheckResult>? onStep = null, CancellationToken ct = default)
    {
        // The whole plan is bounded. A step cut off by the budget is Skipped.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The budget is linked to the caller's token, so a caller cancel also cancels it; only a
        // cancel that did not come from the caller is read as a timeout below.
        budget.CancelAfter(TimeSpan.FromSeconds(30));

        var results = new List<CheckResult>();
        foreach (var step in PhoneCheckSteps.Plan(mode))
        {
            // A step with a declared Windows exception ("check.<step>") is left out of the results.
            if (PhoneUiModel.Exception($"check.{PhoneCheckSteps.Id(step)}", PhoneUiPlatform.Windows) is not null)
                continue;

            CheckResult result;
            // Quick steps inherit the budget. The Manual Media measurement, which may fall back to the
            // loopback call test, is allowed to outlast it.
            try
            {
                // Manual Media gets the caller's token alone because the call test can run about
                // ten seconds and would otherwise be cut off late in a 30 s plan.
                var stepCt = step is PhoneCheckStep.Media && mode == PhoneCheckMode.Manual
                    ? ct
                    : budget.Token;
                result = await RunStepAsync(step, mode, account, stepCt).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // This filter lets a caller cancel propagate out of the loop, and results gathered
                // so far are dropped with it; only a budget cancel becomes a Skipped row.
                result = new CheckResult(step, CheckStatus.Skipped, "timeout", []);
            }
            results.Add(result);
            // The callback runs after the result is stored, so an exception thrown in it ends the
            // run without the remaining steps.
            onStep?.Invoke(result);
        }

        return results;
    }

    /// <summary>Dispatch one step to its worker; an unknown step is Skipped.</summary>
    internal async Task<CheckResult> RunStepAsync(
        PhoneCheckStep step, PhoneCheckMode mode, SipUaAccount? account, CancellationToken ct)
    {
        return step switch
        {
            PhoneCheckStep.Network => await NetworkStepAsync(ct).ConfigureAwait(false),
            PhoneCheckStep.Clock => await ClockStepAsync(ct).ConfigureAwait(false),
            PhoneCheckStep.Dns => await DnsStepAsync(account, ct).ConfigureAwait(false),
            PhoneCheckStep.TcpTls => await TcpTlsStepAsync(account, ct).ConfigureAwait(false),
            PhoneCheckStep.Register => await RegisterStepAsync(account, mode, ct).ConfigureAwait(false),
            PhoneCheckStep.Nat => await NatStepAsync(account, ct).ConfigureAwait(false),
            PhoneCheckStep.SipOptions => await SipOptionsStepAsync(account, ct).ConfigureAwait(false),
            PhoneCheckStep.Turn => await TurnStepAsync(ct).ConfigureAwait(false),
            PhoneCheckStep.Permissions => await PermissionsStepAsync().ConfigureAwait(false),
            PhoneCheckStep.RelayMedia => await RelayMediaStepAsync(ct).ConfigureAwait(false),
            PhoneCheckStep.Mic => await MicStepAsync(ct).ConfigureAwait(false),
            PhoneCheckStep.Audio => await AudioStepAsync(ct).ConfigureAwait(false),
            PhoneCheckStep.Media => await MediaStepAsync(mode, ct).ConfigureAwait(false),
            _ => CheckResult.Skipped(step, "windows: not yet"),
        };
    }

    /// <summary>The loopback call test. NotRegistered (line down) and Busy (mid-call)
    /// are Skipped rather than Fail: the wire is not at fault either time.</summary>
    private async Task<CheckResult> CallTestStepAsync(PhoneCheckMode mode, CancellationToken ct)
    {
        // Only Manual runs the call test; with no line state known the media verdict gets no samples.
        var line = mode == PhoneCheckMode.Manual ? probes.CallTestLine?.Invoke() : null;
        // A null line state means no call test, so the media verdict is built with no samples and
        // zero seconds.
        if (line is null) return MediaVerdict.Of(null, null, 0);
        if (line == false) return CallTest.Skipped("ChkCallTestNoReg", "call test: not registered");
        var run = await probes.CallTest(ct).ConfigureAwait(false);
        // A null run from the probe means a call was already in progress.
        return run is null
            ? CallTest.Skipped("ChkCallTestBusy", "call test: busy")
            : CallTest.Outcome(run).ToResult();
    }

    /// <summary>Wall-clock difference between this machine and the PBX's <c>Date</c>. Over ±60 s
    /// the clock step fails.</summary>
    public static TimeSpan ClockSkew(DateTimeOffset local, DateTimeOffset server) => local - server;

    /// <summary>The host and port from every <c>stun:</c> URL, deduplicated, order kept.
    /// Query modifiers (`?transport=udp`) are cut off before the port is split out; a missing port
    /// defaults to 3478.</summary>
    public static IEnumerable<(string Host, int Port)> StunServers(IEnumerable<IceServer> ice) =>
        ice.SelectMany(s => s.Urls)
            .Where(u => u.StartsWith("stun:", StringComparison.OrdinalIgnoreCase))
            .Select(u =>
            {
                // For "stun:stun.example.org:19302?transport=udp", rest is
                // "stun.example.org:19302", which gives host "stun.example.org" and port 19302.
                var rest = u[5..].Split('?')[0];
                // LastIndexOf is used, and a colon at index 0 or a tail that does not parse keeps
                // the whole rest as the host with port 3478.
                int colon = rest.LastIndexOf(':');
                return colon > 0 && int.TryParse(rest[(colon + 1)..], out var p)
                    ? (Host: rest[..colon], Port: p)
                    : (Host: rest, Port: 3478);
            })
            .Distinct();
}
