using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>
/// Снимок замера петли: идёт ли приём, слышен ли гудок АТС, сколько длится тишина и закончен ли сигнал.
/// </summary>
public sealed record EchoLoopLive(bool RxFlowing, bool HeardPbx, long QuietForMs, bool SignalDone);

/// <summary>
/// Замер петли - его провода, без страницы: машина меряет только через этот интерфейс.
/// </summary>
public interface IEchoLoopMeter
{
    /// <summary>Страница готова - через сколько миллисекунд не важно, машина ждёт сама.</summary>
    Task<bool> ArmAsync(string callId);
    /// <summary>
    /// Polled repeatedly: every 50 ms while waiting for the cue, then every 100 ms during the
    /// signal.
    /// </summary>
    Task<EchoLoopLive> LiveAsync();
    Task StartSignalAsync();
    Task<EchoLoopReport?> FinishAsync();
    /// <summary>Прервать разом: страницу закрыть или весь стек сроняют, когда нужен.</summary>
    void Cancel();
}

/// <summary>
/// Машина замера без платформы: меряет через <see cref="IEchoLoopMeter"/>, а когда
/// замер не удался - закрывается вежливо и отдаёт вопрос «слышали себя?».
/// </summary>
public static class EchoLoop
{
    /// <summary>
    /// After the PBX tone the line has to stay quiet this long before signals start, so they don't
    /// overlap the tone.
    /// </summary>
    public const long QuietAfterCueMs = 350;
    /// <summary>
    /// If no tone has been heard by this point, start anyway; CueMaxMs caps waiting even when a
    /// tone keeps sounding.
    /// </summary>
    public const long NoCueStartMs = 3_000;
    public const long CueMaxMs = 6_000;
    public const long SignalMaxMs = 15_000;
    public const int CuePollMs = 50;
    public const int SignalPollMs = 100;

    /// <summary>Гудок ушёл и тишина за окном - пора слать сигналы.</summary>
    public static async Task<EchoLoopReport?> MeasureAsync(
        IEchoLoopMeter meter, string callId,
        Func<bool> alive, Func<long> mono, Func<int, Task> delay,
        Action? onSignal = null)
    {
        // A failed arm leaves nothing to cancel, so it returns before the try block.
        if (!await meter.ArmAsync(callId))
            return null;
        try
        {
            // Times are measured on the caller's monotonic clock; `delay` is injected so tests can
            // drive the loop without real waiting.
            var from = mono();
            EchoLoopLive live;
            while (true)
            {
                if (!alive())
                {
                    meter.Cancel();
                    return null;
                }
                live = await meter.LiveAsync();
                var at = mono() - from;
                if ((live.HeardPbx && live.QuietForMs >= QuietAfterCueMs)
                    || (!live.HeardPbx && at >= NoCueStartMs)
                    || at >= CueMaxMs)
                {
                    break;
                }
                await delay(CuePollMs);
            }
            // With nothing received there is nothing to echo back, so the measurement is dropped
            // rather than sent.
            if (!live.RxFlowing)
            {
                meter.Cancel();
                return null;
            }
            await meter.StartSignalAsync();
            onSignal?.Invoke();
            var signalFrom = mono();
            // Hitting the time limit without SignalDone still finishes and returns whatever was
            // captured.
            while (mono() - signalFrom < SignalMaxMs)
            {
                if (!alive())
                {
                    meter.Cancel();
                    return null;
                }
                if ((await meter.LiveAsync()).SignalDone)
                    break;
                await delay(SignalPollMs);
            }
            return await meter.FinishAsync();
        }
        catch
        {
            // Releases the page or probe before rethrowing, so a failure does not leave the loop
            // running.
            meter.Cancel();
            throw;
        }
    }
}
