// Stand-in for the maker's localization kit (Garvora.UI.Localization): the interface language of
// the program (a BCP 47 tag), its culture, and the languages the registered string tables ship.
using System.Globalization;

namespace Garvora.UI.Localization;

public static class GarvoraLanguage
{
    private static string? _current;

    /// <summary>The language of the operating system's interface.</summary>
    public static string System => CultureInfo.InstalledUICulture.Name is { Length: > 0 } n ? n : "en";

    /// <summary>The interface language; setting it to another tag raises <see cref="Changed"/>.</summary>
    public static string Current
    {
        get => _current ?? System;
        set
        {
            var tag = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (string.Equals(tag, _current, StringComparison.OrdinalIgnoreCase)) return;
            _current = tag;
            var culture = Culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>The culture of the current language.</summary>
    public static CultureInfo Culture => CultureOf(Current);

    public static event EventHandler? Changed;

    /// <summary>The culture for a tag; the invariant culture for a tag .NET does not know.</summary>
    public static CultureInfo CultureOf(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return CultureInfo.InvariantCulture;
        try { return CultureInfo.GetCultureInfo(tag); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    /// <summary>Whether the language is written right to left.</summary>
    public static bool IsRightToLeft(string? tag) => CultureOf(tag).TextInfo.IsRightToLeft;

    /// <summary>The language for a tag, matched on the whole tag first and then on its language code.</summary>
    public static GarvoraLanguageInfo? Of(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;
        var all = GarvoraLanguages.All;
        return all.FirstOrDefault(l => string.Equals(l.Tag, tag, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(l => string.Equals(l.Code, CultureOf(tag).TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>One interface language: its tag, its language code and its name in that language.</summary>
public sealed record GarvoraLanguageInfo(string Tag, string Code, string Name)
{
    public static GarvoraLanguageInfo From(string tag)
    {
        var c = GarvoraLanguage.CultureOf(tag);
        var name = c.Equals(CultureInfo.InvariantCulture) ? tag : c.NativeName;
        var code = c.Equals(CultureInfo.InvariantCulture) ? tag.Split('-')[0] : c.TwoLetterISOLanguageName;
        return new GarvoraLanguageInfo(tag, code, name);
    }
}

/// <summary>The interface languages: those the registered string tables have texts for.</summary>
public static class GarvoraLanguages
{
    private static IReadOnlyList<GarvoraLanguageInfo>? _all;

    public static IReadOnlyList<GarvoraLanguageInfo> All => _all ??= Build();

    internal static void Reset() => _all = null;

    private static IReadOnlyList<GarvoraLanguageInfo> Build() =>
        GarvoraStrings.Tables
            .SelectMany(t => t.Languages())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(GarvoraLanguageInfo.From)
            .ToList();
}
