using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Home;
using Garvora.Voip;

namespace VelreVan.Api;

/// <summary>
/// Reads over PA data, callbacks and self, behind the peer's feature gates.
/// </summary>
public static class PaPbxReads
{
    /// <summary>
    /// Each read checks its feature name through port.Has before calling the peer; a missing
    /// feature returns null without any request.
    /// </summary>
    public const string DataFeature = "pa-data-v1";
    public const string CallbackListFeature = "pa-callback-list-v1";
    public const string SelfReadFeature = "pa-self-read-v1";
    public const string CallbackMarkFeature = "pa-callback-v1";
    public const string CallbacksTopic = "callbacks.changed";
    /// <summary>
    /// Each paged read is capped at 10 requests of 20 rows, so at most 200 rows; anything past that
    /// is left out.
    /// </summary>
    public const int MaxPages = 10, PageRows = 20;
    public const string SourcePbx = "pbx";
    /// <summary>
    /// A place key is present only after the location scope was refused for it; only presence is
    /// read, never the stored value.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> MineOnly = new(StringComparer.Ordinal);

    /// <summary>Null = the peer cannot read PA data, or a page failed</summary>
    public static async Task<IReadOnlyList<PhoneConference>?> RoomsAsync(
        IPaReadPort port, IReadOnlyList<PhoneConference> previous)
    {
        // A missing feature and a failed page both give null, so the result alone does not tell
        // the two apart.
        if (!port.Has(DataFeature)) return null;
        var pages = await PagesAsync(port, "conferences.page", new JsonObject())
            .ConfigureAwait(false);
        return pages == null ? null : Rooms(pages, previous);
    }

    /// Raw conference projections to conferences, ordered by extension, pin carried from before.
    public static IReadOnlyList<PhoneConference> Rooms(
        IReadOnlyList<JsonObject> items, IReadOnlyList<PhoneConference> previous)
    {
        // A null previous list is treated as empty, so no pin is carried.
        var old = previous ?? Array.Empty<PhoneConference>();
        var outList = new List<PhoneConference>();
        foreach (var it in items)
        {
            var ext = S(it, "extension");
            // Items without an extension are dropped, since the extension is both the sort key and
            // the fallback id.
            if (string.IsNullOrEmpty(ext)) continue;
            // An empty or missing id falls back to the extension, e.g. an item with only extension
            // "300" gets id "300".
            var id = S(it, "id"); if (id == null || id.Length == 0) id = ext;
            // The pin is looked up by id first, then by extension, so a room keeps its pin when
            // either its extension or its id changed, but not both.
            var pin = old.FirstOrDefault(p => p.Id == id)
                      ?? old.FirstOrDefault(p => p.Extension == ext);
            // video is set only for a JSON true literal; a missing or non-numeric maxMembers
            // becomes 0.
            outList.Add(new PhoneConference(id, S(it, "name") ?? "", ext, pin?.Pin,
                B(it, "video") == true, I(it, "maxMembers") ?? 0, true));
        }
        // Ordinal order compares characters, not numbers: "3", "20" and "100" sort as "100", "20",
        // "3".
        return outList.OrderBy(c => c.Extension, StringComparer.Ordinal).ToList();
    }

    /// A place or account switch: the next account retries with the wide scope first.
    public static void ForgetScope() => MineOnly.Clear();

