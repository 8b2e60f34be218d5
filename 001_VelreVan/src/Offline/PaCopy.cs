using System;
using System.Collections.Generic;

namespace VelreVan.Offline;

/// <summary>
/// Banner copy: no key raises. Unknown key → the key itself (visible in support),
/// unknown language → en.
/// </summary>
public static class PaCopy
{
    // RAW_TEXT — a full sentence produced by the mechanical rendering of ICU MessageFormat
    // (shared/customer-texts.mjs, via __export.CopyRawTable). Sentences are NOT translated and
    // NOT split; script never joins the word pieces. The bundles hold the interpolated text — the
    // same bytes at runtime.
    private static readonly Dictionary<string, (string En, string Ru, string Ka)> T
        = new(StringComparer.Ordinal)
        {
            ["paSignIn"] = ("Sign in to continue", "Войдите, чтобы продолжить", "გასაგრძელებლად შედით სისტემაში"),
            ["paNeedOnline"] = ("Connect to the internet once to finish setting up this phone",
                "Подключитесь к интернету, чтобы завершить настройку телефона", "ტელეფონის დაყენების დასასრულებლად ერთხელ დაუკავშირდით ინტერნეტს"),
            ["paGrantExpired"] = ("Working without the cloud has expired. Calls resume once the cloud is reachable",
                "Срок работы без облака истёк. Звонки откроются после связи с облаком", "ღრუბლის გარეშე მუშაობის ვადა ამოიწურა. ზარები აღდგება ღრუბელთან კავშირის შემდეგ"),
            ["paNoConnection"] = ("No connection to the PBX or the cloud", "Нет связи ни с АТС, ни с облаком", "კავშირი არ არის არც სადგურთან, არც ღრუბელთან"),
            ["paPbxUnreachable"] = ("No connection to the PBX", "Нет связи с АТС", "სადგურთან კავშირი არ არის"),
            ["paAudioFailed"] = ("PBX connected, but audio isn't getting through", "АТС подключена, но звук не проходит", "სადგური დაკავშირებულია, მაგრამ ხმა ვერ გადის"),
            ["paCheckingAudio"] = ("PBX connected, checking audio", "АТС подключена, проверяем звук", "სადგური დაკავშირებულია, ვამოწმებთ ხმას"),
            ["paCloudDownPhoneWorks"] = ("Cloud unavailable. Telephony works", "Облако недоступно. Телефония работает", "ღრუბელი მიუწვდომელია. ტელეფონია მუშაობს"),
            ["paPushAtRisk"] = ("Incoming calls in the background may not arrive", "Фоновые входящие могут не прийти", "ფონურ რეჟიმში შემომავალი ზარები შეიძლება არ მოვიდეს"),
            ["paOfflineRemaining"] = ("Colleagues and call history without the cloud: {time} left", "Коллеги и журнал без облака: ещё {time}", "კოლეგები და ზარების ისტორია ღრუბლის გარეშე: დარჩა {time}"),
            ["paPrivilegedLocked"] = ("Wallboard, recordings and caller cards return once the cloud is reachable",
                "Пульт, записи и карточки звонящих — после связи с облаком", "პულტი, ჩანაწერები და აბონენტის ბარათები — ღრუბელთან კავშირის შემდეგ"),
            ["paDataStale"] = ("Colleagues and call history are out of date — connect to the cloud",
                "Список коллег и журнал устарели — нужна связь с облаком", "კოლეგების სია და ზარების ისტორია მოძველებულია — საჭიროა ღრუბელთან კავშირი"),
            ["paDataAge"] = ("Updated {age} ago", "Обновлено {age} назад", "განახლდა {age} წინ"),
        };

    /// <summary>
    /// Exposes the live key set of the table, in dictionary order.
    /// </summary>
    public static IReadOnlyCollection<string> Keys { get; } = T.Keys;

    /// <summary>
    /// Missing keys return the key itself rather than throwing, so a bad key shows up as raw text.
    /// </summary>
    public static string Get(string key, string? lang)
    {
        // Keys compare ordinally, so case must match exactly.
        if (!T.TryGetValue(key, out var t)) return key;
        // Only the primary subtag counts: "ru-RU", "ka_GE" and "RU" all select Russian; null,
        // empty or unknown tags fall back to English.
        return (lang ?? "en").Split('-', '_')[0].ToLowerInvariant() switch
        {
            "ru" => t.Ru,
            "ka" => t.Ka,
            _ => t.En,
        };
    }

    /// <summary>The three on-disk language strings in declared order (en, ru, ka) — for the
    /// renderer-builder's labels bundle ({lang}). Null for an unknown key.</summary>
    public static (string En, string Ru, string Ka)? Raw(string key)
        => T.TryGetValue(key, out var t) ? t : null;

    /// <summary>"2 h 14 min" — under an hour, whole minutes (at least 1).</summary>
    public static string Duration(TimeSpan left, string? lang)
    {
        // Unit labels follow the same language rule as Get.
        var (hu, mu) = (lang ?? "en").Split('-', '_')[0].ToLowerInvariant() switch
        {
            "ru" => ("ч", "мин"),
            "ka" => ("სთ", "წთ"),
            _ => ("h", "min"),
        };
        // A deadline already passed is clamped so the label never shows negative time.
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // Truncates: 2 h 59 min 59 s gives h = 2.
        var h = (int)left.TotalHours;
        // Under an hour minutes round up with a floor of 1, so 0 s gives "1 min" and 90 s gives "2
        // min"; from an hour on, minutes are the truncated remainder, e.g. 2 h 14 min 30 s gives
        // "2 h 14 min".
        return h <= 0 ? $"{Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))} {mu}" : $"{h} {hu} {left.Minutes} {mu}";
    }
}
