/*
 * Matches a typed query against contact entries and gathers matches from the contact lists the
 * user is not viewing. A match hits on the lowercased name, on the raw number text, or, for
 * number-like queries, on digits alone. OtherSources walks the lists in a fixed order up to a cap,
 * and Colleagues builds entries from the directory, leaving out the user's own entry.
 */
using VelreVan.Api;

namespace VelreVan.Contacts;

public sealed record SearchItem(string Key, string Name, IReadOnlyList<string> Numbers)
{
    public bool Equals(SearchItem? o) => o is not null && Key == o.Key && Name == o.Name
        && Numbers.SequenceEqual(o.Numbers);

    /// <summary>
    /// Only Key and Name are hashed, which stays consistent with Equals, because items that are
    /// equal always share both.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Key, Name);
}

public sealed record OtherSourceHit(ContactSource Source, SearchItem Item);

public static class ContactSearch
{
    public const int Limit = 3;
    private const int NumberDigits = 3;

    public static bool Matches(string query, SearchItem item)
    {
        // Only the query is trimmed; an empty or all-space query never matches anything.
        var q = query.Trim().ToLower(System.Globalization.CultureInfo.CurrentCulture);
        if (q.Length == 0)
        {
            return false;
        }

        if (item.Name.ToLower(System.Globalization.CultureInfo.CurrentCulture)
            .Contains(q, StringComparison.Ordinal))
        {
            return true;
        }
        if (item.Numbers.Any(n => n.Contains(q, StringComparison.Ordinal)))
        {
            return true;
        }

        // The digit-only path needs at least three digits and only digits, spaces, '+', '-' or
        // parentheses in the query, so "12" or "ab123" never reach it.
        var digits = MyContacts.Digits(q);
        return digits.Length >= NumberDigits && q.All(c => char.IsAsciiDigit(c) || "+ -()".Contains(c))
            && item.Numbers.Any(n => MyContacts.Digits(n).Contains(digits, StringComparison.Ordinal));
    }

    public static IReadOnlyList<OtherSourceHit> OtherSources(string query,
        ContactSource current,
        IReadOnlyList<SearchItem>? colleagues,
        IReadOnlyList<SearchItem>? mine,
        IReadOnlyList<SearchItem>? phone,
        int limit = Limit)
    {
        var hits = new List<OtherSourceHit>();
        if (string.IsNullOrWhiteSpace(query))
        {
            return hits;
        }

        // This order sets which source fills the cap first: Colleagues, then Mine, then Phone.
        foreach (var (source, list) in new (ContactSource, IReadOnlyList<SearchItem>?)[]
        {
            (ContactSource.Colleagues, colleagues),
            (ContactSource.Mine, mine),
            (ContactSource.Phone, phone)
        })
        {
            if (source == current || list is null)
            {
                continue;
            }

            foreach (var it in list)
            {
                // Checked before each item, so at most limit hits come back; a limit of zero or
                // less returns none.
                if (hits.Count >= limit)
                {
                    return hits;
                }

                if (Matches(query, it))
                {
                    hits.Add(new OtherSourceHit(source, it));
                }
            }
        }
        return hits;
    }

    public static IReadOnlyList<SearchItem> Colleagues(PhoneDirectory? dir) =>
        dir?.Items.Where(e => !e.Me)
            .Select(e => new SearchItem("col:" + e.Extension, e.Name, [e.Extension]))
            .ToList() ?? [];
}
