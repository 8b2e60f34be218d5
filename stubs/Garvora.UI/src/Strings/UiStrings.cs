// Stand-in for the maker's WPF kit (Garvora.UI.Strings): the kit's own words, read from its string
// table. This stand-in ships no texts, so each reads as its key.
using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

public static class UiStrings
{
    public static readonly GarvoraStringTable Table = new(typeof(UiStrings).Assembly, "Garvora.UI.Strings.UiStrings", "ui");

    public static string Back => Table.Get(nameof(Back));
    public static string Cancel => Table.Get(nameof(Cancel));
    public static string Close => Table.Get(nameof(Close));
    public static string Loading => Table.Get(nameof(Loading));
    public static string More => Table.Get(nameof(More));
    public static string NothingFound => Table.Get(nameof(NothingFound));
    public static string Ok => Table.Get(nameof(Ok));
    public static string Refresh => Table.Get(nameof(Refresh));
    public static string Retry => Table.Get(nameof(Retry));
    public static string Search => Table.Get(nameof(Search));
}
