namespace VelreVan.Intercom;

using System.Linq;
using VelreVan.CallTranslate;

/// <summary>Решение языка по сессии целиком.</summary>
public static class IntercomLang
{
    public const string Picked = "picked";
    public const string ByStaff = "by_staff";
    public const string Detected = "detected";
    public const string Default = "default";

    /// <summary>Код языка → запись из известных; null — подходящей нет.</summary>
    public static string? Match(string code, IReadOnlyList<string> known)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        string c = code.Trim().Replace('_', '-').ToLowerInvariant();
        // точно > по тегу-базе > база-к-базе.
        if (known.FirstOrDefault(k => k.Equals(c, StringComparison.OrdinalIgnoreCase)) is { } exact) return exact;
        // The match tries the exact tag, then the known base tag, then any known tag with the same
        // base. For example, "pt_BR" becomes "pt-br", then "pt", then "pt-PT" if that is all there
        // is.
        string b = c.Split('-')[0];
        return known.FirstOrDefault(k => k.Equals(b, StringComparison.OrdinalIgnoreCase))
            ?? known.FirstOrDefault(k => k.Split('-')[0].Equals(b, StringComparison.OrdinalIgnoreCase));
    }

    // Тот же каталог, что у callTranslate.
    public static IReadOnlyList<string> Catalog { get; } = [.. CallTranslateLanguages.All.Select(l => l.Code)];

    /// <summary>Выбор человека, иначе определённый язык, иначе язык точки по умолчанию; null — ничего нет.</summary>
    public static (string lang, string source)? GuestTarget(string? chosenLang, string? chosenSource, string? detected, string? pointDefault)
    {
        // A chosen language counts only with the source picked or by_staff. Any other source falls
        // through to the detected language.
        if (chosenLang is { Length: > 0 } && chosenSource is Picked or ByStaff) return (chosenLang, chosenSource);
        if (detected is { Length: > 0 }) return (detected, Detected);
        if (pointDefault is { Length: > 0 }) return (pointDefault, Default);
        return null;
    }
}
