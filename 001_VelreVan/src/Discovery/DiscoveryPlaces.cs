namespace VelreVan.Discovery;

using Garvora.Core.Config;
using VelreVan.Api;

/// Purely client-side: assembles the reachable-places set from the parallel
/// fetches, and bounds how many of them are offered.
public static class DiscoveryPlaces
{
    public const int Limit = 20;

    /// The keys kept after capping, the ones among them that are chosen but
    /// not yet connected, and how many reachable places there were in all.
    public sealed record CapResult(
        IReadOnlyList<string> Selected,
        IReadOnlySet<string> Checked,
        int Total,
        int Limit)
    {
        public bool Capped => Total > Limit;
    }

    /// Owner ids to send a brand, as batches of ten.
    /// Only owners whose row is worth asking about are sent, never the
    /// excluded one, and each owner at most once.
    public static IReadOnlyList<IReadOnlyList<string>> OwnerBatches(
        BrandOutcome outcome, string exclude) =>
        outcome.RowsOrEmpty
            .Where(r => r.WorthAsking)
            .Select(r => r.OwnerId)
            .Where(o => o != exclude)
            .Distinct(StringComparer.Ordinal)
            .Chunk(10)
            .Select(c => (IReadOnlyList<string>)c)
            .ToList();

    /// The main brand's places first, then the other brands' in brand order,
    /// each tagged with its brand; a place key seen before is dropped.
    public static PhonePlacesResult? Merge(
        string mainBrand,
        PhonePlacesResult? main,
        IReadOnlyDictionary<string, IReadOnlyList<PhonePlace>> others)
    {
        var mainPlaces = (main?.Places ?? Array.Empty<PhonePlace>())
            .Select(p => p with { Brand = mainBrand });
        var order = Brands.All.Select(b => b.Domain).ToList();
        var additional = others
            .Where(kv => kv.Key != mainBrand)
            .OrderBy(kv =>
            {
                var i = order.IndexOf(kv.Key);
                // Brands missing from Brands.All go after every listed one.
                return i >= 0 ? i : int.MaxValue;
            })
            .SelectMany(kv => kv.Value.Select(p => p with { Brand = kv.Key }))
            .ToList();

        // A main result with no places is still returned, with an empty list.
        if (main is null && additional.Count == 0) return null;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The first copy of a key wins, so the main brand's place beats another brand's place with
        // the same key.
        var merged = mainPlaces.Concat(additional).Where(p => seen.Add(p.PlaceKey)).ToList();
        return (main ?? new PhonePlacesResult(null, false, null, Array.Empty<PhonePlace>()))
            with { Places = merged };
    }

    /// Bounds the reachable places to at most limit keys.
    ///
    /// Reachable means connected already or chosen. Places this device is
    /// connected to come first, then those of the main brand, then the other
    /// brands in brand order, so the cap cuts the least established ones.
    public static CapResult Cap(
        IReadOnlyList<PhonePlace> places,
        IReadOnlySet<string> connected,
        string mainBrand,
        IReadOnlyList<BrandOutcome> outcomes,
        int limit = Limit)
    {
        bool ours(PhonePlace p) => connected.Contains(p.PlaceKey) || p.ThisDeviceConnected;
        var reachable = places.Where(p => ours(p) || IsChosen(p)).ToList();

        var order = Brands.All.Select(b => b.Domain).ToList();
        // Each brand may appear only once in outcomes, because ToDictionary throws on a duplicate
        // brand.
        var rows = outcomes.ToDictionary(o => o.Brand, o => o.RowsOrEmpty,
            StringComparer.Ordinal);

        // This device's own connection first, the primary person ahead of the
        // rest, then the rest in row order.
        int worth(PhonePlace p)
        {
            var r = rows.GetValueOrDefault(p.Brand) ?? Array.Empty<ReachRow>();
            var i = r.ToList().FindIndex(x => x.OwnerId == p.OwnerId);
            if (i < 0) return int.MaxValue;
            // An own row ranks 0 and a primary row 1; any other row ranks 2 plus its index, so the
            // row at index 3 ranks 5. An owner missing from its brand's rows ranks last.
            return r[i].Own ? 0 : r[i].Primary ? 1 : 2 + i;
        }

        // An empty brand sorts with the main brand, and a brand not in Brands.All sorts after
        // every listed one. The original index keeps input order on full ties.
        var capped = reachable
            .Select((p, i) => (p, i))
            .OrderBy(x => ours(x.p) ? 0 : 1)
            .ThenBy(x => x.p.Brand == mainBrand || x.p.Brand.Length == 0 ? 0 : 1)
            .ThenBy(x => order.IndexOf(x.p.Brand) is var k && k >= 0 ? k : int.MaxValue)
            .ThenBy(x => worth(x.p))
            .ThenBy(x => x.i)
            .Select(x => x.p)
            .Take(limit)
            .ToList();

        var checkedSet = capped
            .Where(p => !ours(p) && IsChosen(p))
            .Select(p => p.PlaceKey)
            .ToHashSet(StringComparer.Ordinal);

        // Total counts every reachable place before the cut, so Capped is true when the cut
        // dropped some.
        return new CapResult(
            capped.Select(p => p.PlaceKey).ToList(),
            checkedSet,
            reachable.Count,
            limit);
    }

    /// Allowed and not blocked.
    private static bool IsChosen(PhonePlace p) =>
        p.Allowed && p.Block == PhonePlaceBlock.None;

    /// For an owner id, the brands whose rows list that owner.
    public static Func<string, IReadOnlyCollection<string>> BrandsOfOwner(
        DiscoveryState state) => owner =>
            state.All
                .Where(o => o.RowsOrEmpty.Any(r => r.OwnerId == owner))
                .Select(o => o.Brand).Distinct(StringComparer.Ordinal).ToList();
}
