namespace VelreVan.Diag;

using System.Linq;
using System.Text;
using System.Text.Json;

/// <summary>Device record of remote-started runs the phone actually accepted:
/// Status reads it to tell the
/// current status and the history apart from initiations the device
/// physically cannot perform. Refused or rate-halted offers get no entry —
/// the not-feasible status stays true.
/// </summary>
public sealed class RemoteJournal
{
    /// <summary>Bounded: FIFO eviction at 20.</summary>
    public const int Max = 20;

    /// <summary>A run's last confirmed outcome, so a stopping, cancelling or
    /// failed remote run does not leave a stale "running" line.</summary>
    public enum States
    {
        /// <summary>Accepted — executing (until an outcome lands).</summary>
        Running,
        /// <summary>Ran and finished its data sources.</summary>
        Sent,
        /// <summary>Failed, stopped or cancelled; also the reading of an
        /// unknown or missing stored state.</summary>
        Failed,
    }

    /// <summary>
    /// Kept newest first by AtMs and never longer than Max once built or changed through Put.
    /// </summary>
    private readonly List<Entry> _items;

    /// <param name="entries">Persisted entries in any order (rearranged
    /// silently); loaded verbatim, dupes intentionally preserved so the store
    /// layer can count them.</param>
    public RemoteJournal(IEnumerable<Entry>? entries = null) =>
        _items = (entries ?? [])
            .OrderByDescending(e => e.AtMs)
            .Take(Max)
            .ToList();

    /// <summary>Entries, newest first.</summary>
    public IReadOnlyList<Entry> Entries => _items.ToList();

    /// <summary>Whether <paramref name="id"/> has an entry (re-offer basis,
    /// an accepted id may retry).</summary>
    public bool Has(string id) => _items.Any(e => e.Id == id);

    /// <summary>The recorded status of run <paramref name="id"/>, or null when
    /// none is recorded (never accepted, evicted, or wiped) — Status shows no
    /// status/history then.</summary>
    public States? State(string id) => _items.FirstOrDefault(e => e.Id == id)?.State;

    /// <summary>Records (or refreshes) a run's entry (dupes collapse),
    /// keeping newest-first order and the
    /// <see cref="Max"/> bound.</summary>
    public void Put(Entry entry)
    {
        // Drops every entry with this id, including duplicates loaded from storage, so after Put
        // an id appears once.
        _items.RemoveAll(e => e.Id == entry.Id);
        // Inserting at the front then sorting descending puts the new entry among equal-time
        // entries wherever the unstable sort leaves it.
        _items.Insert(0, entry);
        // An entry with an older AtMs than the rest sorts to the tail and can be the one evicted
        // straight away.
        _items.Sort((a, b) => b.AtMs.CompareTo(a.AtMs));
        // Trims from the tail, the oldest by AtMs; with 20 stored, a 21st drops whichever ends
        // last.
        while (_items.Count > Max)
            _items.RemoveAt(_items.Count - 1);
    }

    /// <summary>Save-payload form: a
    /// JSON array of <c>{id, kind, at, state, verdict}</c> (<c>verdict</c> may
    /// be null), newest first.</summary>
    public string Encode() => JsonSerializer.Serialize(_items.Select(e => new
        {
            id = e.Id,
            kind = e.Kind,
            at = e.AtMs,
            state = Wire(e.State),
            verdict = e.Verdict,
        }));

    /// <summary>
    /// Any state other than Running or Sent is written as failed, matching how Decode reads unknown
    /// strings.
    /// </summary>
    private static string Wire(States s) => s switch
    {
        States.Running => "running",
        States.Sent => "sent",
        _ => "failed",
    };

    /// <summary>Decodes persisted entries:
    /// null/empty/malformed reads as an empty journal and a bad item
    /// is dropped alone, so a corrupted preference must never fail a handshake
    /// or keep a remote-only offer stalled.</summary>
    public static RemoteJournal Decode(string? raw)
    {
        // Null, empty or whitespace input gives an empty journal.
        if (string.IsNullOrWhiteSpace(raw))
            return new RemoteJournal();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(raw);
            // A non-array root reads as empty rather than failing.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return new RemoteJournal();
#pragma warning disable RS0030 // rooted at hand: JsonDocument + the enclosing using (the analyzer only credits its known factory forms)
            // The entries are materialised by the constructor's ToList before doc is disposed, so
            // no JsonElement outlives the document.
            return new RemoteJournal(doc.RootElement.EnumerateArray()
                .Where(o => o.ValueKind == JsonValueKind.Object)
                .Select(o =>
                {
                    // A missing, non-string or empty id drops only this item.
                    string? id = o.TryGetProperty("id", out JsonElement i) && i.ValueKind == JsonValueKind.String
                        ? i.GetString()
                        : null;
                    if (string.IsNullOrEmpty(id))
                        return null; // drop the item, keep the rest
                    // A verdict that is absent or not a string is stored as null.
                    string? verdict = o.TryGetProperty("verdict", out JsonElement v) && v.ValueKind == JsonValueKind.String
                        ? v.GetString()
                        : null;
                    // Defaults: kind "checks", at 0 when absent or not an int64, state Failed when
                    // absent or not a string; unknown state strings also read as Failed.
                    return new Entry(
                        id,
                        o.TryGetProperty("kind", out JsonElement k) && k.ValueKind == JsonValueKind.String
                            ? k.GetString()!
                            : "checks",
                        o.TryGetProperty("at", out JsonElement a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt64(out long t) ? t : 0L,
                        o.TryGetProperty("state", out JsonElement s) && s.ValueKind == JsonValueKind.String
                            ? s.GetString() switch
                            {
                                "running" => States.Running,
                                "sent" => States.Sent,
                                _ => States.Failed,
                            }
                            : States.Failed,
                        verdict);
                }).OfType<Entry>());
#pragma warning restore RS0030
        }
        catch (JsonException)
        {
            // Only JsonException is caught; the per-field type checks above keep the getters from
            // throwing on well-formed JSON.
            return new RemoteJournal();
        }
    }

    /// <summary>One journal entry: the run's <paramref name="Id"/> (the same id
    /// as the offer/report body's <c>runId</c>), its relay <paramref name="Kind"/>,
    /// the phone accept time <paramref name="AtMs"/> (epoch ms), its
    /// <paramref name="State"/> and an optional <paramref name="Verdict"/>.</summary>
    public sealed record Entry(string Id, string Kind, long AtMs, States State, string? Verdict = null);
}
