using System.Text.RegularExpressions;

namespace VelreVan.Core.Security;

/// <summary>
/// Scrubs credentials out of HTTP log output.
/// </summary>
internal static partial class HttpLogSanitizer
{
    // Replacements are targeted so the non-secret bits survive to help
    // debugging. Auth/cookie headers are collapsed wholesale; bodies and URL
    // queries are scanned for token/key/password patterns; bare Digest and
    // Bearer fragments are also hit in body text in case the header name
    // itself is unusual.

    private static readonly Regex AuthHeaderLine = AuthHeaderLineRegex();
    private static readonly Regex DigestFetchFragment = DigestFetchFragmentRegex();
    private static readonly Regex BearerFetchFragment = BearerFetchFragmentRegex();
    private static readonly Regex KeyValueSecret = KeyValueSecretRegex();
    private static readonly Regex DigestParam = DigestParamRegex();

    public static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        var output = AuthHeaderLine.Replace(text, "$1$2<redacted>");
        output = DigestFetchFragment.Replace(output, "Digest <redacted>");
        output = BearerFetchFragment.Replace(output, "$1 <redacted>");
        output = KeyValueSecret.Replace(output, "$1$2<redacted>");
        output = DigestParam.Replace(output, "$1=\"<redacted>\"");
        return output;
    }

    [GeneratedRegex(@"(?i)\b(proxy-authorization|authorization|www-authenticate|proxy-authenticate|cookie|set-cookie)(\s*:\s*)[^\r\n]*")]
    private static partial Regex AuthHeaderLineRegex();

    [GeneratedRegex(@"(?i)\bDigest\s+[^\r\n,;]+")]
    private static partial Regex DigestFetchFragmentRegex();

    [GeneratedRegex(@"(?i)\b(bearer|basic)\s+[A-Za-z0-9._~+/=-]{8,}")]
    private static partial Regex BearerFetchFragmentRegex();

    [GeneratedRegex(@"(?i)\b(password|passwd|pwd|ha1b?|secret|credential|token|id_?token|refresh_?token|access_?token|api_?key|pin)(""?\s*[=:]\s*""?)([^\s""',;&}<>]+)")]
    private static partial Regex KeyValueSecretRegex();

    [GeneratedRegex(@"(?i)\b(response|cnonce|nonce)=""[^""]*""")]
    private static partial Regex DigestParamRegex();
}
