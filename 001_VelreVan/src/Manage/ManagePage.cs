using System.Text.RegularExpressions;

namespace VelreVan.Manage;

/// <summary>
/// A page on the manage domain, by its route name and its path. The route
/// names are the POST/Location contract — the same string on a form and as a
/// redirect's target. The path is only there to name a page by URL.
/// Order the way they go through.
/// </summary>
public sealed record ManagePage(
    string RouteId,
    string Purpose,
    Regex Path,
    bool Embedded)
{
    /// <summary>Setup, embedded.</summary>
    public static readonly ManagePage Setup = new(
        "phone.setup", "setup",
        new Regex(@"^/[A-Za-z-]{2,10}/phone/setup/?$", RegexOptions.CultureInvariant),
        Embedded: true);

    /// <summary>«My account», embedded.</summary>
    public static readonly ManagePage Manage = new(
        "phone.manage", "manage",
        new Regex(@"^/[A-Za-z-]{2,10}/phone/manage/?$", RegexOptions.CultureInvariant),
        Embedded: true);

    /// <summary>Checkout landing.</summary>
    public static readonly ManagePage Checkout = new(
        "phone.checkout", "checkout",
        new Regex(@"^/[A-Za-z-]{2,10}/phone/checkout/?$", RegexOptions.CultureInvariant),
        Embedded: false);

    /// <summary>Remove my account.</summary>
    public static readonly ManagePage AccountDelete = new(
        "account.delete", "account_delete",
        new Regex(@"^/[A-Za-z-]{2,10}/account/delete/?$", RegexOptions.CultureInvariant),
        Embedded: false);

    /// <summary>Every page on the domain.</summary>
    public static readonly IReadOnlyList<ManagePage> All =
    [
        Setup, Manage, Checkout, AccountDelete,
    ];
}