    /// The callback pages under one place key as the shell store's JSON. Null = the
    /// feature is missing, or a page is stale or failed.
    public static async Task<string?> CallbacksJsonAsync(
        IPaReadPort port, string placeKey, string locationId, string? me, long nowMs)
    {
        if (!port.Has(CallbackListFeature)) return null;
        // A place already recorded in MineOnly skips the location attempt and asks for its own
        // callbacks straight away.
        var scope = MineOnly.ContainsKey(placeKey) ? "mine" : "location";
        var o = await port.CallAsync("callbacks.page",
            new JsonObject { ["scope"] = scope, ["limit"] = PageRows }).ConfigureAwait(false);
        // Only a not_authorized failure on the location scope triggers the fallback; the place is
        // recorded before the retry, so later reads skip the refused request even if this retry
        // fails too.
        if (o is PaOutcome.Failed { Code: "not_authorized" } && scope == "location")
        {
            MineOnly[placeKey] = true;
            scope = "mine";
            o = await port.CallAsync("callbacks.page",
                new JsonObject { ["scope"] = scope, ["limit"] = PageRows }).ConfigureAwait(false);
        }
        // A non-Ok outcome, an Ok without data, or a head flagged stale gives null; a stale or
        // partial list is never returned.
        if (o is not PaOutcome.Ok { Data: { } head } || B(head, "stale") == true) return null;
        var all = new List<JsonObject>(Rows(head));
        var page = head;
        // n starts at 1 because the head is the first page, so at most MaxPages requests are made;
        // if the peer still reports more after that, the rows read so far are used.
        for (var n = 1; B(page, "more") == true && n < MaxPages; n++)
        {
            // The cursor comes from the latest page; a missing or empty one ends paging with what
            // was read.
            var cursor = S(page, "cursor");
            if (cursor == null || cursor.Length == 0) break;
            o = await port.CallAsync("callbacks.page",
                new JsonObject { ["scope"] = scope, ["limit"] = PageRows, ["cursor"] = cursor })
                .ConfigureAwait(false);
            // A failure or stale flag on any later page discards the rows already gathered.
            if (o is not PaOutcome.Ok { Data: { } next } || B(next, "stale") == true) return null;
            page = next;
            all.AddRange(Rows(next));
        }
        // The head supplies rev and projectedAt; rows from every page become items.
        return CallbacksJson(head, all, locationId, me, nowMs).ToJsonString();
    }

    /// <summary>Raw projection items to the shell store's own callback shape.</summary>
    public static JsonObject CallbacksJson(
        JsonObject head, IReadOnlyList<JsonObject> items, string locationId, string? me, long nowMs)
    {
        var vals = new JsonArray();
        var open = 0;
        foreach (var it in items)
        {
            // caseRef becomes the store id, so rows without one are skipped.
            var caseRef = S(it, "caseRef");
            if (caseRef == null || caseRef.Length == 0) continue;
            var pin = it["lastMark"] as JsonObject;
            var sync = (pin != null ? S(pin, "sync") : null) ?? "";
            // No lastMark, or sync "conflict", gives "new" whatever the mark; otherwise "done"
            // stays "done", "no_answer" becomes "gaveup", and any other mark is "new". E.g. mark
            // "done" with sync "conflict" gives "new". MarkOf maps the two closed statuses back.
            var storeStatus =
                pin == null || sync == "conflict" ? "new"
                : S(pin, "mark") == "done" ? "done"
                : S(pin, "mark") == "no_answer" ? "gaveup" : "new";
            // Conflicted rows count as open because they map to "new".
            if (storeStatus == "new") open++;
            // missedAtMs falls back to nowMs when createdAt is missing or unparseable; attempts is
            // at least 1, so 0 or a missing value gives 1 while 3 stays 3.
            var v = new JsonObject
            {
                ["id"] = caseRef,
                ["phone"] = S(it, "number") ?? "",
                ["locationId"] = locationId,
                ["missedAtMs"] = Ms(S(it, "createdAt")) ?? nowMs,
                ["attempts"] = Math.Max(1, I(it, "attempts") ?? 1),
                ["status"] = storeStatus,
                ["paCallRef"] = S(it, "callRef") ?? "",
                ["paCaseRev"] = S(it, "caseRev") ?? "",
                ["paState"] = S(it, "state") ?? "",
            };
            var name = S(it, "name");
            // A blank name is left out rather than written as whitespace.
            if (name != null && !string.IsNullOrWhiteSpace(name)) v["name"] = name;
            var due = Ms(S(it, "dueAt")); if (due is { } dueMs) v["dueAtMs"] = dueMs;
            // doneAtMs is set only for done or gaveup rows whose mark carries a parseable at.
            if (storeStatus != "new" && pin != null && Ms(S(pin, "at")) is { } doneMs)
                v["doneAtMs"] = doneMs;
            // paSync appears only when the mark has a non-empty sync value.
            if (sync.Length > 0) v["paSync"] = sync;
            // The assignee key is left out when Assignee returns null, e.g. kind "me" with no
            // known own sub.
            var asg = Assignee(it["assignee"] as JsonObject, me);
            if (asg != null) v["assignee"] = asg;
            vals.Add(v);
        }
        var outObj = new JsonObject
        {
            ["items"] = vals, ["open"] = open,
            ["source"] = SourcePbx, ["rev"] = S(head, "rev") ?? "",
        };
        // me and updatedAtMs are written only when known or parseable.
        if (me != null) outObj["me"] = me;
        if (Ms(S(head, "projectedAt")) is { } ms) outObj["updatedAtMs"] = ms;
        return outObj;
    }

