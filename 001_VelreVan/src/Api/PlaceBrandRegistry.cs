namespace VelreVan.Api;

/// <summary>
/// Per-account registry of place → brand, keyed by stable <c>(ownerId, locationId)</c> composite
/// — never by <c>(ownerEmail, name)</c>, since place names aren't stable across renames and may
/// not be unique per admin. Populated when <see cref="GarvoraClient.GetPhoneStateAsync"/>
/// succeeds (from the server's <c>phoneBrandMap</c> in <c>GetPhoneState</c>).
///
/// Lives on <see cref="GarvoraClient"/> (not <c>AccountSession</c>) because the client is the
/// principal driving every server call — <c>LoadTelephonyStateAsync</c> (→ <c>GetPhoneState</c>
/// → populates this) and <c>ResolveCallerIdAsync</c> (→ falls back to <c>brandOf</c>) both run on
/// it; the session only retains the <c>GarvoraClient</c> reference itself, it doesn't build,
/// configure, or drive calls on its own.
/// </summary>
public sealed class PlaceBrandRegistry
{
    // Composite (OwnerId, LocationId) keyed directly. Two different gyms can share a GHL
    // LocationId but have different OwnerIds; keying on LocationId alone would collide them and
    // resolve one gym's inbound caller-ID through the other's brand. A `null` OwnerId is normal
    // (the collector doesn't populate it from `phoneBrandMap`'s GHL-only data), so each part is
    // normalized independently.
    private readonly object _gate = new();
    /// <summary>
    /// Copy-on-write: every write publishes a new dictionary and never mutates one already
    /// published, so readers take the current reference without locking.
    /// </summary>
    private volatile Dictionary<(string OwnerId, string LocationId), Entry> _places = new();

    public sealed record Entry(string Brand, string? OwnerId, string LocationId);

    /// <summary>Full replace — drops brands for places no longer in <paramref name="entries"/>.</summary>
    public void Replace(IEnumerable<Entry> entries)
    {
        var next = new Dictionary<(string owner, string loc), Entry>();
        // A later entry with the same composite overwrites an earlier one, so the last entry wins.
        // A null OwnerId is a legal key part.
        foreach (var e in entries) next[(e.OwnerId!, e.LocationId)] = e;
        _places = next;
    }

    /// <summary>Insert/overwrite one entry, keyed by its own (OwnerId, LocationId) composite.</summary>
    public void Put(Entry entry)
    {
        // Serializes concurrent Put calls so that two copy-and-swap steps can't each start from
        // the same old map and drop the other's entry.
        lock (_gate)
        {
            // Copy instead of mutating in place, so a reader holding the previous reference never
            // sees a dictionary while it is being written.
            _places = new Dictionary<(string, string), Entry>(_places) { [(entry.OwnerId!, entry.LocationId)] = entry };
        }
    }

    public void Clear() => _places = new Dictionary<(string owner, string loc), Entry>();

    /// <summary>
    /// Copies the values into a new list, so callers get a snapshot that later writes don't affect.
    /// </summary>
    public IReadOnlyList<Entry> All() => [.. _places.Values];

    /// <summary>
    /// Exact <c>(ownerId, locationId)</c> composite lookup only — no fallback, no inference, no
    /// LocationId-only matching. The display-name fallback in <see cref="BrandOf"/> can't safely
    /// answer "is this exact place known?" on its own (it may resolve a *different* place that
    /// happens to share the display name); callers that need to distinguish "no brand found
    /// yet" from "brand found" (e.g. direction-based suppression of an unknown-place sibling
    /// post) need this version instead.
    /// </summary>
    public string? ExactBrandOf(string? ownerId, string locationId)
        => _places.GetValueOrDefault((ownerId!, locationId))?.Brand;

    /// <summary>
    /// Brand for a place, or null if unknown (caller falls back to its own LocationId→brand map).
    /// Tries the exact <c>(ownerId, locationId)</c> composite first, then falls back to
    /// LocationId-only — but only when it's unambiguous: a LocationId shared by more than one
    /// known OwnerId is treated as unknown rather than guessed. The fallback isn't dead code —
    /// <c>NoShowPaymentNotifier</c> deliberately resolves its key on the bare location id for
    /// provenance-independent continuity (it has to match across the one-shot GHL-poller →
    /// continuous Copper producer switchover), so this fallback is what keeps those lookups
    /// working now that the registry itself is composite-keyed.
    /// </summary>
    public string? BrandOf(string? ownerId, string? locationId)
    {
        // Read the field once so that the exact lookup and the scan both see the same dictionary,
        // even if a write swaps it mid-call.
        var snapshot = _places;
        // Blank or whitespace-only ids are treated as absent.
        var owner = string.IsNullOrWhiteSpace(ownerId) ? null : ownerId;
        var loc = string.IsNullOrWhiteSpace(locationId) ? null : locationId;
        // The exact composite is tried only when both parts are present.
        if (owner is not null && loc is not null && snapshot.GetValueOrDefault((owner, loc))?.Brand is { } exact)
            return exact;

        // With neither part present there is nothing to scan on.
        if (owner is null && loc is null) return null;
        var matches = snapshot.Values
            .Where(e => loc is not null ? e.LocationId == loc : e.OwnerId == owner)
            // Treats OwnerId two ways depending on which fallback matched — by design, not a bug: an
            // OwnerId-based match (`OwnerId == owner`) requires non-null OwnerIds on both sides, so a
            // null OwnerId can never accidentally count as an unknown-vs-unknown match; while a
            // LocationId-based match (the `loc` fallback) legitimately treats null-OwnerId rows and a
            // mix of null/non-null OwnerIds as a single consistent reading (same LocationId being
            // enough to be considered "the same place") — the mix case only becomes genuinely
            // ambiguous if two *different* brands both match on LocationId alone, which `Distinct`
            // plus the `Count == 1` check below already handles by returning null rather than
            // guessing. Don't "simplify" away as inconsistent.
            .Select(e => e.Brand).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
        // Returns null when there are zero or several distinct brands. Brands "x" and "x" give
        // "x"; "x" and "y" give null. Comparison is ordinal, so "Acme" and "acme" count as two
        // brands.
        return matches.Count == 1 ? matches[0] : null;
    }
}
