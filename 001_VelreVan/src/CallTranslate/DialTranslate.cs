using VelreVan.Calls;

namespace VelreVan.CallTranslate;

/// <summary>THE outbound translation pick + dial policy. The lang read is `Normalize`;
/// the dial header set is `Headers`; the gate badge is `Badge`; the why-line is `WhyKey`.</summary>
public static class DialTranslate {
    public const string Off = "off";
    /// <summary>THE one app↔device header key.</summary>
    public const string Header = "X-Garvora-Translate";

    /// <summary>null = nothing chosen; "off" = explicitly off; "auto" = the device
    /// auto-detects; otherwise a known language code.</summary>
    public static string? Normalize(string? v) => v switch {
        null or "" => null,
        Off => Off,
        "auto" => "auto",
        _ => CallTranslateLanguages.ByCode(v)?.Code
    };

    /// <summary>THE idle-screen row's rule: an outbound-capable runtime AND server
    /// authorization (available, or a reason under which the device still serves the
    /// pick now, e.g. "no balance").</summary>
    public static bool Available(TranslateStatus? s) =>
        s is { OutboundPick: true } && (s.Available || s.ReasonId is { } r && NowReasons.Contains(r));

    /// <summary>
    /// Under these reasons Available stays true even though the server reports unavailable.
    /// ReasonId is consulted only when Available is false.
    /// </summary>
    private static readonly HashSet<string> NowReasons = new() { "no_balance", "cap_reached" };

    private static readonly Dictionary<string, string> WhyKeys = new() {
        ["firmware"] = "DtWhyFirmware",
        ["policy_off"] = "DtWhyPolicyOff",
        ["cloud"] = "DtWhyCloud",
        ["no_extension"] = "DtWhyNoExtension",
        ["shared_edge"] = "DtWhySharedEdge",
        ["role"] = "DtWhyRole",
        ["person"] = "DtWhyPerson"
    };

    /// <summary>THE why-line's key: "DtWhyCheck" while no status is known, the reason's key
    /// when the server gave a mapped reason, the firmware key for a runtime without the
    /// outbound pick, else null.</summary>
    public static string? WhyKey(TranslateStatus? s) => s switch {
        null => "DtWhyCheck",
        _ when WhyKeys.TryGetValue(s.ReasonId ?? "", out var k) => k,
        { OutboundPick: false } => "DtWhyFirmware", // a runtime without the outbound pick
        _ => null
    };

    /// <summary>THE per-call override resolve: the external caller's line wins verbatim —
    /// its configured Off must be able to break a personal pick; only unset lines fall to
    /// the pick. Internal lines never send the header.</summary>
    public static string? CallLang(string? choice, string? lineLang, bool external, bool available) =>
        !external ? null : lineLang ?? (available ? Normalize(choice) : null);

    /// <summary>THE underscore-joined wire form the phone edge parses ("_" splits
    /// base/script/region).</summary>
    public static string HeaderValue(string lang) => lang.Replace('-', '_');

    /// <summary>THE dial header set: the call-via trace pairs (unchanged when the lang is
    /// unset) + the lang pair when set (non-external callers pass null).</summary>
    public static IReadOnlyList<(string Name, string Value)> Headers(string via, string? lang) {
        var h = new List<(string, string)>(CallVia.Headers(via));
        // A blank or whitespace-only lang adds no header. The value is trimmed before hyphens
        // become underscores.
        if (!string.IsNullOrWhiteSpace(lang)) h.Add((Header, HeaderValue(lang.Trim())));
        return h;
    }

    /// <summary>THE idle-screen row badge: "A" for auto, the lang code's first
    /// segment ("en-GB" → "EN", "fr-CA" → "FR"), an em-dash when off, null when unset.</summary>
    public static string? Badge(string? choice) => Normalize(choice) switch {
        null => null,
        Off => "—",
        "auto" => "A",
        { } v => v.Split('-')[0].ToUpperInvariant()
    };
}
