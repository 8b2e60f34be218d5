using Garvora.Core.Support;
using VelreVan.Ring;
using VelreVan.Ring.Signals;
using Garvora.Voip;

namespace VelreVan.Ui.Ring;

/// <summary>Демонстрация громкости звонка в настройках: услышать её можно только на звонке.</summary>
internal static class RingPreview
{
    public const string CallId = "settings-ring-preview";

    /// <summary>Длительность демонстрации.</summary>
    public const int DurationMs = 3500;

    private static CancellationTokenSource? _cts;

    /// <summary>Повтор перезапускает демонстрацию и таймер.</summary>
    public static void Play(PhoneHost host, int volumePercent)
    {
        // The previous demo and its timer are cancelled first, so a repeat restarts the full
        // duration.
        Stop();
        // A volume of zero or less plays nothing but still stops a running demo.
        if (volumePercent <= 0) { return; }
        if (host.Engine?.HasActiveCalls == true) { return; }
        // A real ringing call keeps its tone; the demo never displaces another call's file.
        if (RingTonePlayer.Shared.PlayingCall is { } playing && playing != CallId) { return; }

        // Демо честное: если для этого звонка система кладёт свою мелодию, её и играем.
        string? system = RingTonePlayer.SystemRing();
        RingSelection sel = host.Rings.Select(null, system);
        // The system tone is passed as backup only when the chosen ring is not already the system
        // one.
        if (!RingTonePlayer.Shared.Start(CallId, sel.Path, sel.Kind == "system" ? null : system,
                volumePercent / 100d, host.Log))
        { return; }

        host.Log.Info("ring", $"демонстрация звонка: громкость {volumePercent}% · {sel.Describe()}");

        // The field is replaced before the delay starts, so Stop can cancel exactly this timer.
        CancellationTokenSource cts = _cts = new CancellationTokenSource();
        // default, не текущий контекст: continuation не должна наследовать SynchronizationContext UI-потока.
        Task.Delay(DurationMs, cts.Token).ContinueWith(
            t => { if (!t.IsCanceled) { RingTonePlayer.Shared.Stop(CallId); } },
            TaskScheduler.Default);
    }

    /// <summary>
    /// This can run while the delay continuation stops the same id; the player ignores an id it no
    /// longer has.
    /// </summary>
    public static void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        RingTonePlayer.Shared.Stop(CallId);
    }
}
