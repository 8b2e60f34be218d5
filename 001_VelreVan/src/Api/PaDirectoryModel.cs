using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Core;
using Garvora.Voip;

namespace VelreVan.Api;

/// <summary>
/// The PA directory as a replica: a paged snapshot plus deltas. Applied, ignored when stale, refetch on
/// epoch-break / baseRev-break / bad shape.
/// </summary>
public sealed class PaDirectoryModel {
    public sealed record Snapshot(string Epoch, long Rev, IReadOnlyList<PhoneDirectoryEntry> Items, long AtMs);

    public PaDirectoryModel() { }

    /// <summary>The current replica (null until the first snapshot). <c>Current.AtMs</c> is the time of its last update.</summary>
    public Snapshot? Current { get; private set; }

    /// <summary>Install a persisted snapshot as the current replica.</summary>
    public void Restore(Snapshot s) => Current = s;

    public void Clear() {
        Current = null;
        _pagingEpoch = null;
        _pagingRev = null;
        _paging.Clear();
    }

    private readonly Dictionary<string, PhoneDirectoryEntry> _paging =
        new(StringComparer.Ordinal);

    private string? _pagingEpoch;
    private long? _pagingRev;

    /// <summary>Begin paging a full catalogue under this epoch: the partial rows and the paged rev start empty.</summary>
    public void StartPaging(string epoch) {
        _pagingEpoch = epoch;
        _pagingRev = null;
        _paging.Clear();
    }

    /// <summary>One page header/rows. A bad page keeps the old replica (or none).</summary>
    public Page OnPage(JsonObject data, long nowMs) {
        var epoch = _pagingEpoch;
        if (epoch is null) return new Page.Bad();

        long rev;
        JsonArray batch;
        if (Counter(data, "rev") is { } wire && data["items"] is JsonArray arr) {
            rev = wire;
            batch = arr;
        } else {
            return new Page.Bad();
        }

        // Every page of one drain must carry the same rev; a change means the server moved on
        // mid-drain, so the partial rows would mix two revisions.
        if (_pagingRev is { } previousRev && rev != previousRev) return new Page.Restart();
        _pagingRev = rev;

        // Page rows are untrusted too: skip ill-shaped ones; a page with zero valid rows is still progress.
        foreach (var n in batch)
            if (n is JsonObject o && Entry(o) is { } entry) _paging[entry.Extension] = entry;

        var cursor = PaWire.Str(data, "cursor");
        var more = data["more"]?.GetValueKind() == JsonValueKind.True;
        if (more && !string.IsNullOrEmpty(cursor)) return new Page.Next(cursor);

        // The last page (no more flag, or no cursor) turns the accumulated rows into the replica;
        // rows repeated across pages keep the later copy.
        var snapshot = new Snapshot(epoch, rev, Sorted(_paging.Values), nowMs);
        Current = snapshot;
        // Paging state is reset so a stray later page returns Bad until StartPaging is called
        // again.
        _paging.Clear();
        _pagingEpoch = null;
        _pagingRev = null;
        return new Page.Done(snapshot);
    }

    /// <summary>One page outcome: next / done / restart (rev changed mid-drain) / bad</summary>
    public abstract record Page {
        protected Page() { }
        /// <summary>Request the next page with this cursor</summary>
        public sealed record Next(string Cursor) : Page;
        /// <summary>Complete replica, now the current one</summary>
        public sealed record Done(Snapshot Snapshot) : Page;
        /// <summary>Discard the in-progress batch and drain again from zero</summary>
        public sealed record Restart : Page;
        /// <summary>Malformed reply/page: no replica</summary>
        public sealed record Bad : Page;
    }

    public enum Delta { Applied, Ignored, Refetch }

    public Delta OnDelta(string epoch, JsonObject data, long nowMs) {
        var cur = Current;
        // No replica, another epoch or a missing/invalid rev cannot be patched, so only a full
        // refetch restores consistency.
        if (cur is null || epoch != cur.Epoch || Counter(data, "rev") is not { } rev) return Delta.Refetch;
        if (rev == cur.Rev) return Delta.Ignored;
        // A delta must build on exactly the current rev. An older rev is a late arrival and is
        // dropped; a newer one means deltas were missed. Example: current 7, rev 9 with baseRev 8
        // → Refetch; rev 5 → Ignored.
        if (Counter(data, "baseRev") != cur.Rev) return rev < cur.Rev ? Delta.Ignored : Delta.Refetch;

        var map = new Dictionary<string, PhoneDirectoryEntry>(StringComparer.Ordinal);
        foreach (var e in cur.Items) map[e.Extension] = e;
        // Deletes run before upserts, so an extension in both lists ends up present with the
        // upserted row.
        if (data["delete"] is JsonArray del)
            foreach (var n in del)
                if (PaWire.Str(n) is { } ext) map.Remove(ext);
        if (data["upsert"] is JsonArray ups)
            foreach (var n in ups)
                if (n is JsonObject o && Entry(o) is { } entry)
                    map[entry.Extension] = entry;

        Current = new Snapshot(epoch, rev, Sorted(map.Values), nowMs);
        return Delta.Applied;
    }

