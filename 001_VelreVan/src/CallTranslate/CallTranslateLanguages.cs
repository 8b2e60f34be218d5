/*
 * Holds the fixed list of languages for call translation, plus two lookups over it. ByCode
 * resolves a language code or alias. ForUiLocale maps a locale tag, including POSIX forms such as
 * zh_TW.UTF-8, to the closest listed language. To do that, ForUiLocale asks UiCandidates for
 * normalised keys from most to least specific and tries each against the UI-tag index. Both
 * indexes are built from All when the class is first used, so within each index every key must be
 * unique ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.CallTranslate;

/// <summary>The languages the realtime call-translate model supports.</summary>
public static class CallTranslateLanguages
{
    public const string Model = "gemini-3.5-live-translate-preview";

    /// <summary>Looks up a language by its code or an alias, ignoring case and surrounding whitespace.</summary>
    public static Language? ByCode(string? code)
        => string.IsNullOrWhiteSpace(code) ? null : ByKey.GetValueOrDefault(code.Trim().ToLowerInvariant());

    /// <summary>
    /// Returns lowercased lookup keys built from a locale tag, most specific first. For example,
    /// "zh-Hant-HK" gives zh-hant, zh-hk, zh, and "es-419" gives es-419, es.
    /// </summary>
    public static IReadOnlyList<string> UiCandidates(string? tag)
    {
        // Language-script first, then language-region, then the bare language.
        var parts = (tag ?? "").Trim().Split('.', '@')[0].Replace('_', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
        // A null, empty or whitespace-only tag leaves no parts, so the caller gets no candidates
        // and ForUiLocale returns null.
        if (parts.Length == 0)
            return [];
        var lang = parts[0].ToLowerInvariant();
        var script = "";
        var region = "";
        foreach (var p in parts.Skip(1))
            switch (p)
            {
                // A four-letter alphabetic subtag is taken as the script, but only the first one
                // found. Subtags matching no case, such as variants, are ignored.
                case { Length: 4 } when script.Length == 0 && p.All(char.IsLetter):
                    script = p;
                    break;
                // Both labels share one body: a region is either two letters or three digits, and
                // only the first qualifying subtag is kept.
                case { Length: 2 } when region.Length == 0 && p.All(char.IsLetter):
                case { Length: 3 } when region.Length == 0 && p.All(char.IsDigit):
                    region = p;
                    break;
            }
        List<string> ordered = [];
        if (script.Length > 0)
            ordered.Add($"{lang}-{script}".ToLowerInvariant());
        if (region.Length > 0)
            ordered.Add($"{lang}-{region}".ToLowerInvariant());
        // The bare language always comes last as the fallback. So "sr-Latn-RS" tries sr-latn and
        // sr-rs, which are not listed, and then matches "sr".
        ordered.Add(lang);
        return ordered;
    }

    public static Language? ForUiLocale(string? tag)
    {
        // The first candidate found wins. For example, "zh_TW" tries zh-tw first and returns
        // Traditional Chinese before the bare "zh", which would give Simplified.
        foreach (var candidate in UiCandidates(tag))
            if (ByUi.TryGetValue(candidate, out var hit))
                return hit;
        return null;
    }

    /// <summary>
    /// Ui holds the locale tags that select this language in ForUiLocale, while Code and Aliases
    /// are the keys for ByCode. Group is set only on entries that share a base language, such as
    /// the two Chinese and two Portuguese entries.
    /// </summary>
    public sealed record Language(string Code,
        string NameEn,
        string SelfName,
        double SpeakersM,
        string[] Ui,
        string[] Aliases,
        string? Group);

    /// <summary>
    /// Entries appear in non-increasing SpeakersM order. Bare "zh" and "pt" sit in the Ui lists of
    /// Simplified Chinese and Brazilian Portuguese, so a tag with no script or region falls to
    /// those.
    /// </summary>
    public static readonly IReadOnlyList<Language> All =
    [
        new("en", "English", "English", 1493, ["en"], [], null),
        new("zh-Hans", "Chinese (Simplified)", "简体中文", 1183, ["zh", "zh-Hans", "zh-CN", "zh-SG", "zh-MY"], [], "zh"),
        new("zh-Hant", "Chinese (Traditional)", "繁體中文", 1183, ["zh-Hant", "zh-TW", "zh-HK", "zh-MO"], [], "zh"),
        new("hi", "Hindi", "हिन्दी", 611.2, ["hi"], [], null),
        new("es", "Spanish", "Español", 561.3, ["es"], [], null),
        new("ar", "Arabic", "العربية", 334.9, ["ar"], [], null),
        new("fr", "French", "Français", 333.5, ["fr"], [], null),
        new("bn", "Bengali", "বাংলা", 274.4, ["bn"], [], null),
        new("pt-BR", "Portuguese (Brazil)", "Português (Brasil)", 269.4, ["pt", "pt-BR"], [], "pt"),
        new("pt-PT", "Portuguese (Portugal)", "Português (Portugal)", 269.4,
            ["pt-PT", "pt-AO", "pt-MZ", "pt-CV", "pt-GW", "pt-ST", "pt-TL", "pt-MO", "pt-LU", "pt-CH", "pt-GQ"], [], "pt"),
        new("id", "Indonesian", "Bahasa Indonesia", 254.8, ["id", "in"], [], null),
        new("ur", "Urdu", "اردو", 246, ["ur"], [], null),
        new("ru", "Russian", "Русский", 210.3, ["ru"], [], null),
        new("de", "German", "Deutsch", 133.4, ["de"], [], null),
        new("sw", "Swahili", "Kiswahili", 127.3, ["sw"], [], null),
        new("pa", "Punjabi", "ਪੰਜਾਬੀ", 127, ["pa"], [], null),
        new("ja", "Japanese", "日本語", 125.7, ["ja"], [], null),
        new("fa", "Persian", "فارسی", 115.9, ["fa"], [], null),
        new("mr", "Marathi", "मराठी", 99.2, ["mr"], [], null),
        new("vi", "Vietnamese", "Tiếng Việt", 97.1, ["vi"], [], null),
        new("te", "Telugu", "తెలుగు", 95.9, ["te"], [], null),
        new("ha", "Hausa", "Hausa", 94.5, ["ha"], [], null),
        new("tr", "Turkish", "Türkçe", 93.7, ["tr"], [], null),
        new("fil", "Filipino", "Filipino", 87.1, ["fil", "tl"], [], null),
        new("ta", "Tamil", "தமிழ்", 86.4, ["ta"], [], null),
        new("ko", "Korean", "한국어", 82.2, ["ko"], [], null),
        new("am", "Amharic", "አማርኛ", 78, ["am"], [], null),
        new("th", "Thai", "ไทย", 71.4, ["th"], [], null),
        new("jv", "Javanese", "Basa Jawa", 69.2, ["jv"], [], null),
        new("it", "Italian", "Italiano", 65.6, ["it"], [], null),
        new("gu", "Gujarati", "ગુજરાતી", 62.5, ["gu"], [], null),
        new("kn", "Kannada", "ಕನ್ನಡ", 58.7, ["kn"], [], null),
        new("pl", "Polish", "Polski", 45.5, ["pl"], [], null),
        new("my", "Burmese (Myanmar)", "မြန်မာ", 44.5, ["my"], [], null),
        new("ml", "Malayalam", "മലയാളം", 38.7, ["ml"], [], null),
        new("sd", "Sindhi", "سنڌي", 36.9, ["sd"], [], null),
        new("su", "Sundanese", "Basa Sunda", 35.5, ["su"], [], null),
        new("ne", "Nepali", "नेपाली", 33.2, ["ne"], [], null),
        new("uz", "Uzbek", "Oʻzbekcha", 31.4, ["uz"], [], null),
        new("uk", "Ukrainian", "Українська", 30.8, ["uk"], [], null),
        new("ms", "Malay", "Bahasa Melayu", 29.5, ["ms"], [], null),
        new("zu", "Zulu", "isiZulu", 27.8, ["zu"], [], null),
        new("nl", "Dutch", "Nederlands", 25.4, ["nl"], [], null),
        new("az", "Azerbaijani", "Azərbaycan dili", 23.6, ["az"], [], null),
        new("ro", "Romanian", "Română", 23.2, ["ro"], [], null),
        new("si", "Sinhala", "සිංහල", 20.4, ["si"], [], null),
        new("km", "Khmer", "ខ្មែរ", 20.3, ["km"], [], null),
        new("kk", "Kazakh", "Қазақ тілі", 20.2, ["kk"], [], null),
        new("af", "Afrikaans", "Afrikaans", 18.1, ["af"], [], null),
        new("rw", "Kinyarwanda", "Ikinyarwanda", 15.3, ["rw"], [], null),
        new("el", "Greek", "Ελληνικά", 13.2, ["el"], [], null),
        new("hu", "Hungarian", "Magyar", 12.8, ["hu"], [], null),
        new("cs", "Czech", "Čeština", 12.2, ["cs"], [], null),
        new("sv", "Swedish", "Svenska", 11.5, ["sv"], [], null),
        new("he", "Hebrew", "עברית", 10.5, ["he", "iw"], [], null),
        new("ak", "Akan", "Akan", 10.1, ["ak"], [], null),
        new("ca", "Catalan", "Català", 9.3, ["ca"], [], null),
        new("sr", "Serbian", "Српски", 8.7, ["sr"], [], null),
        new("bg", "Bulgarian", "Български", 7.5, ["bg"], [], null),
        new("sq", "Albanian", "Shqip", 7.5, ["sq"], [], null),
        new("sk", "Slovak", "Slovenčina", 6.7, ["sk"], [], null),
        new("hr", "Croatian", "Hrvatski", 6, ["hr"], [], null),
        new("da", "Danish", "Dansk", 5.8, ["da"], [], null),
        new("fi", "Finnish", "Suomi", 5.6, ["fi"], [], null),
        new("nb", "Norwegian", "Norsk", 5.5, ["nb", "no", "nn"], ["no"], null),
        new("hy", "Armenian", "Հայերեն", 5.3, ["hy"], [], null),
        new("be", "Belarusian", "Беларуская", 5.2, ["be"], [], null),
        new("mn", "Mongolian", "Монгол", 5, ["mn"], [], null),
        new("lo", "Lao", "ລາວ", 4.5, ["lo"], [], null),
        new("lt", "Lithuanian", "Lietuvių", 4, ["lt"], [], null),
        new("ka", "Georgian", "ქართული", 3.9, ["ka"], [], null),
        new("sl", "Slovenian", "Slovenščina", 2.5, ["sl"], [], null),
        new("gl", "Galician", "Galego", 2.4, ["gl"], [], null),
        new("mk", "Macedonian", "Македонски", 1.7, ["mk"], [], null),
        new("lv", "Latvian", "Latviešu", 1.5, ["lv"], [], null),
        new("et", "Estonian", "Eesti", 1.2, ["et"], [], null),
        new("eu", "Basque", "Euskara", 0.8, ["eu"], [], null),
        new("is", "Icelandic", "Íslenska", 0.4, ["is"], [], null)
    ];

    /// <summary>
    /// These indexes read All, so they must stay declared after it: static fields initialise in
    /// textual order, and moving one earlier would make All null here. ToDictionary throws on a
    /// repeated key, so a code or alias added twice would fail type initialisation.
    /// </summary>
    private static readonly Dictionary<string, Language> ByKey = All
        .SelectMany(l => new[] { l.Code }.Concat(l.Aliases).Select(c => (c.ToLowerInvariant(), l)))
        .ToDictionary(p => p.Item1, p => p.Item2);

    // Every UI locale tag, lowercased, mapped to its language.
    private static readonly Dictionary<string, Language> ByUi = All
        .SelectMany(l => l.Ui.Select(u => (u.ToLowerInvariant(), l)))
        .ToDictionary(p => p.Item1, p => p.Item2);
}
