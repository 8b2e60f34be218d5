using Garvora.Core.Config;
using VelreVan.Manage;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelreVan.Order;

/// <summary>
/// <see cref="CheckoutReturnLink"/>: the verified brand-return callback.
/// </summary>
/// <param name="OrderId">The attempt this return claims to settle.</param>
/// <param name="PaymentId">The provider revalidation handle. Absent only on <c>cancel</c>, where nothing was paid.</param>
/// <param name="Result"><c>success</c> or <c>cancel</c>; a vendor result word is <c>null</c> and never recorded raw.</param>
/// <param name="State">The per-checkout binding, when the adapter could round-trip one.</param>
public sealed partial record CheckoutReturnLink(string OrderId, string? PaymentId, string? Result, string? State)
{
    // --- Wire shape of the two host URLs that return to the app ----------
    public const string Path = "/phone/app-return";
    public const string ProtocolHost = "app-return";

    /// <summary>A parsed return URL, or <c>null</c> for anything that is not one of ours.</summary>
    /// <param name="raw">The inbound URL, or <c>null</c>.</param>
    /// <param name="hosts">The HTTPS hosts allowed to return here. Injectable so a test cannot drift from <see cref="Garvora.Core.Config.Brands"/>.</param>
    /// <param name="scheme">The private protocol scheme, without the colon.</param>
    public static CheckoutReturnLink? Parse(string? raw, IReadOnlySet<string>? hosts = null, string scheme = "garvora-phone")
    {
        var text = raw?.Trim();
        // Surrounding whitespace is trimmed before the 2048-character cap is checked, so a blank
        // URL returns null.
        if (string.IsNullOrEmpty(text) || text.Length > 2048)
        {
            return null;
        }

        string query;
        var protocol = scheme + ":";
        // The two wire shapes the product documents.
        if (text.StartsWith(protocol, StringComparison.OrdinalIgnoreCase))
        {
            var afterScheme = text[protocol.Length..].TrimStart('/');
            var mark = afterScheme.IndexOf('?');
            // A URL with no query is rejected. The host matches case-insensitively and may carry a
            // trailing slash.
            if (mark < 0 || !string.Equals(afterScheme[..mark].TrimEnd('/'), ProtocolHost, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            query = afterScheme[(mark + 1)..];
        }
        else if (Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            // No userinfo, default port, HTTPS. A confirmation URL that differs from
            // its fetched success URL on the port is a different origin entirely.
            if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || !uri.IsDefaultPort)
            {
                return null;
            }
            // The host is lowercased and the set is compared as given, so an injected set must
            // hold lowercase hosts.
            if (!(hosts ?? BrandHosts).Contains(uri.Host.ToLowerInvariant()))
            {
                return null;
            }
            // The path compares case-sensitively, but a trailing slash is tolerated.
            if (uri.AbsolutePath.TrimEnd('/') != Path)
            {
                return null;
            }
            query = uri.Query.TrimStart('?');
        }
        else
        {
            return null;
        }

        if (string.IsNullOrEmpty(query))
        {
            return null;
        }

        var parameters = Query(query);
        // Only the order id is mandatory. A payment id or state that fails its pattern becomes
        // null rather than rejecting the link.
        if (!parameters.TryGetValue("order", out var orderId) || !IdRe().IsMatch(orderId))
        {
            return null;
        }
        var paymentId = parameters.TryGetValue("payment", out var p) && IdRe().IsMatch(p) ? p : null;
        // Any value outside the documented pair is an unknown result, not a rejection:
        // the backend is the party that decides what those vendors said. Recording the
        // raw word would let a payment-state name into analytics.
        var result = parameters.TryGetValue("result", out var r) && (r == "success" || r == "cancel") ? r : null;
        // State uses the checkout's own wire shape, so a value the app minted always passes here.
        var state = parameters.TryGetValue("state", out var s) && CheckoutAttempt.StateRe.IsMatch(s) ? s : null;
        return new CheckoutReturnLink(orderId, paymentId, result, state);
    }

    /// <summary>
    /// A brand whose admin base is not an absolute URI contributes no host.
    /// </summary>
    public static IReadOnlySet<string> BrandHosts { get; } =
        Brands.All.Select(b => Uri.TryCreate(b.AdminWebBase, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : null)
            .OfType<string>().ToHashSet(StringComparer.Ordinal);

    /// <summary>The documented <c>+</c>-as-space form plus ordinary percent-encoding.</summary>
    private static Dictionary<string, string> Query(string raw)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var piece in raw.Split('&'))
        {
            var at = piece.IndexOf('=');
            // A piece with no '=' or an empty name is skipped.
            if (at > 0)
            {
                string name;
                string value;
                try
                {
                    // '+' becomes a space before unescaping, so a literal plus must arrive as %2B:
                    // "a+b%2Bc" decodes to "a b+c".
                    name = Uri.UnescapeDataString(piece[..at].Replace('+', ' '));
                    value = Uri.UnescapeDataString(piece[(at + 1)..].Replace('+', ' '));
                }
                catch (UriFormatException)
                {
                    continue; // a malformed escape, not a whole-link rejection
                }
                // Names are compared after decoding, and the first occurrence wins, so "order"
                // followed by "ord%65r" keeps the first value.
                result.TryAdd(name, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Unlike the state pattern, ids allow no '.' or '~'.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdRe();
}
