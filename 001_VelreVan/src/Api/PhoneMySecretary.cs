/*
 * Record of a secretary step: its stage string, whether a return is allowed, and an optional
 * summary.
 */
namespace VelreVan.Api;

public sealed record PhoneMySecretary(
    string Stage,
    bool CanReturn = false,
    string? Summary = null)
{
    /// <summary>
    /// Matching is ordinal, so it is case-sensitive; the set holds just the three constants below.
    /// </summary>
    public static readonly IReadOnlySet<string> Stages =
        new HashSet<string>(StringComparer.Ordinal)
        {
            Announce, Offer, Connected,
        };
    public const string Announce  = "announce";
    public const string Offer     = "offer";
    public const string Connected = "connected";
}
