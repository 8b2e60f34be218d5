using VelreVan.CallTranslate;

namespace VelreVan.Intercom;

/// <summary>
/// Языки дверного звонка — каталог перевода звонка. Приоритет источников
/// языка гостя: выбор гостя или оператора › детект по речи › дефолт точки.
/// </summary>
public static class IntercomLang
{
    public static IReadOnlyList<string> Catalog { get; } =
        [.. CallTranslateLanguages.All.Select(l => l.Code)];

    public const string Picked = "picked";
    public const string ByStaff = "by_staff";
    public const string Detected = "detected";
    public const string Default = "default";

    /// Код локали → код каталога: точное совпадение, иначе язык до дефиса.
    public static string? Match(string code, IReadOnlyList<string> known)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // " pt_BR" becomes "pt-br" before comparing.
        string c = code.Trim().Replace('_', '-').ToLowerInvariant();
        // Exact code first, then the input's base ("pt"), then the first catalog entry with the
        // same base, so the result depends on catalog order.
        return known.FirstOrDefault(k => k.Equals(c, StringComparison.OrdinalIgnoreCase))
               ?? known.FirstOrDefault(k => k.Equals(c.Split('-')[0], StringComparison.OrdinalIgnoreCase))
               ?? known.FirstOrDefault(k => k.Split('-')[0].Equals(c.Split('-')[0], StringComparison.OrdinalIgnoreCase));
    }

    /// Язык гостя для translate.token по приоритету источников.
    public static (string Lang, string Source)? GuestTarget(string? chosenLang,
        string? chosenSource, string? detected, string? pointDefault)
    {
        // A chosen language wins only when picked or set by staff; any other source falls through
        // to detection.
        if (chosenLang is { Length: > 0 } && chosenSource is Picked or ByStaff)
            return (chosenLang, chosenSource);
        if (detected is { Length: > 0 }) return (detected, Detected);
        if (pointDefault is { Length: > 0 }) return (pointDefault, Default);
        // Null when no source has a language.
        return null;
    }
}
