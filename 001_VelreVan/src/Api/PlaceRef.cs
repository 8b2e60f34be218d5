namespace VelreVan.Api;

/// <summary>
/// Immutable multi-product place identity — a brand plus the two per-product ids that together
/// uniquely identify one place across every brand: GHL's location id (<see cref="LocationId"/>)
/// and GHL's owner user id (<see cref="OwnerId"/>). Key/Parse give the single canonical string
/// form that gets persisted and compared — the one place the "brand|ownerUserId|locationId"
/// format lives.
/// </summary>
public sealed record PlaceRef(string Brand, string OwnerId, string LocationId)
{
    /// <summary>
    /// Parts are joined without escaping. A part containing '|' produces more than three segments,
    /// and Parse rejects the result.
    /// </summary>
    public string Key => $"{Brand}|{OwnerId}|{LocationId}";

    /// <summary>Normalizes <paramref name="brand"/> (trim + lowercase) — the canonical form.</summary>
    public static PlaceRef Of(string brand, string ownerId, string locationId)
        => new(brand.Trim().ToLowerInvariant(), ownerId, locationId);

    /// <summary>Inverse of Key: PlaceRef.Parse(r.Key) == r for any r built via Of. Returns null
    /// for malformed input (not exactly three non-empty segments).</summary>
    public static PlaceRef? Parse(string key)
    {
        // A null key gives null parts and returns null instead of throwing.
        var parts = key?.Split('|');
        // Rejects empty segments such as "acme||L9".
        if (parts is null || parts.Length != 3 || parts.Any(p => p.Length == 0)) return null;
        // Re-normalizes the brand, so "ACME|u1|L9" parses to brand "acme".
        return Of(parts[0], parts[1], parts[2]);
    }

    public override string ToString() => Key;
}
