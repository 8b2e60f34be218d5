using System.Globalization;

namespace VelreVan.Calls;

/// <summary>Запись разговора: какие строки показать о правилах записи — одни
/// правила для всех клиентов.</summary>
public static class RecordSheet
{
    /// <summary>Длительность сигнала в секундах, если политика её не задаёт.</summary>
    public const int DefaultBeepSec = 15;

    /// <summary>Способ оповещения о записи по его коду. Пусто или неизвестно — голос.</summary>
    public static RecordNotice NoticeOf(string? raw) => raw switch
    {
        "screen" or "none" => RecordNotice.Screen,
        "voice" => RecordNotice.Voice,
        "beep" => RecordNotice.Beep,
        "consent" => RecordNotice.Consent,
        _ => RecordNotice.Voice,
    };

    /// <summary>Юрисдикция по коду: «US-CA» → «{имя страны} (CA)», несколько кодов
    /// через «+» — через запятую. Короче двух знаков или пусто — <c>null</c>.</summary>
    public static string? Jurisdiction(string? code, Func<string, string?> regionName)
    {
        // The code is trimmed and upper-cased before the length check, so " us " becomes "US".
        var s = code?.Trim().ToUpperInvariant();
        if (s is null || s.Length < 2) return null;
        var seen = new List<string>();
        // Parts shorter than two characters are dropped, and duplicates are removed after
        // upper-casing. Example: "us-ca+US-CA+de" gives "{name of US} (CA), {name of DE}".
        foreach (var one in s.Split('+').Select(p => p.Trim()).Where(p => p.Length >= 2).Distinct())
        {
            var sep = one.IndexOf('-');                   // страна до дефиса, регион после
            var basic = sep > 0 ? one[..sep] : one;
            // When no name is found, the code itself is shown.
            basic = regionName(basic) ?? basic;
            // A trailing hyphen, as in "US-", gives the country alone; a leading hyphen means the
            // whole part is looked up as a name.
            seen.Add(sep > 0 && sep < one.Length - 1 ? $"{basic} ({one[(sep + 1)..]})" : basic);
        }
        return seen.Count > 0 ? string.Join(", ", seen) : null;
    }

    /// <summary>Строки о записи: юрисдикция, способ оповещения и, если известно,
    /// дата, на которую сверены правила.</summary>
    public static IReadOnlyList<PhoneText> Lines(
        Api.PhoneRecordPolicy policy, Func<string, string?> regionName,
        Func<string, string>? date = null)
    {
        var lines = new List<PhoneText>();
        var law = Jurisdiction(policy.Law?.Country, regionName);
        // The law line appears only when the country code yields at least one entry.
        if (law is not null) lines.Add(PhoneText.Of("RecordLawCountry", ("country", law)));
        lines.Add(RecordSheet.NoticeOf(policy.Notice) switch
        {
            RecordNotice.Screen => PhoneText.Of("RecordNoticeScreen"),
            RecordNotice.Voice => PhoneText.Of("RecordNoticeVoice"),
            RecordNotice.Beep => PhoneText.Of("RecordNoticeBeep",
                ("sec", (policy.BeepSec > 0 ? policy.BeepSec : DefaultBeepSec).ToString(CultureInfo.InvariantCulture))),
            _ => PhoneText.Of("RecordNoticeConsent"),
        });
        switch (policy.Law)
        {
            // Known set to false takes precedence over AsOf. An empty AsOf adds no line, and
            // without a formatter the date is shown as given.
            case { Known: false }: lines.Add(PhoneText.Of("RecordLawUnknown")); break;
            case { AsOf: { Length: not 0 } asOf }:
                lines.Add(PhoneText.Of("RecordLawAsOf", ("date", (date ?? (d => d))(asOf))));
                break;
            default: break;
        }
        return lines;
    }
}
