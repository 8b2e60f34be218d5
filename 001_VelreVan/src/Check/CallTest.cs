using System.Globalization;
using System.Runtime.CompilerServices;
using VelreVan.Calls;
using VelreVan.Diag;
using VelreVan.UiModel;
using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>
/// Call test: grades a live test call by packet loss, jitter and delay in
/// both directions. When the echo loop ran (<see cref="EchoLoop"/>), its
/// report fills in what the call statistics lack and supplies the quality
/// estimate.
/// </summary>
public static class CallTest
{
    public const string Separator = " · ";

    public static readonly string[] Keys =
        [
            TitleKey, NoRegKey,
            BusyKey, NoConnectKey, NoConnectHintKey, InterruptedKey,
            ChkNoAudioKey, ChkNoAudioHintKey, ChkOneWayRxKey, ChkOneWayRxHintKey,
            ChkOneWayTxKey, ChkOneWayTxHintKey, ChkPoorKey, ChkPoorHintKey, ChkOkKey,
            SecondsKey, LossKey, JitterKey, DelayKey, QualityKey, EchoKey,
            LevelExcellentKey, LevelGoodKey, LevelFairKey, LevelPoorKey,
        ];

    public const string TitleKey = "ChkCallTestTitle";
    public const string NoRegKey = "ChkCallTestNoReg";

    public const string BusyKey = "ChkCallTestBusy";

    public const long MaxMs = 61000L;

    public static CheckResult Skipped(string reasonKey, string detail) =>
        CheckResult.Skipped(PhoneCheckStep.Media, detail)
            with { Texts = [CheckText.Of(reasonKey)], TitleKey = TitleKey };

    // No phone call ran: there is no measurement to judge.
    public const string NoConnectKey = "ChkCallTestNoConnect";
    public const string NoConnectHintKey = "ChkCallTestNoConnectHint";
    public const string InterruptedKey = "ChkCallTestInterrupted";
    public const string ChkNoAudioKey = "ChkCallTestNoAudio";
    public const string ChkNoAudioHintKey = "ChkCallTestNoAudioHint";
    public const string ChkOneWayRxKey = "ChkCallTestOneWayRx";
    public const string ChkOneWayRxHintKey = "ChkCallTestOneWayRxHint";
    public const string ChkOneWayTxKey = "ChkCallTestOneWayTx";
    public const string ChkOneWayTxHintKey = "ChkCallTestOneWayTxHint";
    public const string ChkPoorKey = "ChkCallTestPoor";
    public const string ChkPoorHintKey = "ChkCallTestPoorHint";
    public const string ChkOkKey = "ChkCallTestOk";
    public const string SecondsKey = "ChkCallTestSeconds";
    public const string LossKey = "ChkCallTestLoss";
    public const string JitterKey = "ChkCallTestJitter";
    public const string DelayKey = "ChkCallTestDelay";
    public const string QualityKey = "ChkCallTestQuality";
    public const string EchoKey = "ChkCallTestEcho";
    public const string LevelExcellentKey = "ChkQualityExcellent";
    public const string LevelGoodKey = "ChkQualityGood";
    public const string LevelFairKey = "ChkQualityFair";
    public const string LevelPoorKey = "ChkQualityPoor";