    /// <summary>
    /// PA-relative assignee to the shared assignee wire shape: "me" maps onto the own sub,
    /// a group or another extension onto a pbx: handle.
    /// </summary>
    public static JsonObject? Assignee(JsonObject? a, string? me)
    {
        if (a == null) return null;
        var name = S(a, "name");
        // A blank name counts as absent, so it cannot hide the extension label below.
        name = name != null && !string.IsNullOrWhiteSpace(name) ? name : null;
        switch (S(a, "kind"))
        {
            case "me":
                // With no own sub there is nothing to map "me" onto, so the assignee is dropped.
                if (me == null) return null;
                var own = new JsonObject { ["sub"] = me };
                if (name != null) own["name"] = name;
                return own;
            case "group": case "other":
                var external = S(a, "extension");
                // The handle is the extension, else the group, else the kind itself:
                // {kind:"group", group:"sales"} gives "pbx:sales", and {kind:"other"} with neither
                // gives "pbx:other".
                var handle = external is { Length: > 0 }
                    ? external
                    : S(a, "group") is { Length: > 0 } g ? g : S(a, "kind");
                var o = new JsonObject { ["sub"] = "pbx:" + handle };
                // The label is the name, else a non-blank extension; a group value is never used
                // as the label.
                var label = name ?? (string.IsNullOrWhiteSpace(external) ? null : external);
                if (label != null) o["name"] = label;
                return o;
            // An unknown or missing kind yields no assignee.
            default:
                return null;
        }
    }

    /// Map one store status onto its PA mark; null touches nothing.
    public static string? MarkOf(string status) => status switch
    {
        "done" => "done",
        "gaveup" => "no_answer",
        _ => null,
    };

    /// <summary>
    /// The own endpoint projection from self.get; when the peer omitted it and a wide
    /// read is given, that read is tried instead.
    /// </summary>
    public static async Task<JsonObject?> MyAsync(
        IPaReadPort port, Func<Task<PaOutcome>>? wide = null)
    {
        if (!port.Has(SelfReadFeature)) return null;
        var o = await port.CallAsync("self.get", new JsonObject()).ConfigureAwait(false);
        // A usable my node straight from self.get wins.
        if (o is PaOutcome.Ok { Data: { } d } && MyOf(d) is { } my) return my;
        // The wide read runs only when self.get succeeded and flagged my as omitted; a failed
        // call, or a my node lacking lines but not omitted, gives null.
        var omitted = o is PaOutcome.Ok { Data: { } od } && Omitted(od);
        if (wide == null || !omitted) return null;
        // The wide result passes the same MyOf test, so an omitted or lineless node there also
        // gives null.
        return await wide().ConfigureAwait(false) is PaOutcome.Ok { Data: { } wd }
            ? MyOf(wd) : null;
    }

