/*
 * Each WakeTrace records one push for a call: the arrival time PushAt, fixed context values, and
 * settable timestamps for later steps plus an outcome. ToJson turns each set timestamp into an
 * offset from PushAt and leaves unset ones out. WakeTraces stores traces by call id behind one
 * lock, in insertion order. It trims them by age, measured against the newest entry, and by count.
 * Take removes a trace and returns it.
 */
using System.Text.Json.Nodes;

namespace VelreVan.Calls;

// Beleg pro Push-Meldung: Messpunkte, im JSON als ms relativ zum Eingang (PushAt),
// begrenzt auf 0 bis MaxMs.
public sealed class WakeTrace
{
    public const long MaxMs = 600_000;            // Obergrenze 10 min

    public WakeTrace(string callId, string? connectionId, long pushWallMs, long pushAt,
                     long? st, int? att, bool cold, bool? doze = null)
    {
        CallId = callId;
        ConnectionId = connectionId;
        PushWallMs = pushWallMs;
        PushAt = pushAt;
        St = st;
        Att = att;
        Cold = cold;
        Doze = doze;
    }

    public string CallId { get; }
    public string? ConnectionId { get; }
    public long PushWallMs { get; }
    public long PushAt { get; }
    public long? St { get; }
    public int? Att { get; }
    public bool Cold { get; }
    public bool? Doze { get; }
    public long? FgsAt { get; set; }
    public long? ConnectAt { get; set; }
    public long? TlsAt { get; set; }
    public long? RegisterOkAt { get; set; }
    public long? InviteAt { get; set; }
    public long? ShownAt { get; set; }
    public string? Outcome { get; set; }

    public JsonObject ToJson()
    {
        // Off, for example: PushAt 1000 and ShownAt 1250 give 250; a timestamp before PushAt gives
        // 0; one 700000 later is capped at 600000; null stays null, so the key is omitted.
        long? Off(long? t) =>
            t is { } v ? Math.Clamp(v - PushAt, 0, MaxMs) : null;
        var j = new JsonObject();
        if (St is { } st) j["st"] = st;
        if (Att is { } att) j["att"] = att;
        // cold is always written; every other field appears only when it has a value.
        j["cold"] = Cold;
        if (Doze is { } doze) j["doze"] = doze;
        if (Off(FgsAt) is { } fgsMs) j["fgsMs"] = fgsMs;
        if (Off(ConnectAt) is { } connectMs) j["connectMs"] = connectMs;
        if (Off(TlsAt) is { } tlsMs) j["tlsMs"] = tlsMs;
        if (Off(RegisterOkAt) is { } registerOkMs) j["registerOkMs"] = registerOkMs;
        if (Off(InviteAt) is { } inviteMs) j["inviteMs"] = inviteMs;
        if (Off(ShownAt) is { } shownMs) j["shownMs"] = shownMs;
        if (Outcome is { } outcome) j["outcome"] = outcome;
        return j;
    }
}

// Ringpuffer der Belege: hoechstens Max Eintraege; was mehr als TtlMs vor dem
// neuesten Eintrag einging, wird verworfen.
public sealed class WakeTraces
{
    public const int Max = 20;
    public const long TtlMs = 600_000;

    private readonly Dictionary<string, WakeTrace> _map =
        new Dictionary<string, WakeTrace>(StringComparer.Ordinal);
    private readonly List<string> _order = new List<string>();
    private readonly Lock _lock = new Lock();

    public void Put(WakeTrace t)
    {
        lock (_lock)
        {
            // A repeated CallId replaces the old trace and moves to the end of _order, so it
            // counts as the newest.
            if (_map.Remove(t.CallId)) _order.Remove(t.CallId);
            _map[t.CallId] = t;
            // Traces with a PushAt more than TtlMs before t.PushAt are dropped; if t has an
            // earlier PushAt than the stored traces, none are dropped by age.
            _order.Add(t.CallId);
            // TTL relativ zum neuen Eintrag (Swift).
            foreach (var id in _order.Where(id => t.PushAt - _map[id].PushAt > TtlMs).ToList())
                Drop(id);
            // After the age check, the oldest ids are removed until at most Max (20) remain.
            while (_order.Count > Max)
                Drop(_order[0]);
        }
    }

    public WakeTrace? Get(string? callId)
    {
        if (callId == null) return null;
        lock (_lock) return _map.GetValueOrDefault(callId);
    }

    // Alle Belege ohne Ergebnis.
    public IReadOnlyList<WakeTrace> Pending()
    {
        // The result is a copied list that is safe to iterate outside the lock; the traces in it
        // are still the shared, mutable objects.
        lock (_lock) return _map.Values.Where(t => t.Outcome == null).ToList();
    }

    public WakeTrace? Take(string? callId)
    {
        if (callId == null) return null;
        lock (_lock)
        {
            if (!_map.TryGetValue(callId, out var t)) return null;
            Drop(callId);
            return t;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _map.Clear();
            _order.Clear();
        }
    }

    /// <summary>
    /// Callers must already hold _lock.
    /// </summary>
    private void Drop(string id)
    {
        _map.Remove(id);
        _order.Remove(id);
    }
}
