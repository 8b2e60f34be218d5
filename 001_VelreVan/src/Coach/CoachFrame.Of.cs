using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Coach;

/// <summary>The mapping half of <see cref="CoachFrame"/>: one decoded frame object to its case.</summary>
public abstract partial record CoachFrame
{
    /// <summary>
    /// Maps a frame by its <c>kind</c>; a <c>translate.*</c> <c>type</c> stays raw as a
    /// <see cref="TranslateSignal"/>. Null when the root is not an object, or when a known kind
    /// lacks a required field (the call id, a line's seq, speaker and text, a pause reason, a
    /// catchup text). Any other kind is a <see cref="TaskSignal"/>.
    /// </summary>
    public static CoachFrame? Of(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;
        if (o.Str("kind") is not { } kind)
            return o.Str("type") is { } type && type.StartsWith("translate.", StringComparison.Ordinal)
                ? new TranslateSignal(o.Clone()) : null;
        var callId = o.Str("callId");
        if (callId is null)
            return kind is "call_start" or "line" or "hints" or "guest_card" or "nudges" or "paused"
                or "catchup" or "collection" or "call_end" ? null : new TaskSignal(o.Clone());
        return kind switch
        {
            "call_start" => o.Str("operatorExt") is { } ext
                ? new CallStart(callId, ext, o.Str("locationId") ?? "", o.Str("attachedBy"), o.Str("direction"))
                : null,
            "line" => o.Int("seq") is { } seq && o.Str("speaker") is { } speaker && o.Str("text") is { } text
                ? new Line(callId, seq, speaker, Cut(text, TextMax)!, o.Bool("partial") == true, o.Str("at"), o.Int("revision"))
                : null,
            "hints" => new Hints(callId, o.Int("seq") ?? 0, ParseCards(o, "cards", true), o.Strings("retract"),
                o.Bool("preliminary") == true,
                o.Obj("meta") is { } m
                    ? new CoachHintsMeta(m.Bool("final") == true, m.Bool("rematch") == true, m.Int("revision"),
                        m.Str("collectionId"), m.Bool("restored") == true)
                    : null),
            "guest_card" => new GuestCard(callId, o.Bool("known") == true, o.Str("name"), o.Int("ordersCount"),
                o.Str("reservationStart"), o.Int("partySize"), o.Bool("openCallback") == true),
            "nudges" => new Nudges(callId, o.Int("seq") ?? 0, o.Str("speaker") ?? "",
                o.Obj("votes") is { } v
                    ? v.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Number)
                        .ToDictionary(p => p.Name, p => p.Value.GetDouble())
                    : new Dictionary<string, double>(),
                o.Strings("satisfied") ?? [ ],
                o.Objects("alerts")
                    .Where(a => a.Str("kind") is { } k && AlertKinds.Contains(k) && a.Str("text") is not null)
                    .Select(a => new CoachAlert(a.Str("kind")!, Cut(a.Str("text"), TextMax)!, a.Str("detail")))
                    .ToList()),
            "paused" => o.Str("reason") is { } reason ? new Paused(callId, reason) : null,
            "catchup" => o.Str("text") is { } catchup
                ? new Catchup(callId, Cut(catchup, CatchupMax)!, o.Int("coveredSec") ?? 0,
                    o.Bool("truncated") == true || catchup.Length > CatchupMax)
                : null,
            "collection" => new Collection(callId, o.Str("collectionId"), o.Int("revision")),
            "call_end" => new CallEnd(callId),
            _ => new TaskSignal(o.Clone()),
        };
    }
}