    /// <summary>Same predicate as MyOf minus the list requirement, for the fallback.</summary>
    static bool Omitted(JsonObject data)
    {
        // A top-level my of any kind is used before self.my is consulted.
        var my = data["my"] ?? (data["self"] as JsonObject)?["my"];
        return my is JsonObject m && B(m, "omitted") == true;
    }

    /// <summary>
    /// The phone half of self: the "my" node, when not omitted and carrying lines.
    /// </summary>
    public static JsonObject? MyOf(JsonObject data)
    {
        var my = (data["my"] as JsonObject) ?? ((data["self"] as JsonObject)?["my"] as JsonObject);
        // An empty lines array is accepted; only a missing or non-array lines value, or omitted
        // true, rejects the node.
        return my is { } m && B(m, "omitted") != true && m["lines"] is JsonArray ? m : null;
    }

    /// <summary>
    /// The phone half of self to the shell's lines shape: each line with a via, the
    /// trunks grouped from the raw lines, defaults and park settings.
    /// </summary>
    public static JsonObject MyLinesJson(JsonObject my)
    {
        var vals = new JsonArray();
        var src = my["lines"] as JsonArray ?? new JsonArray();
        foreach (var it in src.OfType<JsonObject>())
        {
            // Lines without a via are dropped; via identifies each line and its trunk entry.
            if (S(it, "via") is not { Length: > 0 } via) continue;
            var o = new JsonObject
            {
                ["via"] = via,
                ["kind"] = S(it, "kind") is { Length: > 0 } k ? k : via.Split(':')[0],
                ["isDefault"] = B(it, "isDefault") == true,
                ["inboundOnly"] = B(it, "inboundOnly") == true,
            };
            if (S(it, "label") is { } label && !string.IsNullOrWhiteSpace(label)) o["label"] = label;
            if (S(it, "number") is { } number && !string.IsNullOrWhiteSpace(number)) o["number"] = number;
            vals.Add(o);
        }
        var defaultVia = S(my, "defaultVia");
        // enabled defaults to true when missing or not boolean, defaultSource to "none" when
        // missing or empty; trunks are built from the raw lines, not from vals.
        var outObj = new JsonObject
        {
            ["extension"] = S(my, "extension") ?? "",
            ["enabled"] = B(my, "enabled") ?? true,
            ["lines"] = vals,
            ["trunks"] = MyTrunksJson(src, defaultVia),
            ["defaultSource"] = S(my, "defaultSource") is { Length: > 0 } defaultSource ? defaultSource : "none",
            ["choice"] = B(my, "choice") == true,
            ["canChangeDefault"] = B(my, "canChangeDefault") == true,
            ["conference"] = B(my, "conference") == true,
            ["source"] = SourcePbx,
        };
        if (defaultVia != null) outObj["defaultVia"] = defaultVia;
        // park is written only when the peer sent an object; missing slots become 0.
        if (my["park"] is JsonObject park)
            outObj["park"] = new JsonObject { ["enabled"] = B(park, "enabled") == true, ["slots"] = I(park, "slots") ?? 0 };
        return outObj;
    }

