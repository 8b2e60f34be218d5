using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Coach;

/// <summary>
/// A caller-coach push frame — one decoded message off `GateRealtimeSession.Frames`. A closed sum
/// type: noun fields are required and bounded at the parse boundary.
/// </summary>
public abstract partial record CoachFrame(string CallId)
{
    /// <summary>
    /// The `alert.kind` values the client recognizes; alerts of any other kind are dropped.
    /// </summary>
    public static readonly IReadOnlySet<string> AlertKinds =
        new HashSet<string>([ "stoplist", "eta", "slots", "promo" ], StringComparer.Ordinal);

    /// <summary>Client ingest caps: `text` ≤2000, `catchup` ≤8000.</summary>
    public const int TextMax = 2000;

    /// <inheritdoc cref="TextMax" />
    public const int CatchupMax = 8000;

    /// <summary>
    /// Parse one WS text frame. Returns null for a root that isn't valid JSON (caller drops the
    /// frame).
    /// </summary>
    public static CoachFrame? Parse(string text)
    {
        // Parsing and mapping share one try block, so a JsonException thrown from either step
        // drops the frame.
        try
        {
            using var doc = JsonDocument.Parse(text);

            // The whole frame is mapped while the document is still open, since the `using`
            // declaration disposes it when the try block exits.
            return Of(doc.RootElement);
        }
        catch (JsonException)
        {
            // Only malformed JSON is turned into null here; any other exception raised while
            // mapping the root element still reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// Text longer than max is cut to its first max chars, so a 2500-char line with max 2000 keeps
    /// 2000; null passes through unchanged.
    /// </summary>
    private static string? Cut(string? s, int max) => s is not null && s.Length > max ? s[..max] : s;

    /// <summary>
    /// Cards without an `id`, or with neither `answer` nor a title, are dropped. `title` falls back
    /// to the legacy `q` when <paramref name="allowQ" /> is set.
    /// </summary>
    public static IReadOnlyList<CoachCard> ParseCards(JsonElement o, string key, bool allowQ) =>
        o.Objects(key)
            .Select(c =>
            {
                // A card without an `id` maps to null here and is removed by the OfType filter
                // below, so the result list never holds nulls.
                if (c.Str("id") is not { } id)
                {
                    return null;
                }

                // A missing answer becomes "", so a card kept for its title alone carries an empty
                // answer rather than null.
                string answer = c.Str("answer") ?? "";
                // `title` wins whenever it is present; `q` is read only when it is absent and
                // allowQ is set, and never otherwise.
                string? title = c.Str("title") ?? (allowQ ? c.Str("q") : null);

                // An empty answer with a null title drops the card, but an empty-string title
                // still counts as present and keeps it.
                return answer.Length > 0 || title is not null
                    ? new CoachCard(id, title, answer, c.Strings("followUps") ?? [ ])
                    : null;
            })
            .OfType<CoachCard>()
            .ToList();

    /// <summary>Call start — `{kind:"call_start"}`.</summary>
    /// <remarks>
    /// `attachedBy` and `direction` ("in"/"out"; open enum) are optional.
    /// </remarks>
    public sealed record CallStart(string CallId, string OperatorExt, string LocationId, string? AttachedBy = null,
        string? Direction = null) : CoachFrame(CallId);

    /// <summary>Transcript row — `partial` rows update in place on `seq`; finals carry a stable `seq` (and `revision` on refine).</summary>
    public sealed record Line(string CallId, int Seq, string Speaker, string Text, bool Partial, string? At = null,
        int? Revision = null) : CoachFrame(CallId);

    /// <summary>
    /// A card batch — `cards` = upserts by id, `retract` = ids that no longer apply. Meta semantics:
    /// see <see cref="CoachHintsMeta" />.
    /// </summary>
    public sealed record Hints(string CallId, int Seq, IReadOnlyList<CoachCard> Cards,
        IReadOnlyList<string>? Retract = null, bool Preliminary = false, CoachHintsMeta? Meta = null)
        : CoachFrame(CallId)
    {
        /// <summary><c>null</c> lists normalize to empty.</summary>
        public IReadOnlyList<string> RetractList => Retract ?? [ ];

        /// <inheritdoc cref="Meta" />
        public CoachHintsMeta MetaOrEmpty => Meta ?? CoachHintsMeta.Empty;
    }

    /// <summary>Guest profile for the caller.</summary>
    public sealed record GuestCard(string CallId, bool Known, string? Name, int? OrdersCount,
        string? ReservationStart = null, int? PartySize = null, bool OpenCallback = false) : CoachFrame(CallId);

    /// <summary>
    /// Stance-update vector — a side band, never a hints frame. <c>votes</c> are scores per intent;
    /// <c>satisfied</c> lists intents already met; <c>alerts</c> are the kind-dependent shortcut list.
    /// </summary>
    public sealed record Nudges(string CallId, int Seq, string Speaker, IReadOnlyDictionary<string, double> Votes,
        IReadOnlyList<string> Satisfied, IReadOnlyList<CoachAlert> Alerts) : CoachFrame(CallId);

    /// <summary>Coaching paused, with the gateway's reason.</summary>
    public sealed record Paused(string CallId, string Reason) : CoachFrame(CallId);

    /// <summary>Handoff summary of the call so far.</summary>
    public sealed record Catchup(string CallId, string Text, int CoveredSec, bool Truncated) : CoachFrame(CallId);

    /// <summary>Collection-window change — the client pulls the named collection.</summary>
    public sealed record Collection(string CallId, string? CollectionId, int? Revision) : CoachFrame(CallId);

    /// <summary>The call ended.</summary>
    public sealed record CallEnd(string CallId) : CoachFrame(CallId);

    /// <summary>
    /// Any other `{kind}` — the forward-compat valve. <see cref="Raw" /> carries the frame as it came;
    /// <see cref="CoachFrame.CallId" /> is <c>""</c>.
    /// </summary>
    public sealed record TaskSignal(JsonElement Raw) : CoachFrame("");

    /// <summary>
    /// A translation frame. Like <see cref="TaskSignal" />, the payload stays raw: the app's
    /// translate service parses it.
    /// </summary>
    public sealed record TranslateSignal(JsonElement Raw) : CoachFrame("");
}
