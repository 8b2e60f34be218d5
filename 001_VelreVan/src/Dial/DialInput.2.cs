namespace VelreVan.Dial;

using System.Text.RegularExpressions;

/// What a dial field accepts: one rule shared by the field and the method
/// underneath it, not a taste the screens keep separately.
public static partial class DialInput
{
    const int Max = 64;

    // Spaces, no-break spaces, brackets and the punctuation between country,
    // city and subscriber, slashes — what a person copies off a page.
    [GeneratedRegex("[\\s\u00A0\\-().‐‑–/]")]
    private static partial Regex Formatting();

    [GeneratedRegex(@"^\+?[0-9*#]+$")]
    private static partial Regex Dialable();

    /// A paste is the first non-empty line, truncated. A tel: prefix is
    /// dropped, and a sip: URI is cut down to its user part.
    public static string FromPaste(string? raw)
    {
        string PhoneCore(string l) => l.Trim();
        // Trim also drops the carriage return of a CRLF line break. Null or blank input gives an
        // empty string.
        var s = ((raw ?? "").Split('\n').Select(PhoneCore).FirstOrDefault(l => l.Length > 0) ?? "");
        if (s.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
        else if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
        {
            s = s[4..];
            var at = s.IndexOf('@');
            // For example, "sip:+4912@host" leaves "+4912".
            if (at >= 0) s = s[..at];
        }
        // Text that is not dialable is kept, not rejected, and is still cut to Max characters.
        var d = DialableOf(s) ?? s;
        return d.Length <= Max ? d : d[..Max];
    }

    /// The form a value takes when it goes to the network, or null when the
    /// server would refuse it for shape. Separators are this form's visual
    /// grouping, not part of the number.
    public static string? DialableOf(string q)
    {
        // For example, "+1 (555) 010-0199" becomes "+15550100199". A plus anywhere but first makes
        // the value undialable.
        var n = Formatting().Replace((q ?? "").Trim(), "");
        return n.Length > 0 && Dialable().IsMatch(n) ? n : null;
    }

    /// What the field will silently rewrite the text to, for the label that
    /// shows it; null when nothing would change.
    public static string? WillDial(string q)
    {
        var n = DialableOf(q);
        // Also null when only surrounding whitespace differs.
        return n is not null && n != (q ?? "").Trim() ? n : null;
    }

    /// Whether the digits of a number contain those of a dialable query of
    /// at least two digits.
    public static bool NumberMatches(string? number, string q)
    {
        var d = new string((q ?? "").Where(char.IsAsciiDigit).ToArray());
        // Only ASCII digits are compared, so plus, star and hash are ignored.
        if (d.Length < 2 || DialableOf(q) is null || string.IsNullOrEmpty(number)) return false;
        return new string(number.Where(char.IsAsciiDigit).ToArray())
            .Contains(d, StringComparison.Ordinal);
    }
}
