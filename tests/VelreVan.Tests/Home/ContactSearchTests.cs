using System.Globalization;
using VelreVan.Api;
using VelreVan.Contacts;

namespace VelreVan.Tests.Home;

/// <summary>The contacts search across colleagues, my contacts and the address book, and the
/// favourite colleagues' order, as ContactsView and ColleagueOrderUi call them.</summary>
public class ContactSearchTests
{
    /// <summary>
    /// Entry 100 is the user, and the search must never return it, even though "Anna" matches.
    /// </summary>
    private static readonly PhoneDirectory Dir = new([
        new("100", PhoneDirectoryEntry.KindPerson, "Anna Self", "online", Me: true),
        new("101", PhoneDirectoryEntry.KindPerson, "Boris", "online"),
        new("102", PhoneDirectoryEntry.KindPerson, "Anna Petrova", "away"),
        new("103", PhoneDirectoryEntry.KindPerson, "Vera", "online"),
    ]);

    private static readonly IReadOnlyList<SearchItem> Mine =
        [new MyContact("c1", "Anna's client", "+7 916 123-45-67").SearchItem()];

    /// <summary>
    /// "ANNA" in capitals still matches the query "anna".
    /// </summary>
    private static readonly IReadOnlyList<SearchItem> Book = [new("book:1", "ANNA at home", ["8 (916) 555-00-11"])];

    private static IReadOnlyList<OtherSourceHit> Search(string q, ContactSource tab, PhoneBookAccess access, int limit = ContactSearch.Limit) =>
        ContactSearch.OtherSources(q, tab, ContactSearch.Colleagues(Dir), Mine,
            ContactSources.BookSearchable(access) ? Book : null, limit);

    [Fact]
    public void Other_sources_skip_the_open_tab_myself_and_a_book_not_allowed()
    {
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture keeps case folding the same on every machine, and finally puts the
        // old culture back.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { OtherSourcesUnderCurrentCulture(); } finally { CultureInfo.CurrentCulture = culture; }
    }

    private static void OtherSourcesUnderCurrentCulture()
    {
        // A refused address book still has its tab but is not searched.
        Assert.Equal([ContactSource.Colleagues, ContactSource.Mine, ContactSource.Phone], ContactSources.Tabs(PhoneBookAccess.Denied));
        // An unavailable address book drops the Phone tab altogether.
        Assert.Equal([ContactSource.Colleagues, ContactSource.Mine], ContactSources.Tabs(PhoneBookAccess.Unavailable));
        var denied = Search("anna", ContactSource.Mine, PhoneBookAccess.Denied);
        // The Mine tab is open, so only colleague 102 is left; "Anna Self" is the user, and the
        // denied book is skipped.
        Assert.Equal([(ContactSource.Colleagues, "col:102")], denied.Select(h => (h.Source, h.Item.Key)));

        var allowed = Search("anna", ContactSource.Colleagues, PhoneBookAccess.Allowed);
        // The Colleagues tab is open, so 102 is skipped. Mine comes before Phone.
        Assert.Equal([(ContactSource.Mine, "mine:c1"), (ContactSource.Phone, "book:1")], allowed.Select(h => (h.Source, h.Item.Key)));
    }

    [Fact]
    public void Digits_match_across_formatting_and_earlier_sources_take_the_slots_first()
    {
        // "(916) 123" finds "+7 916 123-45-67"; "916" alone is a raw substring of both numbers.
        Assert.Equal(["mine:c1"], Search("(916) 123", ContactSource.Colleagues, PhoneBookAccess.Allowed).Select(h => h.Item.Key));
        // With one slot, Mine ranks ahead of the book and takes it.
        Assert.Equal(["mine:c1"], Search("916", ContactSource.Colleagues, PhoneBookAccess.Allowed, limit: 1).Select(h => h.Item.Key));
        // A query of only whitespace finds nothing.
        Assert.Empty(Search("  ", ContactSource.Colleagues, PhoneBookAccess.Allowed));
    }

    [Fact]
    public void Favourites_follow_the_saved_order_and_a_step_moves_one_place()
    {
        var colleagues = Dir.Items.Where(d => !d.Me).ToList();
        // Moving by -5 from place 1 stops at the front. The unknown "999" keeps its place.
        var saved = ColleagueOrder.MoveBy(["101", "103", "999"], "103", -5);
        Assert.Equal(["103", "101", "999"], saved);

        // Only extensions marked as favourites are returned, in saved order. "999" has no
        // colleague and is dropped.
        var favs = ColleagueOrder.Favorites(saved, ["101", "103"], colleagues, d => d.Extension);
        Assert.Equal(["103", "101"], favs.Select(d => d.Extension));
        Assert.Equal(["103"], ColleagueOrder.Favorites(saved, ["101", "103"], colleagues, d => d.Extension, limit: 1).Select(d => d.Extension));
        // Arrange puts the saved order first and then the remaining colleague, 102.
        Assert.Equal(["103", "101", "102"], ColleagueOrder.Arrange(saved, colleagues, d => d.Extension).Select(d => d.Extension));
    }
}
