/*
 * Decides whether a search item matches a typed query, and gathers a few matches from the contact
 * sources other than the active tab. OtherSources runs Matches over each list in turn, and
 * Colleagues turns a phone directory into search items with a "col:" id, leaving out the user's
 * own entry.
 */
using System.Globalization;
using VelreVan.Api;

namespace VelreVan.Contacts;

/// <summary>The local personal and company (phone-book) contact searches.</summary>
public static class ContactSearch
{
    public const int Limit = 3;
    private const int NumberDigits = 3;

    public static bool Matches(string query, SearchItem item)
    {
        var q = query.Trim().ToLower(CultureInfo.CurrentCulture);
        if (q.Length == 0) return false;
        if (item.Name.ToLower(CultureInfo.CurrentCulture).Contains(q, StringComparison.Ordinal)) return true;
        if (item.Numbers.Any(n => n.Contains(q, StringComparison.Ordinal))) return true;
        // Name and raw numbers are matched by substring first. The digit fallback needs at least
        // three digits and a query made only of digits, spaces and +-(): "912-34" becomes "91234"
        // and matches a number whose digits are "7912345".
        var digits = MyContacts.Digits(q);
        return digits.Length >= NumberDigits
            && q.All(c => char.IsAsciiDigit(c) || "+ -()".Contains(c))
            && item.Numbers.Any(n => MyContacts.Digits(n).Contains(digits, StringComparison.Ordinal));
    }

    /// <summary>The other sources that also hold the query, for the "also here" hint.</summary>
    public static IReadOnlyList<OtherSourceHit> OtherSources(
        string query, ContactSource current,
        IReadOnlyList<SearchItem> colleagues, IReadOnlyList<SearchItem> mine, IReadOnlyList<SearchItem> phone, int limit = Limit)
    {
        var hits = new List<OtherSourceHit>();
        if (string.IsNullOrWhiteSpace(query)) return hits;
        foreach (var (source, items) in new (ContactSource, IReadOnlyList<SearchItem>?)[]
                 { (ContactSource.Colleagues, colleagues), (ContactSource.Mine, mine), (ContactSource.Phone, phone) })
        {
            if (source == current || items is null) continue;
            foreach (var item in items)
            {
                // This is checked before each item, so at most limit hits come back, in
                // Colleagues, Mine, Phone order, and a limit of 0 gives none.
                if (hits.Count >= limit) return hits;
                if (Matches(query, item)) hits.Add(new OtherSourceHit(source, item));
            }
        }
        return hits;
    }

    public static IReadOnlyList<SearchItem> Colleagues(PhoneDirectory? dir) =>
        dir?.Items.Where(e => !e.Me).Select(e => new SearchItem("col:" + e.Extension, e.Name, [e.Extension])).ToList() ?? [];
}
