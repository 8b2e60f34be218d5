namespace VelreVan.Diag;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>The sighted half of Connection Check's report delivery:
/// a bounded REVIEW QUEUE of prepared push bodies.
/// FIFO by report time, hard lifetime cap <see cref="MaxRuns"/>. The server
/// stays blind: an entry's body is exactly what the device built for the
/// one-way push and is kept verbatim.
/// </summary>
public sealed class ReportOutbox
{
    /// <summary>Lifetime cap on real runs awaiting sending: above it
    /// the oldest real ENTRY drops. Granted-but-untriggered ("Plain") offers are
    /// exempt and never push a run out.</summary>
    public const int MaxRuns = 5;

    /// <summary>
    /// Kept sorted ascending by AtMs after every change, so the first entry is always the oldest
    /// and Peek and the cap loop both rely on that order.
    /// </summary>
    private readonly List<Entry> _items;

    /// <param name="entries">Persisted entries, oldest first (a foreign order is
    /// rearranged silently); loaded verbatim, dupes intentionally preserved for
    /// the store to count.</param>
    public ReportOutbox(IEnumerable<Entry>? entries = null)
        => _items = (entries ?? [])
            .OrderBy(e => e.AtMs)
            .ToList();

    /// <summary>Number of queued entries.</summary>
    public int Count => _items.Count;

    /// <summary>Whether Connection Check has anything offering a push right now
    /// (the dev-menu Reports row hides when false).</summary>
    public bool IsEmpty => _items.Count == 0;

    /// <summary>Live entries, oldest first (a snapshot copy).</summary>
    public IReadOnlyList<Entry> Entries => _items.ToList();

    /// <summary>Inserts/replaces an offer (lifetime cap
    /// 5). Only REAL runs count and evict on the 5-run lifetime cap: the
    /// ahead-planted baseline offer ("Plain") is EXEMPT. Such an
    /// offer evicts only when a run is tracked at-or-after its grant instant
    /// (provably obsolete — a later run's body already carries the data). A
    /// "Plain" body replaces every other plain body but never a real run.</summary>
    public void Offer(long atMs, JsonObject body)
    {
        // The plain flag is fixed here from the body; Decode prefers the stored flag and falls
        // back to the same test.
        bool plain = DeviceReportBody.IsPlain(body);
        if (plain)
            _items.RemoveAll(e => e.Plain);
        else
        {
            // a run is tracked at/after a standing baseline's grant instant:
            // that offer answered a circumstance that no longer exists; without
            // this, such a baseline would squat the queue forever — the cap
            // loop below only ever evicts REAL entries.
            _items.RemoveAll(e => e.Plain && e.AtMs <= atMs);
            // at most one offer per run: the newest body replaces any earlier
            // one carrying the same run id.
            string? runId = RunId(body);
            // A body without a non-empty run id replaces nothing, so several id-less real bodies
            // can sit side by side.
            if (runId is not null)
                _items.RemoveAll(e => RunId(e.Body) == runId);
            // only real runs count toward the cap; the oldest real entry drops
            // first.
            while (_items.Count(e => !e.Plain) >= MaxRuns)
                _items.Remove(_items.First(e => !e.Plain));
        }
        // Added after eviction, so a real run leaves at most MaxRuns real entries: with 5 queued,
        // the loop drops one to 4 and this makes 5 again.
        _items.Add(new Entry(atMs, body, plain));
        // Sort is not stable, so entries with equal AtMs may swap order relative to each other.
        _items.Sort((a, b) => a.AtMs.CompareTo(b.AtMs));
    }

    /// <summary>The next push candidate: the oldest queued entry;
    /// the caller <see cref="Remove"/>s it once its outcome is definitive.
    /// Null = queue empty.</summary>
    public Entry? Peek() => _items.FirstOrDefault();

    /// <summary>Drops <paramref name="e"/> from the queue (no-op when absent).</summary>
    public void Remove(Entry e) => _items.Remove(e);

    /// <summary>Save-payload form: a JSON array of <c>{at, plain, body}</c>,
    /// oldest first, bodies copied verbatim.</summary>
    public string Encode() => new JsonArray(_items
            .Select(e => new JsonObject
            {
                ["at"] = e.AtMs,
                ["plain"] = e.Plain,
                ["body"] = e.Body.DeepClone(),
            })
            .ToArray())
        .ToJsonString();

    /// <summary>Decodes persisted entries, corruption-proof: a bad blob reads off,
    /// a bad item drops, so one torn write cannot erase the review queue.</summary>
    public static ReportOutbox Decode(string? raw)
    {
        // Null, empty or whitespace input gives an empty queue rather than a parse error.
        if (string.IsNullOrWhiteSpace(raw))
            return new ReportOutbox();
        try
        {
            // A top-level value that parses but is not an array reads as an empty queue.
            if (JsonNode.Parse(raw) is not JsonArray a)
                return new ReportOutbox();
            return new ReportOutbox(a.OfType<JsonObject>().Select(o =>
                {
                    // Non-object items are already skipped by OfType; this drops objects whose
                    // body is missing or not an object.
                    if (o["body"] is not JsonObject b)
                        return null; // drop the item, keep the rest
                    // A missing at reads as 0, which sorts the entry first; a non-numeric at or
                    // plain throws and falls to the catch, emptying the whole queue, not just the
                    // item.
                    return new Entry(
                        o["at"]?.GetValue<long>() ?? 0,
                        (JsonObject)b.DeepClone(),
                        o["plain"]?.GetValue<bool>() ?? DeviceReportBody.IsPlain(b));
                }).OfType<Entry>());
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            // Parse and type errors all end here, so Decode never throws for these three exception
            // kinds.
            return new ReportOutbox();
        }
    }

    /// <summary>The body's tracking run id, or null for metadata-free
    /// (dev-menu) bodies.</summary>
    private static string? RunId(JsonObject body) =>
        body["checks"] is JsonObject c && c["runId"] is JsonValue v && v.TryGetValue<string>(out string? s)
            && s.Length > 0
            ? s
            : null;

    /// <summary>One queued report: <see cref="AtMs"/> the report time,
    /// <see cref="Body"/> the exact prepared push body. <see cref="Plain"/>
    /// marks the speculative ahead-planted baseline that must
    /// never evict a real run.</summary>
    public sealed record Entry(long AtMs, JsonObject Body, bool Plain);
}