    /// Groups the outbound lines by trunk, one entry per trunk with all its vias.
    public static JsonArray MyTrunksJson(JsonArray src, string? defaultVia)
    {
        // A list keeps trunks in first-seen order; the lookup is a linear scan.
        var groups = new List<(string TrunkId, List<JsonObject> Lines)>();
        foreach (var it in src.OfType<JsonObject>())
        {
            // Inbound-only lines, and lines missing a trunkId or via, never form trunks.
            if (B(it, "inboundOnly") == true) continue;
            if (S(it, "trunkId") is not { Length: > 0 } trunkId) continue;
            if (S(it, "via") is not { Length: > 0 }) continue;
            var idx = groups.FindIndex(r => r.TrunkId == trunkId);
            if (idx < 0) groups.Add((trunkId, new List<JsonObject> { it }));
            else groups[idx].Lines.Add(it);
        }
        var trunks = new JsonArray();
        // E.g. lines via "x:1" and "x:2", both on trunk t1, the second of kind trunk labelled
        // "Main", with defaultVia "x:2" give one entry: via "x:2", vias ["x:1","x:2"], label
        // "Main", isDefault true.
        foreach (var (trunkId, lines) in groups)
        {
            // The default via is picked when it lies in this trunk, else the first line.
            var pick = lines.FirstOrDefault(x => S(x, "via") == defaultVia) ?? lines[0];
            var carrier = lines.FirstOrDefault(x => S(x, "kind") == "trunk");
            // The label comes from the first line of kind trunk if non-blank, else from the first
            // line, else none.
            var label = carrier is { } c && S(c, "label") is { } l && !string.IsNullOrWhiteSpace(l)
                ? l
                : S(lines[0], "label") is { } fallback && !string.IsNullOrWhiteSpace(fallback)
                    ? fallback
                    : null;
            var vias = new JsonArray();
            foreach (var x in lines) vias.Add(S(x, "via"));
            var o = new JsonObject
            {
                ["via"] = S(pick, "via"), ["trunkId"] = trunkId, ["vias"] = vias,
                ["isDefault"] = defaultVia != null && lines.Any(x => S(x, "via") == defaultVia),
            };
            if (label != null) o["label"] = label;
            // The number comes from the picked line, not from the carrier line.
            if (S(pick, "number") is { } number && !string.IsNullOrWhiteSpace(number)) o["number"] = number;
            trunks.Add(o);
        }
        return trunks;
    }

    /// <summary>The phone half of self as <see cref="PhoneMyLines"/>, parsed through
    /// PhoneJson.MyLines.</summary>
    public static PhoneMyLines? MyLines(JsonObject my) =>
        Parse(MyLinesJson(my), PhoneJson.MyLines);

    /// <summary>Without <paramref name="inboundOnly"/>, the inbound-only lines are
    /// dropped from the result.</summary>
    public static PhoneMyLines? MyLines(JsonObject my, bool inboundOnly)
    {
        // A null node gives null instead of reaching the parse.
        if (my is null) return null;
        var parsed = MyLines(my);
        // Without inboundOnly, a copy is returned whose Lines is LineList minus inbound-only
        // entries; with it, the parsed value is returned unchanged.
        if (!inboundOnly) return parsed with { Lines = [.. parsed.LineList.Where(x => !x.InboundOnly)] };
        return parsed;
    }

    /// <summary>
    /// Extension, enablement and whether any connection is registered, off the wide self.
    /// </summary>
    public static PhoneMyExtension? MyExtension(JsonObject my)
    {
        // No extension string means no extension result.
        if (S(my, "extension") is not { Length: > 0 } ext) return null;
        var conns = my["connections"] as JsonArray ?? new JsonArray();
        // registered is true when any connection reports exactly "online"; no connections give
        // false.
        var registered = conns.OfType<JsonObject>().Any(c => S(c, "registration") == "online");
        return new PhoneMyExtension(ext, null, B(my, "enabled") ?? true, registered, "local",
            null, null, null, null, null, null, null);
    }

