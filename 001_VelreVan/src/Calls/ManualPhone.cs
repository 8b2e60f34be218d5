using System.Text;

namespace VelreVan.Calls;

/// <summary>
/// Validation and memory rules for the free-typed number. This only keeps the
/// phone from dialling nonsense.
/// </summary>
public static class ManualPhone
{
    public const int RecentMax = 3;

    /// <summary>
    /// A number the call endpoint would accept, cleaned for display and dialling,
    /// or null. An optional +, at most fifteen digits, separators (spaces, dashes,
    /// dots, slashes, parentheses) dropped on the way in. Letters are rejected
    /// rather than guessed at.
    /// </summary>
    public static string? Clean(string? raw)
    {
        // Null and whitespace-only input both end as empty and return null.
        var trimmed = (raw ?? "").Trim();
        if (trimmed.Length == 0) return null;
        // Only a leading plus counts; a plus anywhere later falls to the letter branch and rejects
        // the whole entry.
        var plus = trimmed[0] == '+';
        var body = new StringBuilder();
        foreach (var c in plus ? trimmed[1..] : trimmed)
        {
            // A no-break space is accepted as a separator, as pasted numbers can carry one.
            if (c >= '0' && c <= '9') body.Append(c);
            else if (c is ' ' or '-' or '.' or '/' or '(' or ')' or '\u00a0') { }
            else return null;
        }
        // The fifteen-digit cap counts digits only, so "+" plus 15 digits is accepted.
        if (body.Length > 15) return null;
        var phone = (plus ? "+" : "") + body;
        // The cleaned form must also pass the external-number check, so a well-formed short number
        // can still be null.
        return CallVia.IsExternal(phone) ? phone : null;
    }

    /// <summary>Whether a raw entry looks dialable.</summary>
    public static bool Valid(string? raw) => Clean(raw) is not null;

    /// <summary>Last four digits — the only part worth reading aloud (screen narration).</summary>
    public static string Last4(string phone)
    {
        var d = Digits(phone);
        // Fewer than four digits come back whole; an entry with no digits gives an empty string.
        return d.Length > 4 ? d[^4..] : d;
    }

    /// <summary>Same number despite different spellings: equal digit tails win ("3175550123" == "+13175550123").</summary>
    public static bool Same(string a, string b)
    {
        var x = Digits(a);
        var y = Digits(b);
        // Two digit-less entries would compare equal as empty strings, so they are never the same.
        if (x.Length == 0 || y.Length == 0) return false;
        if (x == y) return true;
        // Ten-digit tails bridge a country prefix: "3175550123" matches "+13175550123"; shorter
        // numbers must match exactly.
        return x.Length >= 10 && y.Length >= 10 && x[^10..] == y[^10..];
    }

    /// <summary>"…0123" — what a recent entry shows.</summary>
    public static string Masked(string phone) => "…" + Last4(phone);

    // ---- the remembered list: newest first, deduplicated, ≤ RecentMax ----

    /// <summary>The list after dialling <paramref name="phone"/>; an invalid number leaves it alone.</summary>
    public static IReadOnlyList<string> Remember(IEnumerable<string> recent, string phone)
    {
        var p = Clean(phone);
        // The existing list is still trimmed to RecentMax, so a rejected entry never grows it.
        if (p is null) return recent.Take(RecentMax).ToList();
        // Duplicates are dropped by exact digits, not by Same, so "+1" and bare ten-digit
        // spellings both stay; the new number goes first.
        return new[] { p }.Concat(recent.Where(r => Digits(r) != Digits(p))).Take(RecentMax).ToList();
    }

    /// <summary>The list without one number (right-to-erasure, per entry).</summary>
    public static IReadOnlyList<string> Forget(IEnumerable<string> recent, string phone) =>
        recent.Where(r => Digits(r) != Digits(phone)).ToList();

    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());
}
