// Stand-in for the maker's Garvora.Core library (not in the tree): one brand of the product's cloud.
namespace Garvora.Core.Config;

/// <summary>The two cloud circuits a brand can live in.</summary>
public enum BrandCircuit
{
    Aws,
    Yc,
}

/// <summary>
/// A brand: its id (<see cref="Domain"/>), API origin, admin web origin and socket URL, the circuit it runs in and
/// the sign-in contour it belongs to, its token issuer and its data bucket. Read from the brands settings (see <see cref="Brands"/>).
/// </summary>
public sealed record BrandInfo(
    string Domain,
    string ApiBase,
    string AdminWebBase,
    string WsUrl,
    BrandCircuit Circuit,
    string Contour,
    string Issuer,
    string DataBucket);
