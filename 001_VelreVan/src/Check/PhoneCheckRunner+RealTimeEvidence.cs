using System.Diagnostics;
using System.Net.Sockets;
using VelreVan.UiModel;
using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>
/// The RelayMedia / Mic / Audio / Media step bodies — the real-time evidence group. Split from the
/// main file so the partial keeps one screenful of navigation; this file is a continuation, not a
/// different responsibility.
/// </summary>
public sealed partial class PhoneCheckRunner
{
    /// <summary>Media relayed through the TURN servers; Skipped when no TURN is configured or no
    /// media came back.</summary>
    private async Task<CheckResult> RelayMediaStepAsync(CancellationToken ct)
    {
        var relay = await probes.Relay(ct).ConfigureAwait(false);
        if (relay is null || relay.TurnUnavailable || !relay.HasTurn)
            return CheckResult.Skipped(PhoneCheckStep.RelayMedia, "no TURN") with { Texts = [CheckText.Of("ChkTurnNone")] };
        // The probe takes the relay servers with a 5000 ms timeout, 40 and 20.
        var media = await probes.ProbeRelayMedia(relay.Servers, 5000, 40, 20, ct).ConfigureAwait(false);
        return media is null
            ? CheckResult.Skipped(PhoneCheckStep.RelayMedia, "no media") with { Texts = [CheckText.Of("ChkTurnNone")] }
            : RelayMediaOutcome.From(media, 5).ToResult();
    }

    /// <summary>A 400 ms capture sample; no capture at all is Warn.</summary>
    private async Task<CheckResult> MicStepAsync(CancellationToken ct)
    {
        var mic = await probes.Mic(400, ct).ConfigureAwait(false);
        return mic is null
            ? new CheckResult(PhoneCheckStep.Mic, CheckStatus.Warn, "no media", [])
            { Texts = [CheckText.Of("SipChkMicUnavailable")] }
            : mic.ToResult();
    }

    /// <summary>Lists the audio outputs and the default one; the verdict is the evaluator's.</summary>
    private async Task<CheckResult> AudioStepAsync(CancellationToken ct)
    {
        var (act, add) = await probes.AudioOutputs().ConfigureAwait(false);
        return AudioVerdict.Of(act, add);
    }

    /// <summary>Two samples of the live call's stats a second apart feed the media verdict. With no call
    /// in progress the loopback call test runs instead.</summary>
    private async Task<CheckResult> MediaStepAsync(PhoneCheckMode mode, CancellationToken ct)
    {
        var live = await probes.CallStats().ConfigureAwait(false);
        // With no live call, Media falls back to the call test, and that test runs only in Manual
        // mode.
        if (live is null) return await CallTestStepAsync(mode, ct).ConfigureAwait(false);
        var sw = Stopwatch.StartNew();
        await probes.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
        var late = await probes.CallStats().ConfigureAwait(false);
        // The elapsed time is floored at one second so that the rate evaluation never divides by a
        // fraction near zero.
        return MediaVerdict.Of(live, late, Math.Max(1, sw.Elapsed.TotalSeconds));
    }
}