    /// <summary>
    /// Grades a test call. A call that never connected is reported as
    /// <see cref="NoConnectKey"/>. Silence in either direction fails the step
    /// with the per-direction wording; a call that did not run its full window
    /// is flagged <see cref="InterruptedKey"/>; poor quality or loss of 5 % or
    /// more is <see cref="CheckStatus.Warn"/>.
    /// </summary>
    public static CallTestOutcome Outcome(CallTestRun r)
    {
        var st = r.Stats;
        var loop = r.Loop; // null when the loop is off

        // Zero seconds of statistics only counts as no connect when the loop also did not run. A
        // loop report alone is enough to grade.
        if (r.NoConnect || (st.Seconds == 0 && loop is null))
        {
            return new CallTestOutcome(
                CheckStatus.Fail, NoConnectKey,
                CheckText.Of(NoConnectKey, ("code", r.Code), ("sec", 25)),
                [], NoConnectHintKey, null, null, null, null, "no connect");
        }

        // Audio counts as received when the stats saw it, the loop heard the
        // PBX, or the loop got its echo back.
        bool rxFlow = st.RxFlowing || loop?.HeardPbx == true || loop?.NoEcho == false;
        // TX needs frames (or no stats at all) and no missing echo.
        bool txFlow = (st.TxFlowing || st.Seconds == 0) && loop?.NoEcho != true;
        // Call statistics take precedence over the loop for loss and jitter. The loop only fills
        // the gaps.
        double? lossIn = st.RxLossAvgPct ?? loop?.RxLossPct;
        double? lossOut = st.TxLossAvgPct ?? loop?.TxLossPct;
        // The worse direction counts as the loss, and a missing direction falls back to the other.
        // For example, 1.2 % in and 3.4 % out give 3.4 %. It is null only when neither direction
        // has a value.
        double? loss = lossIn is null ? (lossOut is null ? null : lossOut)
            : lossOut is null ? lossIn : Math.Max(lossIn.Value, lossOut.Value);
        double? jitter = st.JitterAvgMs ?? loop?.JitterMs;
        // The loop's measured delay wins over the RTCP-derived round trip.
        double? rtt = loop?.DelayMedianMs ?? (st.RttAvgMs ?? loop?.RttRtcpMs);

        // Without the loop's own estimate, quality comes from the loss and a
        // one-way delay of half the round trip plus jitter buffer and fixed
        // allowances.
        VoiceQuality.Estimate? q = loop?.Quality ?? (loss is null ? null
            : VoiceQuality.Of(rtt / 2 + 2 * (jitter ?? 0) + 40 + 40, loss.Value));

        var texts = new List<CheckText>
        {
            CheckText.Of(SecondsKey, ("sec", st.Seconds)),
        };

        // One decimal, invariant culture, so a small loss is never shown as zero.
        static string Pct(double? v) =>
            v is null ? "—" : v.Value.ToString("0.0", CultureInfo.InvariantCulture);
        if (loss is not null)
        {
            // One direction can still be null here and is then shown as a dash. The peak falls
            // back to the combined loss.
            texts.Add(CheckText.Of(LossKey,
                ("lossIn", Pct(lossIn)), ("lossOut", Pct(lossOut)),
                ("peak", Pct(st.LossPeakPct ?? loss))));
        }

        if (jitter is not null)
        {
            texts.Add(CheckText.Of(JitterKey, ("ms", RoundMs(jitter.Value))));
        }

        if (rtt is not null)
        {
            texts.Add(CheckText.Of(DelayKey, ("ms", RoundMs(rtt.Value))));
        }

        // Echo playback result: what came back against what was sent.
        if (loop is not null && loop.Sent > 0)
        {
            texts.Add(CheckText.Of(EchoKey, ("received", loop.Received), ("sent", loop.Sent)));
        }

        if (q is not null)
        {
            texts.Add(CheckText.Of(QualityKey,
                ("level", CheckText.Of(LevelKey(q.Level))),
                ("mos", VoiceQuality.ShownMos(q.Mos).ToString("0.0", CultureInfo.InvariantCulture))));
        }

        // Which path the call's media actually took: direct or relayed.
        var path = st.MediaPath ?? loop?.MediaPath;
        if (path is not null)
        {
            texts.Add(CheckText.Of("ChkMediaPath", ("path", CheckText.Of(PathWordKey(path)))));
        }

        // A missing quality estimate never counts as bad.
        bool bad = q?.Level is VoiceQuality.Level.Fair or VoiceQuality.Level.Poor or VoiceQuality.Level.Bad;
        var line = $"call test {st.Seconds} s: rx {st.RxSeconds} s, tx {st.TxSeconds} s"
            + (loss is null ? "" : $", loss {Pct(lossIn)}/{Pct(lossOut)}% peak {Pct(st.LossPeakPct ?? loss)}%")
            + (jitter is null ? "" : $", jitter {RoundMs(jitter.Value)} ms")
            + (rtt is null ? "" : $", rtt {RoundMs(rtt.Value)} ms")
            + (loop is not null && loop.Sent > 0 ? $", echo {loop.Received}/{loop.Sent}" : "")
            + (q is null ? "" : ", MOS " + VoiceQuality.ShownMos(q.Mos).ToString("0.0", CultureInfo.InvariantCulture))
            + (r.FullWindow ? "" : ", interrupted");
        // Silent both ways, silent one way, cut short, poor, or fine.
        var (cfgStatus, cmd, hintKey) =
            !rxFlow && !txFlow ? (CheckStatus.Fail, ChkNoAudioKey, ChkNoAudioHintKey)
            : !rxFlow ? (CheckStatus.Fail, ChkOneWayRxKey, ChkOneWayRxHintKey)
            : !txFlow ? (CheckStatus.Fail, ChkOneWayTxKey, ChkOneWayTxHintKey)
            // Audio flowed but the call did not run its full window.
            : !r.FullWindow ? (CheckStatus.Warn, InterruptedKey, null)
            : bad || loss >= 5.0 ? (CheckStatus.Warn, ChkPoorKey, ChkPoorHintKey)
            : (CheckStatus.Ok, ChkOkKey, null);

        // Loss is rounded to one decimal, with midpoints away from zero. For example, 2.25 becomes
        // 2.3.
        return new CallTestOutcome(
            cfgStatus, cmd, CheckText.Of(cmd, ("info", CheckText.Joined(texts, Separator))),
            texts, hintKey,
            loss is null ? null : Math.Round(loss.Value * 10, MidpointRounding.AwayFromZero) / 10,
            jitter is null ? null : RoundMs(jitter.Value),
            rtt is null ? null : RoundMs(rtt.Value),
            q, line);
    }

