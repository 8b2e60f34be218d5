/*
 * Implements the echo-loop meter on top of a call's media probe. ArmAsync fetches the probe and
 * arms it with a spec built from the config, and stores it in _m only when arming succeeds.
 * LiveAsync and StartSignalAsync work on that stored probe. FinishAsync and Cancel each take the
 * probe and clear _m, so any later call finds no probe. Each outcome is written through the log
 * delegate.
 */
using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>
/// Замер петли через медиа звонка, над которым идёт страница петли.
/// </summary>
public sealed class PageEchoLoopMeter : IEchoLoopMeter
{
    /// <summary>
    /// <paramref name="media"/> - даёт пробу медиа этого звонка; нет пробы - замер
    /// отвечает «нет», и остаётся только вопрос «слышали себя?».
    /// </summary>
    public PageEchoLoopMeter(
        Func<Task<IEchoProbeMedia?>> media,
        Func<Task<EchoLoopRtp>> rtp,
        Func<long> wallMs, Action<string> log, EchoLoopConfig? config = null)
    {
        _media = media;
        _rtp = rtp;
        _wallMs = wallMs;
        _log = log;
        _cfg = config ?? new();
    }
    readonly EchoLoopConfig _cfg;
    readonly Func<Task<IEchoProbeMedia?>> _media;
    readonly Func<Task<EchoLoopRtp>> _rtp;
    readonly Func<long> _wallMs;
    readonly Action<string> _log;
    /// <summary>
    /// Armed probe. It is null before ArmAsync succeeds and after FinishAsync or Cancel, and the
    /// other members check it instead of throwing.
    /// </summary>
    IEchoProbeMedia? _m;

    public static Voip.EchoProbeSpec Spec(EchoLoopConfig c) =>
        new(c.Bursts, c.PeriodMs, c.ChirpMs, c.LeadMs, c.TailMs, c.Amplitude);

    public async Task<bool> ArmAsync(string callId)
    {
        var m = await _media();
        if (m == null)
        {
            _log("замер петли: у медиа звонка нет пробы — только вопрос «слышали себя?»");
            return false;
        }
        bool ok;
        try
        {
            ok = await m.EchoArmAsync(Spec(_cfg));
        }
        catch (Exception ex) when (ex is Voip.VoipException or InvalidOperationException)
        {
            // Only these two exception types become a plain false; any other exception reaches the
            // caller.
            _log("замер петли: " + ex.Message);
            ok = false;
        }
        if (!ok)
        {
            _log("замер петли: звук звонка недоступен странице — только вопрос «слышали себя?»");
            return false;
        }
        _m = m;
        _log("замер петли: подключён к звонку " + callId);
        return true;
    }

    public async Task<EchoLoopLive> LiveAsync()
    {
        var m = _m;
        // When nothing is armed, this reports no reception, no PBX tone, quiet -1 and no finished
        // signal.
        if (m == null)
            return new(false, false, -1, false);
        var c = await m.EchoLiveAsync();
        return new(c.RxFlowing, c.Heard, c.QuietMs, c.SignalDone);
    }

    public async Task StartSignalAsync()
    {
        var m = _m;
        if (m == null)
            return;
        // Снимок гудка сейчас - для лога.
        var heard = (await m.EchoLiveAsync()).Heard;
        // The tone state is read before EchoStartAsync, so the log shows what was heard at the
        // moment the signals began.
        await m.EchoStartAsync();
        _log("замер петли: сигналы пошли (гудок АТС " + (heard ? "был" : "не слышен") + ")");
    }

    public async Task<EchoLoopReport?> FinishAsync()
    {
        var m = _m;
        // _m is cleared before awaiting, so a repeated FinishAsync gets the empty report stamped
        // with wall time.
        _m = null;
        if (m == null)
            return EchoLoopReport.Empty(_wallMs());
        var cap = await m.EchoFinishAsync();
        var res = Analyze(_cfg, cap);
        var report = EchoLoopReport.Of(_wallMs(), res, await _rtp());
        _log("замер петли: " + report.Summary);
        return report;
    }

    /// <summary>Расчёт пачки по записи; запись с чужой частотой даёт пустой результат.</summary>
    public static EchoLoopResult Analyze(EchoLoopConfig cfg, EchoProbeCapture? cap)
    {
        // The capture rate must be Step times 8000, for example Step 6 needs SampleRate 48000. Any
        // other rate gives zero counts but keeps HeardPbx.
        if (cap is null || cap.SampleRate != cap.Step * 8000)
            return new EchoLoopResult(0, 0, [], [], null, null, null, null, null, null, null,
                HeardPbx: cap?.Heard ?? false);
        return EchoLoopProbe.AnalyzeAligned(cfg, cap.Rec, cap.Rec.Length, cap.Step, cap.BurstFrames, cap.Heard);
    }

    public void Cancel()
    {
        var m = _m;
        // _m is cleared first, so EchoCancel runs at most once per arming.
        _m = null;
        if (m == null)
            return;
        m.EchoCancel();
        _log("замер петли: прерван");
    }
}
