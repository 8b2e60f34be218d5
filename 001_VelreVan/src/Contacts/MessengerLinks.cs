/*
 * Builds messenger chat links from a phone number. Digits turns a number into international
 * digits, and HomeCode supplies the caller's country code for numbers written without one. Target
 * then fills a messenger's app and web templates with those digits. For and Enabled pick catalogue
 * entries for a platform and the user's choice, while DesktopUri and AppScheme choose which filled
 * link to open and which scheme to check.
 */
namespace VelreVan.Contacts;

public static class MessengerLinks
{
    public const string Windows = "windows";
    public const string Linux = "linux";

    private const int MinDigits = 8;
    private const int MaxDigits = 15;
    private const int MinRawDigits = 7;

    /// <summary>
    /// This platform list is shared by the first six entries, and For compares platform strings
    /// exactly.
    /// </summary>
    private static readonly string[] Desktop = ["android", "ios", Windows, Linux];

    public static readonly IReadOnlyList<Messenger> All =
    [
        new("max", "MAX", true, MessengerMode.CopyOpen,
            Desktop, null, "https://web.max.ru/", false, null, "ru.oneme.app"),
        new("telegram", "Telegram", true, MessengerMode.Link,
            Desktop, "tg://resolve?phone={digits}", "https://t.me/+{digits}", false),
        new("whatsapp", "WhatsApp", true, MessengerMode.Link,
            Desktop, "whatsapp://send?phone={digits}", "https://wa.me/{digits}", true),
        new("viber", "Viber", true, MessengerMode.Link,
            Desktop, "viber://chat?number=%2B{digits}", null, false),
        new("signal", "Signal", false, MessengerMode.Link,
            Desktop, "sgnl://signal.me/#p/+{digits}", "https://signal.me/#p/+{digits}", true),
        new("zalo", "Zalo", false, MessengerMode.Link,
            Desktop, null, "https://zalo.me/{national}", false, "84"),
        new("sms", "SMS", false, MessengerMode.Link,
            ["android", "ios"], "sms:+{digits}", null),
        new("facetime", "FaceTime", false, MessengerMode.Link,
            ["ios"], "facetime-audio:+{digits}", null)
    ];

    public static IReadOnlyList<Messenger> For(string platform) =>
        All.Where(m => m.Platforms.Contains(platform)).ToList();

    public static Messenger? ById(string id) => All.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// A null choice falls back to each messenger's default flag, but an empty choice enables none.
    /// </summary>
    public static IReadOnlyList<Messenger> Enabled(string platform,
        IReadOnlyCollection<string>? chosen) =>
        For(platform).Where(m => chosen is null ? m.Default : chosen.Contains(m.Id)).ToList();

    public static string? Digits(string? number, string? home)
    {
        var raw = SaveContactLogic.ExternalNumber(number);
        if (raw is null)
        {
            return null;
        }
        if (raw.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[4..];
        }

        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());
        // Fewer than seven digits, before any prefix handling, means no link.
        if (digits.Length < MinRawDigits)
        {
            return null;
        }

        home = !string.IsNullOrEmpty(home) && home.All(char.IsAsciiDigit)
            ? home
            : null;

        // The branches run in order. A leading "+" keeps the digits and "00" is dropped. Eleven
        // digits starting with 8, when home is null or "7", become "7…". With a home code, a
        // leading "8" (home "7") or "0" (other homes) is swapped for it, so "030 1234567" under
        // home "49" gives "49301234567"; otherwise 11+ digits stay as they are. Without a home
        // code, shorter numbers give null.
        string? w;
        if (raw.TrimStart().StartsWith('+'))
        {
            w = digits;
        }
        else if (digits.StartsWith("00", StringComparison.Ordinal))
        {
            w = digits[2..];
        }
        else if ((home is null || home == "7") && digits.Length == 11 && digits[0] == '8')
        {
            w = "7" + digits[1..];
        }
        else if (home is not null)
        {
            var groupPrefix = home == "7" ? '8' : '0';
            w = digits[0] == groupPrefix ? home + digits[1..]
                : digits.Length >= 11 ? digits
                : home + digits;
        }
        else if (digits.Length >= 11)
        {
            w = digits;
        }
        else
        {
            w = null;
        }

        // The result must have 8 to 15 digits, else null.
        return w is { Length: >= MinDigits and <= MaxDigits } ? w : null;
    }

    private static readonly HashSet<string> TwoDigit = new()
    {
        "20", "27", "30", "31", "32", "33", "34", "36", "39", "40", "41", "43", "44", "45",
        "46", "47", "48", "49", "51", "52", "53", "54", "55", "56", "57", "58", "60", "61",
        "62", "63", "64", "65", "66", "81", "82", "84", "86", "90", "91", "92", "93", "94",
        "95", "98"
    };

    /// <summary>
    /// Takes one digit for a leading 1 or 7, two when the first pair is in TwoDigit, otherwise
    /// three; for "4912" that is "49".
    /// </summary>
    public static string? ItuCode(string? digits) =>
        !string.IsNullOrEmpty(digits) && digits.All(char.IsAsciiDigit)
            ? digits[0] is '1' or '7' ? digits[..1]
            : digits.Length >= 2 && TwoDigit.Contains(digits[..2]) ? digits[..2]
            : digits.Length >= 3 ? digits[..3]
            : null
            : null;

    public static string? HomeCode(string? lineNumber, string? regionIso)
    {
        var e164 = Calls.CallerExtras.E164Digits(lineNumber);
        if (e164 is not null)
        {
            return ItuCode(e164);
        }

        if (string.IsNullOrEmpty(regionIso))
        {
            return null;
        }

        var iso = regionIso.ToUpperInvariant();
        // Among the zones of the region, the shortest Cc is taken. No zone gives null.
        return ItuCode(Calls.CallerExtras.Zones.Where(z => z.Country == iso)
            .OrderBy(z => z.Cc.Length).Select(z => z.Cc).FirstOrDefault());
    }

    public static MessengerTarget Target(Messenger m, string digits)
    {
        var cc = m.NationalFor;
        // With NationalFor "84", "84901234567" becomes "0901234567" for {national}; other numbers
        // pass unchanged. A null template yields a null link.
        var national = cc is not null && digits.StartsWith(cc, StringComparison.Ordinal)
            ? "0" + digits[cc.Length..]
            : digits;

        string Fly(string? tpl) => tpl?
            .Replace("{digits}", digits, StringComparison.Ordinal)
            .Replace("{national}", national, StringComparison.Ordinal)!;

        return new MessengerTarget(m, digits, Fly(m.App), Fly(m.Web));
    }

    public static string? DesktopUri(MessengerTarget t, bool appInstalled) =>
        t.AppUri is not null && appInstalled ? t.AppUri : t.WebUri;

    public static string? AppScheme(Messenger m)
    {
        if (m.App is null)
        {
            return null;
        }

        var i = m.App.IndexOf(':');
        return i > 0 ? m.App[..i] : null;
    }
}
