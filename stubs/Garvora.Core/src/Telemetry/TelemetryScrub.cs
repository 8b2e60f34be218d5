// Stand-in for the maker's Garvora.Core library (not in the tree): scrubbing URLs before they are recorded.
using System.Text.RegularExpressions;

namespace Garvora.Core.Telemetry;

/// <summary>Turns a URL or path into a grouping key free of ids and personal data.</summary>
public static partial class TelemetryScrub
{
    /// <summary>
    /// The path alone (no scheme, host, query or fragment), with segments that are ids (numbers, phone numbers,
    /// GUIDs, long tokens) replaced by ":id" and e-mail addresses by ":email".
    /// </summary>
    public static string NormalizeUrl(string pathOrUrl)
    {
        var s = pathOrUrl ?? "";
        var scheme = s.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            var slash = s.IndexOf('/', scheme + 3);
            s = slash >= 0 ? s[slash..] : "/";
        }
        var cut = s.IndexOfAny(['?', '#']);
        if (cut >= 0) s = s[..cut];
        var parts = s.Split('/');
        for (var i = 0; i < parts.Length; i++)
        {
            var p = Uri.UnescapeDataString(parts[i]);
            if (p.Length == 0) continue;
            if (p.Contains('@')) parts[i] = ":email";
            else if (Id().IsMatch(p)) parts[i] = ":id";
        }
        return string.Join('/', parts);
    }

    // Numbers and phone numbers, GUIDs, and tokens of 16+ characters that mix digits into letters.
    [GeneratedRegex(@"^(\+?[0-9][0-9\-]*|[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}|(?=[A-Za-z0-9_\-]*[0-9])[A-Za-z0-9_\-]{16,})$")]
    private static partial Regex Id();
}
