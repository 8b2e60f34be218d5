using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Home;
using Garvora.Voip;

namespace VelreVan.Offline;

/// <summary>
/// The locally known presence state, one revision at a time.
/// <para>
/// It is read from what the server publishes, so its fields keep the server's nullability —
/// a field the server has not reported is <c>null</c>, and a queue is simply absent from the
/// map. An accepted change is applied on top of it with <see cref="With"/>.
/// </para>
/// </summary>
public sealed record PaSelfState(string Rev, string? AdminRev,
    bool? Dnd = null, string? DndUntil = null, bool? Pause = null, bool? Wrapup = null,
    IReadOnlyDictionary<string, bool>? Queues = null,
    string? DefaultLine = null, string? Forward = null, bool ForwardKnown = false,
    string? CloudSync = null, AaAbsentEvent? AaAbsent = null, PresenceAllowed? Allow = null)
{
    /// <summary>The queues — an empty map, but never <c>null</c>.</summary>
    public IReadOnlyDictionary<string, bool> QueueMap => Queues ?? new Dictionary<string, bool>();

    /// <summary>Builds one out of the wire projection, or <c>null</c> without both valid
    /// revisions.</summary>
    public static PaSelfState? Of(JsonObject? d)
    {
        if (d == null) return null;
        var rev = PaWire.Str(d, "rev");
        // Both revisions must be counters, because Newer orders states by them and RevOf would
        // otherwise read them as zero.
        if (rev == null || !PaWire.Counter.IsMatch(rev)) return null;
        var adminRev = PaWire.Str(d, "adminRev");
        if (adminRev == null || !PaWire.Counter.IsMatch(adminRev)) return null;
        var queues = new Dictionary<string, bool>(StringComparer.Ordinal);
        // A queues value that is not an array leaves the map empty rather than null.
        if (d!["queues"] is JsonArray qs)
            foreach (var q in qs.OfType<JsonObject>())
            {
                var g = PaWire.Str(q, "group");
                // A queue with an empty or missing group is skipped; a later entry for the same
                // group overwrites an earlier one.
                if (g is { Length: > 0 }) queues[g] = B(q["member"]) ?? false;
            }
        // "forward" is three-valued and the first two differ: key ABSENT = the server has not
        // reported it, key PRESENT = reported, value null|string (cleared or set).
        return new PaSelfState(rev, adminRev,
            Dnd: B(d["dnd"]),
            DndUntil: PaWire.Str(d, "dndUntil"),
            Pause: B(d["pause"]),
            Wrapup: B(d["wrapup"]),
            Queues: queues,
            DefaultLine: PaWire.Str(d, "defaultLine"),
            Forward: d.TryGetPropertyValue("forward", out var fwd) ? Canon(fwd) : null,
            ForwardKnown: d.ContainsKey("forward"),
            CloudSync: PaWire.Str(d, "cloudSync"),
            AaAbsent: AaAbsentEvent.Of(d["aaAbsent"]),
            Allow: PresenceAllowed.Of(d["allow"]));
    }

    /// <summary>
    /// Only a real JSON boolean counts; a string "true" or a number yields null, i.e. unreported.
    /// </summary>
    static bool? B(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>The canonical form of <c>forward</c> — the serializer's own, so a tree copied out
    /// of the request compares equal to the server's though the two have no object to share.</summary>
    internal static string? Canon(JsonNode? f) => f?.ToJsonString(PaWire.Json);

    /// <summary>Does this state already hold what <paramref name="r"/> asks for? Then the
    /// intent may close as done instead of being sent.</summary>
    public bool Matches(PaOpRequest r) => r.Field switch
    {
        "dnd" when !r.Args.ContainsKey("until") && Dnd is { } a => a == Bool(r.Args["dnd"]),
        "pause" when Pause is { } a => a == Bool(r.Args["pause"]),
        "queue" when r.Args["queue"] is JsonObject q && PaWire.Str(q, "group") is { } g
            && QueueMap.TryGetValue(g, out var v) => v == Bool(q["member"]),
        "wrapup" when Wrapup == false => true,  // a writer has no field to engage wrap-up
        "defaultLine" when DefaultLine != null => DefaultLine == PaWire.Str(r.Args, "defaultLine"),
        "forward" when ForwardKnown => Forward == Canon(r.Args["forward"]),
        _ => false
    };

    /// <summary>What the device shows once <paramref name="r"/> has been accepted.</summary>
    public PaSelfState With(PaOpRequest r, string? rev)
    {
        // A null rev keeps the current one, so applying a change without a server revision never
        // moves the counter back to zero.
        var s = this with { Rev = rev ?? Rev };
        switch (r.Field)
        {
            case "dnd":
                s = s with
                {
                    Dnd = Bool(r.Args["dnd"]), DndUntil = null
                };
                // Engaging takes the request's until (none if it has none); releasing clears it.
                if (Bool(r.Args["dnd"])) s = s with { DndUntil = PaWire.Str(r.Args, "until") };
                break;
            case "pause": s = s with { Pause = Bool(r.Args["pause"]) }; break;
            // A queue request without a readable group matches no case and leaves the state
            // untouched apart from the revision.
            case "queue" when r.Args["queue"] is JsonObject q && PaWire.Str(q, "group") is { } g:
                s = s with
                {
                    Queues = new Dictionary<string, bool>(QueueMap, StringComparer.Ordinal)
                    {
                        [g] = Bool(q["member"])
                    }
                };
                break;
            // Wrap-up can only be ended locally, never engaged, matching the one case Matches
            // accepts.
            case "wrapup": s = s with { Wrapup = false }; break;
            case "defaultLine": s = s with { DefaultLine = PaWire.Str(r.Args, "defaultLine") }; break;
            case "forward":
                // ForwardKnown goes true here so a later Matches on "forward" compares values
                // instead of falling through to false.
                s = s with { Forward = Canon(r.Args["forward"]), ForwardKnown = true };
                break;
        }
        return s;
    }

    /// <summary>
    /// An unreadable flag in a request reads as false, so a malformed "dnd" is applied as releasing
    /// it.
    /// </summary>
    static bool Bool(JsonNode? n) => B(n) ?? false;

    /// <summary>The numeric value of a revision counter; <c>0</c> for anything unparseable.</summary>
    public static BigInteger RevOf(string? s) => PaWire.CounterValue(s) ?? BigInteger.Zero;

    /// <summary>The fresher of two states, or <paramref name="b"/> on a draw — the newer world
    /// view is the one that has heard of the most revisions.</summary>
    public static PaSelfState? Newer(PaSelfState? a, PaSelfState? b) =>
        b == null ? a : a == null ? b :
        RevOf(b.Rev) > RevOf(a.Rev) || RevOf(b.AdminRev) > RevOf(a.AdminRev)
        || (RevOf(b.Rev) == RevOf(a.Rev) && RevOf(b.AdminRev) == RevOf(a.AdminRev)) ? b : a;
}

/// <summary>
/// A request the server may or may not have accepted, kept until it says which.
/// </summary>
public sealed record PaOpIntent(string Key, string Op, string Args, string Field,
    PaOpPath Path, PaOpPhase Phase, long AtMs, string Id = "", string? RequestId = null,
    string? Code = null, bool SafeStop = false, bool Live = false)
{
    /// <summary>Still to be settled?</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Open =>
        Phase is PaOpPhase.Sending or PaOpPhase.Pending;

    /// <summary>
    /// Reparsed on every read, so edits to the returned object are never kept; unparseable or
    /// non-object Args give an empty object.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public JsonObject ArgsNode => JsonNode.Parse(Args) as JsonObject ?? new JsonObject();
}