    // Whole milliseconds, midpoints rounded away from zero.
    internal static int RoundMs(double v)
        => (int)Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Any level not listed maps to the poor wording.
    /// </summary>
    public static string LevelKey(VoiceQuality.Level l) => l switch
    {
        VoiceQuality.Level.Excellent => LevelExcellentKey,
        VoiceQuality.Level.Good => LevelGoodKey,
        VoiceQuality.Level.Fair => LevelFairKey,
        _ => LevelPoorKey,
    };

    /// <summary>
    /// Translation key for the media path word.
    /// </summary>
    public static string PathWordKey(string path) => path switch
    {
        "direct" => "MediaPathDirect",
        "turn_udp" => "MediaPathTurnUdp",
        "turn_tcp" => "MediaPathTurnTcp",
        "turn_tls" => "MediaPathTurnTls",
        _ => "MediaPathUnknown",
    };

    /// <summary>
    /// Coarser than Outcome: only an average loss of 15 % or more in either direction needs a fix.
    /// A missing direction counts as 0 %. So 14.9 % works, while in Outcome 5 % already warns.
    /// </summary>
    public static HelpRowResult StatsResult(CallTestStats st)
    {
        // No seconds means no statistics to judge.
        if (st.Seconds == 0)
        {
            return HelpRowResult.CouldNotVerify;
        }

        // One side dead: needs a fix.
        if (!st.RxFlowing || !st.TxFlowing)
        {
            return HelpRowResult.NeedsFix;
        }

        return Math.Max(st.RxLossAvgPct ?? 0, st.TxLossAvgPct ?? 0) >= 15
            ? HelpRowResult.NeedsFix
            : HelpRowResult.Works;
    }
}

/// <summary>
/// What the echo measurement currently sees on the live call.
/// </summary>
public sealed record EchoLoopLive(
    bool RxFlowing, bool HeardPbx, long QuietForMs, bool SignalDone);

