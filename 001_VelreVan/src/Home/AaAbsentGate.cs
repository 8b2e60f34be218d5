using System.Text.Json.Nodes;
using VelreVan.Push;

namespace VelreVan.Home;

/// <summary>One typed workday-intake fallback record (<c>PbxEventKind.AaAbsent</c>). The server marks an AA call as
/// absent when a workday caller reached the after-hours party, so the owner's phone can offer the call-back dialog.
/// A push and a later replay may both deliver the same record, hence the bounded seen-set in
/// <see cref="AaAbsentGate"/>.</summary>
public sealed record AaAbsentEvent(
    string CallId,
    string? ConnectionId,
    long AtMs,
    string? Route = null,
    string? Reason = null,
    int? WindowSec = null
)
{
    /// <summary>How long the typed record itself may age before it is no longer acted on.</summary>
    public const long KeepMs = 6 * 60 * 60 * 1000L;

    /// <summary>Parses one fallback row. A malformed or CallId-less row yields <see langword="null"/>, never an
    /// exception.</summary>
    public static AaAbsentEvent? Of(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var callId = Str(o, "callId");
        if (callId is null or { Length: 0 } || callId.Length > 128) return null;
        var at = Str(o, "at");
        // An "at" without an offset is read as UTC, so "2020-01-01T00:00:00" parses to that
        // instant in UTC, not device time.
        if (at is null || !DateTimeOffset.TryParse(at, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var t)) return null;
        // A windowSec that is absent or not an int becomes null rather than failing the row.
        var window = o["windowSec"] is JsonValue wv && wv.TryGetValue(out int wi) ? (int?)wi : null;
        return new AaAbsentEvent(callId, Str(o, "connectionId"), t.ToUnixTimeMilliseconds(),
            Str(o, "route"), Str(o, "reason"), window);
    }

    /// <summary>Builds the record from a typed push of kind <c>AaAbsent</c> that carries a CallId.</summary>
    public static AaAbsentEvent? OfPush(PbxEventPush e)
        => e.Kind == PbxEventKind.AaAbsent && e.CallId is { } callId
            ? new AaAbsentEvent(callId, e.ConnectionId, (e.AtSec ?? 0) * 1000L, null, null, null)
            : null;

    private static string? Str(JsonObject o, string k)
        => o[k] is JsonValue v && v.TryGetValue(out string? s) ? s.Trim() : null;
}

/// <summary>Decides whether one typed <see cref="AaAbsentEvent"/> should raise the "may I call back?" dialog, and
/// remembers which calls already did: the same record may arrive twice, and the second must not raise the same
/// dialog again.</summary>
public sealed class AaAbsentGate
{
    private const int Capacity = 32;

    private readonly Func<long> _now;
    private readonly Queue<string> _seen = new();
    private readonly Lock _lock = new();

    public AaAbsentGate(Func<long>? now = null) => _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>True at most once per CallId (among the last <c>32</c> remembered) while its record is fresh and
    /// bears my pairing. A record naming a connection I do not hold is rejected; an id-less record is accepted as
    /// long as I hold any connection. Freshness has two bounds for a timestamped record: its age against
    /// <see cref="AaAbsentEvent.KeepMs"/>, and its time against <paramref name="armedAtMs"/>, the moment this gate
    /// started listening.</summary>
    public bool Take(AaAbsentEvent e, IReadOnlyCollection<string> myConnections, long armedAtMs)
    {
        if (e.ConnectionId is { Length: > 0 } cid ? !myConnections.Contains(cid) : myConnections.Count == 0) return false;
        // AtMs of 0 (a push without AtSec) skips both freshness bounds. Records older than six
        // hours, or stamped before armedAtMs, are dropped before they reach the seen-set.
        if (e.AtMs > 0 && (_now() - e.AtMs > AaAbsentEvent.KeepMs || e.AtMs < armedAtMs)) return false;
        using (_lock.EnterScope())
        {
            // Only records that passed the pairing and freshness checks take a slot, so a rejected
            // duplicate never evicts a remembered CallId.
            if (_seen.Contains(e.CallId)) return false;
            _seen.Enqueue(e.CallId);
            while (_seen.Count > Capacity) _seen.Dequeue();
            // Past 32 entries the oldest CallId is dropped, so a replay of a call 33 or more takes
            // back can raise the dialog again.
            return true;
        }
    }
}
