/*
 * Starts, syncs and stops the incoming-call ring on the shared RingTonePlayer, keyed by call id.
 * Start picks a tone with host.Rings.Select from the call's ring data, using the system ring as
 * fallback. It turns the RingVolume percent into a 0–1 volume and logs what was chosen and whether
 * it played. A volume of 0 skips playback.
 */
using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.Ring;
using VelreVan.Ring.Signals;
using VelreVan.Strings;

namespace VelreVan.Ui.Ring;

/// <summary>Кольцо входящего: мелодия выбирается по тому, что звонок несёт в <c>X-Garvora-Ring</c>, громкость — из
/// настроек; проигрывание ведётся по идентификатору вызова.</summary>
internal static class IncomingRingTone
{
    public static bool Start(PhoneHost host, PhoneCallView call)
    {
        // The system ring serves as the selection fallback and, unless the selection is already
        // the system kind, as the backup passed to the player.
        var fallback = RingTonePlayer.SystemRing();
        var sel = host.Rings.Select(call.Ring, fallback);
        // RingVolume is a percent, so 75 becomes 0.75.
        var volume = host.Prefs.RingVolume / 100d;
        var tag = call.Ring is null ? "без X-Garvora-Ring" : $"kind={call.Ring.Kind ?? "-"} sig={call.Ring.Signal ?? "-"} grp={call.Ring.Group ?? "-"}";
        // Zero or below means muted, the same test Muted makes: nothing plays, false is returned,
        // and the selection is still logged.
        if (volume <= 0)
        {
            host.Log.Info("ring", $"входящий ({tag}): громкость звонка 0 — молча; {sel.Describe()}");
            return false;
        }
        var ok = RingTonePlayer.Shared.Start(call.Id, sel.Path, sel.Kind == "system" ? null : fallback, volume, host.Log);
        host.Log.Info("ring", $"входящий ({tag}): {sel.Describe()}" + (ok ? $" · громкость {host.Prefs.RingVolume}%" : " · не заиграл"));
        return ok;
    }

    /// <summary>«Без звука» — это громкость звонка 0: <c>Start</c> тогда ничего не играет.</summary>
    public static bool Muted(PhoneHost host) => host.Prefs.RingVolume <= 0;

    /// <summary>
    /// Passes the ids of the calls still ringing, as an ordinal set, to the shared player's Retain.
    /// </summary>
    public static void Sync(IEnumerable<PhoneCallView> calls) =>
        RingTonePlayer.Shared.Retain(calls.Where(c => c.IsRinging).Select(c => c.Id).ToHashSet(StringComparer.Ordinal));

    public static void Stop(string callId) => RingTonePlayer.Shared.Stop(callId);
    public static void StopAll() => RingTonePlayer.Shared.StopAll();

    /// <summary>
    /// Unknown or null kinds give null here but an empty string from KindHint; Label passes this
    /// method to host.Rings.Label as its name mapper.
    /// </summary>
    public static string? KindName(string? kind) => kind switch
    {
        "distributed" => PhoneStrings.RsKindDistributed,
        "direct" => PhoneStrings.RsKindDirect,
        "internal" => PhoneStrings.RsKindInternal,
        "transfer" => PhoneStrings.RsKindTransfer,
        _ => null,
    };

    public static string KindHint(string? kind) => kind switch
    {
        "distributed" => PhoneStrings.RsHintDistributed,
        "direct" => PhoneStrings.RsHintDirect,
        "internal" => PhoneStrings.RsHintInternal,
        "transfer" => PhoneStrings.RsHintTransfer,
        _ => "",
    };

    /// <summary>Подпись сигнала вызова с именем его типа.</summary>
    public static string Label(PhoneHost host, PhoneCallView call) => host.Rings.Label(call.Ring, KindName);
}