/// <summary>
/// Orchestration of the echo measurement on a live call.
///
/// Timeline:
/// 1. Arm the call's media.
/// 2. Wait for the PBX's cue and then its quiet, or give up waiting for a cue
///    after a fixed time.
/// 3. Start the signals and wait for SignalDone, bounded by a maximum.
/// 4. Finish and read the capture; cancel on every early exit.
/// </summary>
public static class EchoLoop
{
    // Quiet needed after the PBX's cue before the signals start.
    public const long QuietAfterCueMs = 350;

    // No cue inside this window: the signals start anyway.
    public const long NoCueStartMs = 3000;

    // Hard bound on waiting for the cue.
    public const long CueMaxMs = 6000;

    // Hard bound on waiting for SignalDone; the capture is then graded on what
    // arrived.
    public const long SignalMaxMs = 15000;

    public const int CuePollMs = 50;
    public const int SignalPollMs = 100;

    /// <summary>
    /// Runs the measurement on the call that is already connected. Returns
    /// null when there is nothing to measure.
    /// </summary>
    public static async Task<EchoLoopReport?> MeasureAsync(
        IEchoLoopMeter meter, string callId, Func<bool> alive,
        Func<long> mono, Func<int, Task> delay, Action? onSignal = null)
    {
        // A failed arm leaves nothing armed, so there is nothing to cancel and no measurement.
        if (!await meter.ArmAsync(callId))
        {
            return null;
        }

        // Every exception from here on cancels the armed measurement before it is rethrown.
        try
        {
            var from = mono();
            EchoLoopLive live;
            // Leaves on a cue followed by 350 ms of quiet, or on no cue after 3000 ms. It also
            // leaves after 6000 ms even when a cue was heard but quiet never came. A dropped call
            // is checked before every poll.
            while (true)
            {
                if (!alive())
                {
                    meter.Cancel();
                    return null;
                }

                live = await meter.LiveAsync();
                var waited = mono() - from;
                if ((live.HeardPbx && live.QuietForMs >= QuietAfterCueMs)
                    || (!live.HeardPbx && waited >= NoCueStartMs)
                    || waited >= CueMaxMs)
                {
                    break;
                }

                await delay(CuePollMs);
            }

            // No received audio after the wait makes the echo pointless, so the measurement is
            // cancelled instead of finished.
            if (!live.RxFlowing)
            {
                meter.Cancel();
                return null;
            }

            await meter.StartSignalAsync();
            // The callback runs only once the signal start has returned.
            onSignal?.Invoke();
            var signalFrom = mono();
            // On the 15000 ms timeout the loop simply falls through to FinishAsync, so the capture
            // is graded rather than cancelled.
            while (mono() - signalFrom < SignalMaxMs)
            {
                if (!alive())
                {
                    meter.Cancel();
                    return null;
                }

                if ((await meter.LiveAsync()).SignalDone)
                {
                    break;
                }

                await delay(SignalPollMs);
            }

            // FinishAsync clears the armed media, so a later Cancel does nothing.
            return await meter.FinishAsync();
        }
        catch
        {
            // Never leave the measurement armed after a failure.
            meter.Cancel();
            throw;
        }
    }
}

/// <summary>
/// The page adapter: arms the call's media, starts the signals and analyses
/// the capture.
/// </summary>
public sealed class PageEchoLoopMeter : IEchoLoopMeter
{
    readonly Func<Task<IEchoProbeMedia?>> _media;
    readonly Func<Task<EchoLoopRtp?>> _rtp;
    readonly Func<long> _wallMs;
    readonly Action<string> _log;
    readonly EchoLoopConfig _cfg;

    /// <summary>
    /// Set only after a successful arm. Both FinishAsync and Cancel clear it, so each runs its
    /// media call at most once per arm.
    /// </summary>
    IEchoProbeMedia? _m;

