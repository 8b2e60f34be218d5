// Stand-in for the maker's Garvora.Auth library (not in the tree): sign-in contours, read from the brands settings.
using Garvora.Core.Config;
using Garvora.Core.Net;

namespace Garvora.Auth.Contour;

/// <summary>
/// A contour is one sign-in realm: the brands that share accounts and tokens. Each brand names its contour and
/// its token issuer in the brands settings (see <see cref="Brands"/>).
/// </summary>
public static class Contours
{
    public static string Of(BrandInfo brand) => brand.Contour;

    public static IEnumerable<string> All() => Brands.All.Select(b => b.Contour).Distinct(StringComparer.Ordinal);

    public static IEnumerable<BrandInfo> BrandsOf(string contour) => Brands.All.Where(b => b.Contour == contour);

    /// <summary>The circuit of the contour's brands, or null for an unknown or null contour.</summary>
    public static BrandCircuit? CircuitOf(string? contour) =>
        contour == null ? null : Representative(contour)?.Circuit;

    /// <summary>The brand that stands for the contour: its first brand in the settings.</summary>
    public static BrandInfo? Representative(string contour) => BrandsOf(contour).FirstOrDefault();

    public static bool TokenMatches(string idToken, string contour) => OfIdToken(idToken) == contour;

    /// <summary>The contour whose issuer minted the token (its "iss" claim), or null.</summary>
    public static string? OfIdToken(string idToken)
    {
        var iss = Jwt.Claim(idToken, "iss")?.TrimEnd('/');
        if (string.IsNullOrEmpty(iss)) return null;
        return Brands.All.FirstOrDefault(b => string.Equals(b.Issuer, iss, StringComparison.OrdinalIgnoreCase))?.Contour;
    }
}