    /// <summary>
    /// Account connections off the wide self: each with its kind, enablement, label and
    /// open-now state; the time zone of the hours rides along.
    /// </summary>
    public static PhoneMyConnections? MyConnections(JsonObject my)
    {
        if (S(my, "extension") is not { Length: > 0 } ext) return null;
        var conns = my["connections"] as JsonArray ?? new JsonArray();
        var raw = conns.OfType<JsonObject>().ToList();
        var list = new List<PhoneMyConnection>();
        foreach (var c in raw)
        {
            // Connections without a connectionId are skipped.
            if (S(c, "connectionId") is not { Length: > 0 } id) continue;
            var state = c["scheduleState"] as JsonObject;
            // enabled is true unless explicitly false, so a missing value counts as enabled;
            // openNow is null without a scheduleState or a boolean openNow.
            list.Add(new PhoneMyConnection(
                id,
                // Only the first-party mobile device is external; everything else is the account.
                S(c, "kind") == "mobile" ? "external" : "account",
                B(c, "enabled") != false,
                S(c, "label") is { } l && !string.IsNullOrWhiteSpace(l) ? l : null,
                null,
                state != null ? B(state, "openNow") : null,
                null, null, false, false, "policy"));
        }
        // The zone is taken from hours.tz only when that is a non-blank string.
        var zone = my["hours"] as JsonObject is { } h && S(h, "tz") is { } tz &&
                   !string.IsNullOrWhiteSpace(tz)
            ? tz : null;
        return new PhoneMyConnections(ext, null, zone, list, false, null, false, null, null, null, false, null);
    }

    /// <summary>Reads up to MaxPages pages of one op; null when any page fails.</summary>
    static async Task<IReadOnlyList<JsonObject>?> PagesAsync(IPaReadPort port, string op, JsonObject @base)
    {
        var outList = new List<JsonObject>();
        string? cursor = null;
        for (var n = 0; n < MaxPages; n++)
        {
            // The base is cloned per page so limit and cursor never reach the caller's object or
            // carry over between requests.
            var p = (JsonObject)@base.DeepClone();
            p["limit"] = PageRows;
            if (cursor != null) p["cursor"] = cursor;
            // Any non-Ok outcome returns null and discards the rows of earlier pages.
            if (await port.CallAsync(op, p).ConfigureAwait(false) is not PaOutcome.Ok { Data: { } d }) return null;
            outList.AddRange(Rows(d));
            // more must be a JSON true literal; anything else ends paging.
            if (B(d, "more") != true) return outList;
            var next = S(d, "cursor");
            if (next == null || next.Length == 0) return outList;
            cursor = next;
        }
        // Reached only after MaxPages pages that all reported more, returning the rows read.
        return outList;
    }

    /// <summary>
    /// Missing items give no rows, and non-object entries are skipped.
    /// </summary>
    static IEnumerable<JsonObject> Rows(JsonObject d) =>
        (d["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    internal static T Parse<T>(JsonObject o, Func<JsonElement, T> parse)
    {
        // The JsonDocument is disposed on return, so the parse delegate must copy what it needs
        // out of the element rather than keep it.
        using var doc = JsonDocument.Parse(o.ToJsonString());
        return parse(doc.RootElement);
    }

    /// <summary>
    /// Only JSON strings count: a number 5 gives null, not "5".
    /// </summary>
    static string? S(JsonObject o, string k) =>
        o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>() : null;

    /// <summary>
    /// Only true and false literals count; the string "true" gives null.
    /// </summary>
    static bool? B(JsonObject o, string k) => o[k] is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        }
        : null;

    /// <summary>
    /// Values outside int range are clamped, e.g. 5000000000 gives 2147483647, and fractions are
    /// truncated toward zero, so 3.9 gives 3.
    /// </summary>
    static int? I(JsonObject o, string k) => o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.Number
        ? v.TryGetValue<int>(out var i) ? i
        : v.TryGetValue<long>(out var l) ? (int)Math.Clamp(l, int.MinValue, int.MaxValue)
        : v.TryGetValue<double>(out var d) ? (int)d
        : null
        : null;

    /// <summary>
    /// Text without an offset is read as UTC; an empty or unparseable string gives null, and the
    /// invariant culture keeps parsing independent of machine settings.
    /// </summary>
    static long? Ms(string? s) =>
        string.IsNullOrEmpty(s) || !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var t)
            ? null
            : t.ToUnixTimeMilliseconds();
}