    public PageEchoLoopMeter(
        Func<Task<IEchoProbeMedia?>> media,
        Func<Task<EchoLoopRtp?>> rtp,
        Func<long> wallMs,
        Action<string> log,
        EchoLoopConfig? config = null)
    {
        _media = media;
        _rtp = rtp;
        _wallMs = wallMs;
        _log = log;
        // Without a config the defaults of EchoLoopConfig apply to both arming and analysis.
        _cfg = config ?? new EchoLoopConfig();
    }

    public static EchoProbeSpec Spec(EchoLoopConfig c) =>
        new(c.Bursts, c.PeriodMs, c.ChirpMs, c.LeadMs, c.TailMs, c.Amplitude);

    public async Task<bool> ArmAsync(string callId)
    {
        var m = await _media();
        if (m is null)
        {
            _log("замер петли: у медиа звонка нет пробы — только вопрос «слышали себя?»");
            return false;
        }

        bool armed;
        try
        {
            armed = await m.EchoArmAsync(Spec(_cfg));
        }
        catch (Exception e) when (e is VoipException or InvalidOperationException)
        {
            _log("замер петли: " + e.Message);
            armed = false;
        }

        if (!armed)
        {
            _log("замер петли: звук звонка недоступен странице"
                 + " — только вопрос «слышали себя?»");
            return false;
        }

        _m = m;
        _log($"замер петли: подключён к звонку {callId}");
        return true;
    }

    public async Task<EchoLoopLive> LiveAsync()
    {
        var m = _m;
        if (m is null)
        {
            // Unarmed: nothing flows and nothing was heard. A QuietForMs of -1 can never reach the
            // quiet threshold.
            return new EchoLoopLive(false, false, -1, false);
        }

        var live = await m.EchoLiveAsync();
        return new EchoLoopLive(live.RxFlowing, live.Heard, live.QuietMs, live.SignalDone);
    }

    public async Task StartSignalAsync()
    {
        var m = _m;
        if (m is null)
        {
            return;
        }

        // The heard flag is read before the start, only for the log line.
        var heard = (await m.EchoLiveAsync()).Heard;
        await m.EchoStartAsync();
        _log("замер петли: сигналы пошли (гудок АТС "
             + (heard ? "был" : "не слышен") + ")");
    }

    public async Task<EchoLoopReport?> FinishAsync()
    {
        var m = _m;
        // Cleared before any await, so a Cancel arriving during the finish finds nothing to
        // cancel.
        _m = null;
        if (m is null)
        {
            // An unarmed finish still yields a report, an empty one, instead of null.
            return EchoLoopReport.Empty(_wallMs());
        }

        var cap = await m.EchoFinishAsync();
        var result = Analyze(_cfg, cap);
        var report = EchoLoopReport.Of(_wallMs(), result, await _rtp());
        _log("замер петли: " + report.Summary);
        return report;
    }

    /// <summary>
    /// Analyses the capture. A missing capture, or one whose sample rate does
    /// not match its step, yields an empty result.
    /// </summary>
    public static EchoLoopResult Analyze(
        EchoLoopConfig cfg, EchoProbeCapture? cap)
    {
        // The sample rate must be exactly Step times 8000. For example, step 6 requires 48000.
        if (cap is null || cap.SampleRate != cap.Step * 8000L)
        {
            return new EchoLoopResult(
                0, 0, Array.Empty<double>(), Array.Empty<double>(),
                null, null, null, null, null, null, null,
                // The heard flag is kept even in the empty result.
                cap?.Heard ?? false);
        }

        // The full recording length is passed, so the whole capture is analysed.
        return EchoLoopProbe.AnalyzeAligned(cfg, cap.Rec, cap.Rec.Length, cap.Step,
            cap.BurstFrames, cap.Heard);
    }

    public void Cancel()
    {
        var m = _m;
        _m = null;
        if (m is null)
        {
            return;
        }

        m.EchoCancel();
        _log("замер петли: прерван");
    }
}
