/*
 * Turns a push payload's key/value data into a validated PBX event record and decides how each
 * event is collapsed, handled on raw delivery and handled on click. Input arrives either as raw
 * JSON or as a launch-argument URI, both flattened by PushData before Parse checks the kind and
 * every identifier against strict patterns. Unknown kinds and missing or malformed required ids
 * yield null rather than an exception. PbxEventDedup then filters repeats: events with an EventId
 * are remembered for 24 hours, calls.changed without one is remembered per location for 10
 * seconds, and anything else always passes.
 */
#pragma warning restore CS8714

using System.Text.RegularExpressions;

namespace VelreVan.Push;

/// <summary>Push YALNIZ TETİK (zero-knowledge).</summary>
public sealed partial record PbxEventPush(
    PbxEventKind Kind,
    string? EventId,
    string? ConnectionId,
    string? LocationId,
    string? CallId = null,
    string? MyResult = null,
    long? AtSec = null,
    string? Box = null,
    string? MessageId = null)
{
    public const string TCallMissed = "call.missed";
    public const string TCallsChanged = "calls.changed";
    public const string TVoicemail = "pbx.voicemail";
    public const string TAaAbsent = "pbx.aa-absent";

    /// <summary>
    /// One letter or digit followed by up to 127 letters, digits, '.', '_', ':' or '-', so at most
    /// 128 characters; "a:b-1" passes, "-x" and "" fail.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$")] private static partial Regex SafeId();
    [GeneratedRegex("^[0-9]{2,8}$")] private static partial Regex BoxRe();
    /// <summary>
    /// Digits, a hyphen, then digits, for example "123456-7".
    /// </summary>
    [GeneratedRegex("^[0-9]{6,12}-[0-9]{1,6}$")] private static partial Regex MsgRe();

    public static bool IsPbxEvent(IReadOnlyDictionary<string, string> data)
        => data.TryGetValue("t", out var t)
           && t.Trim() is TCallMissed or TCallsChanged or TVoicemail or TAaAbsent;

    public static PbxEventPush? Parse(IReadOnlyDictionary<string, string> data)
    {
        var kind = Get(data, "t") switch
        {
            TCallMissed => PbxEventKind.CallMissed,
            TCallsChanged => PbxEventKind.CallsChanged,
            TVoicemail => PbxEventKind.Voicemail,
            TAaAbsent => PbxEventKind.AaAbsent,
            _ => (PbxEventKind?)null,
        };
        // Parse does not rely on callers having run IsPbxEvent first.
        if (kind is null) return null; // tanınmayan "t" sessiz

        // calls.changed'de eventId yok sayılır.
        var eventId = kind == PbxEventKind.CallsChanged ? null : Safe(Get(data, "eventId"));
        var cid = Safe(Get(data, "cid"));
        var loc = Safe(Get(data, "loc"));

        switch (kind) {
            case PbxEventKind.AaAbsent:
                var cidA = Safe(Get(data, "callId"));
                // For these kinds, a bad callId drops the whole event, while a bad cid or loc only
                // becomes null.
                if (cidA is null) return null;
                // Zero, negative, non-numeric or overflowing values become null; "42" becomes 42.
                var atA = long.TryParse(Get(data, "at"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var secA) && secA > 0 ? secA : (long?)null;
                return new PbxEventPush(kind.Value, eventId, cid, loc, CallId: cidA, AtSec: atA);
            case PbxEventKind.CallMissed:
                var cidM = Safe(Get(data, "callId"));
                if (cidM is null) return null;
                var mr = Get(data, "r");
                // An unlisted result value is dropped to null, but the event is still kept.
                var result = mr is not null && mr is "missed" or "busy_not_offered" or "offline" ? mr : null;
                var atM = long.TryParse(Get(data, "at"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var secM) && secM > 0 ? secM : (long?)null;
                return new PbxEventPush(kind.Value, eventId, cid, loc, CallId: cidM, MyResult: result, AtSec: atM);
            case PbxEventKind.Voicemail:
                var box = Get(data, "box");
                // Voicemail needs both a 2–8 digit box and a well-formed message id; box is not
                // passed through Safe.
                if (box is null || !BoxRe().IsMatch(box)) return null;
                var csId = Get(data, "id");
                if (csId is null || !MsgRe().IsMatch(csId)) return null;
                return new PbxEventPush(kind.Value, eventId, cid, loc, Box: box, MessageId: csId);
            default:
                // Only CallsChanged reaches this branch, and it never carries an event id.
                return new PbxEventPush(kind.Value, null, cid, loc);
        }
    }

    public static PbxEventPush? FromRaw(string? json)
    {
        var d = PushData.FromJson(json);
        // Returns null for blank or unparsable JSON, a non-object root, or a non-PBX "t".
        return d is null || !IsPbxEvent(d) ? null : Parse(d);
    }

    public static PbxEventPush? FromActivation(string? arg)
    {
        var d = PushData.FromLaunch(arg);
        return d is null || !IsPbxEvent(d) ? null : Parse(d);
    }

    /// <summary>
    /// Select is lazy, so scanning stops at the first argument that parses.
    /// </summary>
    public static PbxEventPush? FromArgs(IEnumerable<string> args) =>
        args.Select(FromActivation).FirstOrDefault(e => e is not null);

    /// <summary>Bildirim daraltma anahtarı. call.missed callId'den;
    /// aa-absent connectionId'den; voicemail konumdan-kutudan;
    /// calls.changed konumdan.</summary>
    public string? CollapseKey => Kind switch
    {
        PbxEventKind.CallMissed => "missed:" + CallId,
        PbxEventKind.AaAbsent when ConnectionId is not null => "aa-absent:" + ConnectionId,
        PbxEventKind.Voicemail when LocationId is not null => "vm:" + LocationId + ":" + Box,
        PbxEventKind.CallsChanged when LocationId is not null => "calls:" + LocationId,
        _ => null,
    };

    /// <summary>
    /// Voicemail does nothing on raw delivery; it acts only through OnClick.
    /// </summary>
    public PbxEventAction OnRaw() => Kind switch
    {
        PbxEventKind.CallMissed or PbxEventKind.CallsChanged => PbxEventAction.RefreshLog,
        PbxEventKind.AaAbsent => PbxEventAction.AaAbsent,
        _ => PbxEventAction.None,
    };

    public PbxEventAction OnClick() => Kind switch
    {
        PbxEventKind.Voicemail => PbxEventAction.OpenVoicemail,
        PbxEventKind.AaAbsent => PbxEventAction.AaAbsent,
        _ => PbxEventAction.OpenCalls,
    };

    /// <summary>
    /// A present but blank value becomes "", which Safe and the patterns then reject.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> d, string k)
        => d.TryGetValue(k, out var v) ? v.Trim() : null;

    private static string? Safe(string? v)
        => v is null || !SafeId().IsMatch(v) ? null : v;
}

/// <summary>Push + foreground ÇİFT teslimatının ÇİFT TOAST'ı: eventId varsa
/// 24 sa penceresiyle, yoksa calls.changed'in gap idiomuyla; üst sınırlı,
/// eskiyen eler. Thread-safe; now test enjekte edilir.</summary>
public sealed class PbxEventDedup
{
    public const int Capacity = 128;
    /// <summary>
    /// 86,400,000 ms.
    /// </summary>
    public const long KeepMs = 24L * 60 * 60 * 1000;
    public const long ChangedGapMs = 10_000;

    private readonly Func<long> _now;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, long> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    /// <summary>
    /// The clock returns Unix milliseconds and can be replaced in tests.
    /// </summary>
    public PbxEventDedup(Func<long>? now = null) => _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>true = bildirilsin (ilk kez / pencere dışı),
    /// false = ele.</summary>
    public bool Fresh(PbxEventPush e)
    {
        // A calls.changed event with no location yields the shared key "c:".
        var (key, gap) = e.EventId is not null
            ? ("e:" + e.EventId, KeepMs)
            : e.Kind == PbxEventKind.CallsChanged
                ? ("c:" + e.LocationId, ChangedGapMs)
                : ((string?)null, 0L);
        // Events with no key are neither recorded nor ever suppressed.
        if (key is null) return true;
        lock (_lock) {
            var now = _now();
            // A suppressed repeat does not refresh its timestamp, so the window runs from the last
            // accepted event; with a 10,000 ms gap and prev 1,000, a repeat at 5,000 is rejected
            // and one at 11,000 is accepted.
            if (_seen.TryGetValue(key, out var prev) && now - prev < gap) return false;
            // The key is queued only on first sight, so eviction follows first insertion, not
            // latest use.
            if (!_seen.ContainsKey(key)) _order.Enqueue(key);
            _seen[key] = now;
            while (_order.Count > Capacity && _order.TryDequeue(out var old)) _seen.Remove(old);
            return true;
        }
    }
}