    /// <summary>A snapshot event only refreshes the replica's stamp when epoch and rev match it; anything else needs a paged refetch.</summary>
    public Delta OnSnapshot(string epoch, JsonObject data, long nowMs) {
        var cur = Current;
        if (cur is null || Counter(data, "rev") is not { } rev || epoch != cur.Epoch || rev != cur.Rev)
            return Delta.Refetch;

        Current = cur with { AtMs = nowMs };
        return Delta.Applied;
    }

    /// <summary>A wire array entry, or null if ill-shaped (required extension; kind defaults to person, name to the extension, me to false)</summary>
    public static PhoneDirectoryEntry? Entry(JsonObject o) {
        // An empty extension is rejected too, since it is the dictionary key and the sort key.
        if (PaWire.Str(o, "extension") is not { Length: > 0 } ext) return null;
        var kind = PaWire.Str(o, "kind") ?? "person";
        var name = PaWire.Str(o, "name") ?? ext;
        const string deskPhoneState = "unknown";
        var me = o["me"]?.GetValueKind() == JsonValueKind.True;
        return new PhoneDirectoryEntry(ext, kind, name, deskPhoneState, me, null, null, null, null);
    }

    /// <summary>Numeric extensions by value first, the rest after them, then ordinal.</summary>
    public static IReadOnlyList<PhoneDirectoryEntry> Sorted(IEnumerable<PhoneDirectoryEntry> items) =>
        items.OrderBy(e => long.TryParse(e.Extension, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : long.MaxValue)
            .ThenBy(e => e.Extension, StringComparer.Ordinal)
            .ToList();

    /// <summary>A spec <c>counter</c> (string or JSON number matching <c>PaWire.Counter</c>) → its value, else null.</summary>
    public static long? Counter(JsonObject o, string key) {
        // Numbers are read through their JSON text so they pass the same PaWire.Counter pattern as
        // strings; fractions and signs fail the digit-only parse and yield null.
        var s = o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>()
            : o[key] is JsonValue w && w.GetValueKind() == JsonValueKind.Number
                ? w.ToJsonString()
                : null;
        return s is not null && PaWire.Counter.IsMatch(s) && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>Persist shape: <c>{"v":1,"epoch":"..","rev":"..","at":ms,"items":[{"extension","kind","name"[,"me"]}]}</c>.</summary>
    public static string Encode(Snapshot s) => new JsonObject {
        ["v"] = 1,
        ["epoch"] = s.Epoch,
        ["rev"] = s.Rev.ToString(CultureInfo.InvariantCulture),
        ["at"] = s.AtMs,
        ["items"] = new JsonArray(s.Items.Select(e => {
            var o = new JsonObject { ["extension"] = e.Extension, ["kind"] = e.Kind, ["name"] = e.Name };
            if (e.Me) o["me"] = true;
            return (JsonNode)o;
        }).ToArray()),
    }.ToJsonString(PaWire.Json);

    /// <summary>Strict round-trip of the persist shape; any deviation → null</summary>
    public static Snapshot? Decode(JsonElement root) {
        try {
            // Only version 1 is accepted; any other or missing "v" drops the whole persisted
            // snapshot rather than guessing its shape.
            if (JsonNode.Parse(root.GetRawText()) is not JsonObject o || (int?)o["v"] is not 1
                || PaWire.Str(o, "epoch") is not { } epoch || Counter(o, "rev") is not { } rev || o["items"] is not JsonArray items)
                return null;
            // Ill-shaped items are skipped instead of failing the snapshot; a missing "at" becomes
            // 0.
            return new Snapshot(epoch, rev, Sorted(items.OfType<JsonObject>().Select(Entry).OfType<PhoneDirectoryEntry>()), (long?)o["at"] ?? 0L);
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return null; }
    }
}
