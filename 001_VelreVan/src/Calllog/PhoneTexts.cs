using System.Globalization;

namespace VelreVan.Calllog;

/// <summary>The words the PBX clients display, resolved in the chosen language. The call log
/// stores codes; each client maps those codes onto its words at render —
/// <see cref="Status"/> for the log, <c>PbxTraceText.Step</c> for its traces.</summary>
/// <param name="raw">A no-fallback lookup — the value of the key as its language file spells it, or
/// null when absent, so a gap is visible instead of being papered over.</param>
public sealed class PhoneTexts(Func<string, string?> raw, string language = "en")
{
    /// <summary>The language these texts were picked for, used for <see cref="Capital"/>'s
    /// casing. Always a <see cref="Lang">normalised</see> value.</summary>
    public string Language { get; } = Lang(language);

    /// <summary>The key's raw value from the resolved language's file; null when absent.
    /// Everyone who displays words says <see cref="Get"/>.</summary>
    public string? Raw(string key) => raw(key);

    /// <summary>The key's text, falling back to the key itself when it has none (listed keys the
    /// client doesn't implement simply show the key rather than crashing).</summary>
    public string Get(string key) => raw(key) ?? key;

    /// <summary>A text with <c>{placeholders}</c>.</summary>
    public string Fill(string key, params (string Name, object? Value)[] values)
        => FillTemplate(Get(key), values);

    /// <summary>Substitutes <c>{placeholders}</c> into an already-resolved text; formattable
    /// values are written in the invariant culture, null as nothing.</summary>
    public static string FillTemplate(string template, params (string Name, object? Value)[] values)
    {
        // Placeholders are replaced one after another, so a value containing a later "{name}" is
        // itself substituted.
        var s = template;
        foreach (var (Name, Value) in values)
            s = s.Replace("{" + Name + "}", (Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Value?.ToString()) ?? "", StringComparison.Ordinal);
        return s;
    }

    /// <summary>A language code from a free-form locale (<c>tr-TR</c>, <c>en-US</c>,
    /// <c>tr_TR</c>): the lower-cased part before <c>-</c> or <c>_</c>, with the legacy codes
    /// mapped (<c>iw</c>→<c>he</c>, <c>in</c>→<c>id</c>, <c>nb</c>/<c>nn</c>→<c>no</c>,
    /// <c>ge</c>→<c>ka</c>). Null or empty → English; any other code is kept as it is.</summary>
    public static string Lang(string? locale) => (locale ?? "en").ToLowerInvariant().Split('-', '_')[0] switch
    {
        "iw" => "he",
        "in" => "id",
        "nb" or "nn" => "no",
        "ge" => "ka",
        "" => "en",
        var lang => lang,
    };

    /// <summary>The text with its first letter upper-cased in the language's own culture (so
    /// Turkish gets its dotted capital), falling back to the invariant culture for an unknown
    /// language. Georgian is left as it is: for the Georgian language, and for any text that
    /// starts with a Mkhedruli letter.</summary>
    public string Capital(string s)
    {
        // Georgian Mkhedruli has no capitals in ordinary text, so it is returned unchanged; so is
        // an empty string.
        if (s.Length == 0 || Language == "ka" || s[0] is >= '\u10D0' and <= '\u10FF') return s;
        var culture = TryCulture(Language);
        // Only the first UTF-16 unit is cased; a text starting with a surrogate pair is left as it
        // is.
        var first = char.ToUpper(s[0], culture);
        return first + s[1..];
    }

    private static CultureInfo TryCulture(string lang)
    {
        try
        {
            // GetCultureInfo caches cultures, so calling this on every capitalisation does not
            // build a new culture each time.
            return CultureInfo.GetCultureInfo(lang);
        }
        catch (CultureNotFoundException)
        {
            // An unknown code such as a legacy or made-up tag falls back to invariant casing
            // instead of throwing.
            return CultureInfo.InvariantCulture;
        }
    }

    /// <summary>A talk time: seconds under a minute, else minutes and seconds.</summary>
    public string Duration(int sec) => sec >= 60
        ? Fill("WorkMinutes", ("m", sec / 60), ("s", sec % 60))
        : Fill("WorkSeconds", ("n", sec));

    /// <summary>A call's only party: echo test, line check, nobody answered, or abandoned at an
    /// empty queue; any other value is shown as it is.</summary>
    public string SpecialLabel(string special) => special switch
    {
        "echo" => Get("WorkSpecialEcho"),
        "nobody" => Get("WorkSpecialNobody"),
        "abandoned" => Get("WorkSpecialAbandoned"),
        "linecheck" => Get("WorkSpecialLinecheck"),
        _ => special,
    };

    /// <summary>A call's direction (internal/inbound/outbound/transfer): its title, and
    /// (<see cref="DirectionArrow"/>) its list glyph.</summary>
    public string DirectionTitle(string direction) => direction switch
    {
        "inbound" => Get("WorkDirIn"),
        "outbound" => Get("WorkDirOut"),
        "transfer" => Get("WorkDirTransfer"),
        _ => Get("WorkDirInternal"),
    };
    /// <summary>
    /// Any unrecognised direction gets the internal glyph, matching DirectionTitle's default.
    /// </summary>
    public static string DirectionArrow(string direction) => direction switch
    {
        "inbound" => "↙",
        "outbound" => "↗",
        "transfer" => "↪",
        _ => "↔",
    };

    /// <summary>A speaker code (the guest side or the operator side) as the player-language
    /// label; an unknown code is shown as it is.</summary>
    public string Speaker(string s) => s.ToLowerInvariant() switch
    {
        "guest" or "caller" or "client" or "a" => Get("WorkSpeakerGuest"),
        "agent" or "operator" or "employee" or "b" => Get("WorkSpeakerOperator"),
        _ => s,
    };
}
