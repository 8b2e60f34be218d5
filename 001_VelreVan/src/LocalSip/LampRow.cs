using Garvora.Voip.Blf;
using Garvora.Voip.Local;
using Voip = Garvora.Voip;

namespace VelreVan.LocalSip;

/// Eine Lampe im Board. Quelle und Key entscheiden, wohin eine Aktion im Core findet.
public sealed record LampRow(
    string Key,
    LampSource Source,
    string Target,
    string Name,
    string? LineId,
    string Domain,
    BlfLamp.View View,
    bool IsService = false,
    string? Peer = null,
    bool Me = false)
{
    /// <summary>The longest display name the lamp editor takes; as long as the target it names.</summary>
    public const int NameLimit = 60;

    public BlfLamp.State State => View.State;

    public bool Free => View.State == BlfLamp.State.IDLE;

    /// <summary>
    /// Dnd does not count as being in a call.
    /// </summary>
    public bool InCall => View.State is BlfLamp.State.RINGING or BlfLamp.State.BUSY or BlfLamp.State.HOLD;
}

/// Hält, was von einer fremden Zeile als Lampe da ist.
/// Konto-frei wie LocalRegistrar: keine Datei, kein EventBus, kein DialogHost.
public sealed class LocalLampTracker
{
    private readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);

    /// Roh, weil eine eigene Lampe im selben Busy steht wie ein fremder Anruf auf
    /// demselben Ziel. Erst der Blick von außen macht daraus LAMP_TALKING statt
    /// LAMP_RINGING.
    public BlfLamp.View On(string lineId, Voip.SipUaEvent.LineState e)
    {
        var key = Key(lineId, e.Target);
        if (!_slots.TryGetValue(key, out var s)) _slots[key] = s = new Slot();
        if (e.Event == "dialog")
        {
            s.DialogUnsupported = e.State == "unsupported";
            s.Dialog = e.State == "unsupported" ? null : e.State;
            s.Direction = e.Direction; s.Peer = e.Peer;
        }
        else s.Presence = e.State == "unsupported" ? null : e.State;
        // Had is only ever set here and survives LineLost; only Forget resets it.
        if (e.State != null && e.State != "unsupported") s.Had = true;
        return ViewOf(s);
    }

    public BlfLamp.View View(string lineId, string target) =>
        _slots.TryGetValue(Key(lineId, target), out var s) ? ViewOf(s)
            : new(BlfLamp.State.UNKNOWN, null, false, null, null);

    public string? Peer(string lineId, string target) =>
        _slots.TryGetValue(Key(lineId, target), out var s) ? s.Peer : null;

    /// Die Lampenmenge der Zeile gewechselt: die Werte alter Ziele gelten nicht fuer sie.
    public void LineLost(string lineId)
    {
        // The trailing slash keeps line "1" from matching the keys of line "10".
        foreach (var kv in _slots.Where(kv => kv.Key.StartsWith(lineId + "/", StringComparison.Ordinal)))
        {
            // Only the dialog and presence values are cleared. Had, DialogUnsupported, Direction
            // and Peer stay, so a target seen before shows Stale (or Unsupported) rather than
            // Unknown until a new event arrives.
            kv.Value.Dialog = kv.Value.Presence = null;
        }
    }

    public void Forget(string lineId)
    {
        foreach (var k in _slots.Keys.Where(k => k.StartsWith(lineId + "/", StringComparison.Ordinal)).ToList())
            _slots.Remove(k);
    }

    private static BlfLamp.View ViewOf(Slot s)
    {
        // Dialog outranks presence. A dialog value other than ringing, talking or free falls
        // through to presence: with Dialog null, Presence "open" gives Free, and with neither
        // value but Had set the lamp is Stale.
        var st = s.Dialog switch
        {
            "ringing" => BlfLamp.State.RINGING,
            "talking" => BlfLamp.State.BUSY,
            "free" => s.Presence == "closed" ? BlfLamp.State.OFFLINE : BlfLamp.State.IDLE,
            _ when s.DialogUnsupported && s.Presence == null => BlfLamp.State.UNSUPPORTED,
            _ => s.Presence == "open" ? BlfLamp.State.IDLE
                : s.Presence == "closed" ? BlfLamp.State.OFFLINE
                : s.Had ? BlfLamp.State.STALE : BlfLamp.State.UNKNOWN
        };
        return new(st, st == BlfLamp.State.RINGING ? s.Direction : null);
    }

    private static string Key(string lineId, string target) => lineId + "/" + target;

    private sealed class Slot
    {
        public string? Dialog, Presence, Direction, Peer;
        public bool Had, DialogUnsupported;
    }
}
