/*
 * Snapshot of a discovery run whose queries treat a null brand list as empty.
 */
namespace VelreVan.Discovery;

public sealed record DiscoveryState(
    bool Running           = false,
    IReadOnlyList<BrandOutcome> Brands = null,
    long At = 0)
{
    public IReadOnlyList<BrandOutcome> All => Brands ?? Array.Empty<BrandOutcome>();

    public BrandOutcome Of(string brand)
    {
        return All.FirstOrDefault(b => b.Brand == brand);
    }

    public IReadOnlyList<BrandOutcome> WithPlaces => All.Where(b => b.Status == BrandStatus.Connected).ToList();

    /// <summary>
    /// True only with two or more Connected brands; each call rebuilds the filtered list.
    /// </summary>
    public bool MultiBrand => WithPlaces.Count > 1;
}
