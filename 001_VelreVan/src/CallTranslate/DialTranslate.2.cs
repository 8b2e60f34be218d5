/*
 * Static helpers for the translation language on outgoing calls: they normalize the choice, decide
 * availability, pick the effective language, and build the dial headers and a short badge.
 */
using VelreVan.Calls;

namespace VelreVan.CallTranslate;

public static class DialTranslate
{
    public const string Off = "off";
    public const string Header = "X-Garvora-Translate";

    private static readonly HashSet<string> NowReasons = new() { "no_balance", "cap_reached" };

    /// <summary>
    /// An empty value gives null, "off" and "auto" pass through, and anything else becomes its
    /// canonical code or null if unknown.
    /// </summary>
    public static string? Normalize(string? v) => v switch
    {
        null or "" => null,
        Off or "auto" => v,
        _ => CallTranslateLanguages.ByCode(v)?.Code,
    };

    /// <summary>
    /// Requires OutboundPick; after that, either Available or a no_balance/cap_reached reason
    /// qualifies.
    /// </summary>
    public static bool Available(TranslateStatus? s)
        => s is { OutboundPick: true } && (s.Available || s.ReasonId is { } r && NowReasons.Contains(r));

    public static string? CallLang(string? choice, string? lineLang, bool external, bool available) =>
        !external ? null : lineLang ?? (!available ? null : Normalize(choice));

    public static string HeaderValue(string lang) => lang.Replace('-', '_');

    public static IReadOnlyList<(string Name, string Value)> Headers(string? via, string? lang)
    {
        var list = new List<(string, string)>(CallVia.Headers(via));
        // Whitespace-only languages add no header; "pt-BR" is sent as "pt_BR".
        if (!string.IsNullOrWhiteSpace(lang)) list.Add((Header, HeaderValue(lang.Trim())));
        return list;
    }

    /// <summary>
    /// Example: "pt-BR" gives "PT", and "off" gives a dash.
    /// </summary>
    public static string? Badge(string? choice) => Normalize(choice) switch
    {
        null => null,
        Off => "—",
        "auto" => "A",
        var l => l.Split('-')[0].ToUpperInvariant(),
    };
}
