/*
 * Reads the SIP-operator catalog JSON. The index maps upper-cased country codes to a file and
 * revision, CountryPath turns a country code into that file's URL path, and Operators parses the
 * file's operators array into trunk entries sorted by name. GuessCountry chooses the country to
 * load first: the first line number with a known dialing prefix, then region, then fallback, else
 * US. Entries that are not compatible trunks, or that lack an id or name, are dropped instead of
 * failing the parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// Каталог операторов SIP-транков.
/// Тонкий индекс грузится всегда; страна — файл по свойству file, типизированный
/// фильтр compatible (только транки trunk-register / trunk-ip).
public sealed record PbxCatalogOperator(string Id, string Name, string Mode, string Host, string HostPattern, int Port, string Transport, string Srtp, string GuideUrl)
{
    public bool Register => Mode == "trunk-register";

    public static PbxCatalogOperator? Parse(JsonElement o)
    {
        // Only an explicit true passes; a missing or false flag drops the entry.
        if (PhoneJson.Bool(o, "compatible") != true) return null;
        var mode = PhoneJson.Str(o, "mode");
        if (mode != "trunk-register" && mode != "trunk-ip") return null;  // sip-ipphone — не транк
        if (PhoneJson.Str(o, "id") is not { } id || PhoneJson.Str(o, "name") is not { } name) return null;
        var tp = PhoneJson.Str(o, "transport");
        // A missing transport, or one not in PbxTrunkForm.Transports, becomes udp. Likewise the
        // port falls back to 5060, and the guide link falls back to site when docsUrl is absent.
        var transport = tp is not null && PbxTrunkForm.Transports.Contains(tp) ? tp : "udp";
        return new PbxCatalogOperator(id, name, PhoneJson.Str(o, "mode"), PhoneJson.Str(o, "host"),
            PhoneJson.Str(o, "hostPattern"), PhoneJson.Int(o, "port") ?? 5060,
            transport, PhoneJson.Str(o, "srtp"), PhoneJson.Str(o, "docsUrl") ?? PhoneJson.Str(o, "site"));
    }
}

public sealed record PbxCatalogIndex(IReadOnlyDictionary<string, (string File, string Rev)> Countries, (string File, string Rev)? Global)
{
    public static PbxCatalogIndex Parse(JsonElement o)
    {
        Dictionary<string, (string, string)> map = new(StringComparer.Ordinal);
        // Keys are upper-cased so CountryPath finds them whatever case the JSON used. A later key
        // differing only in case overwrites an earlier one, entries without file are skipped, and
        // a missing rev becomes an empty string.
        if (PhoneJson.Obj(o, "countries") is { } cc)
            foreach (var p in cc.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Object
                    && PhoneJson.Str(p.Value, "file") is { } file)
                    map[p.Name.ToUpperInvariant()] = (file, PhoneJson.Str(p.Value, "rev") ?? "");
        (string, string)? global = PhoneJson.Obj(o, "global") is { } g
                                   && PhoneJson.Str(g, "file") is { } gf
            ? (gf, PhoneJson.Str(g, "rev") ?? "") : null;
        return new PbxCatalogIndex(map, global);
    }
}

public static class PbxTrunkCatalog
{
    public const string IndexPath = "/sip-operators/index.json";
    private static readonly Regex Cc = new("^[A-Z]{2}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Parse returns null for rejected entries, and OfType removes those before the
    /// case-insensitive sort by name.
    /// </summary>
    public static IReadOnlyList<PbxCatalogOperator> Operators(JsonElement o) =>
        PhoneJson.Objects(o, "operators").Select(PbxCatalogOperator.Parse).OfType<PbxCatalogOperator>()
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// Путь файла страны по индексу (+ревизия); null — страны нет в индексе.
    public static string? CountryPath(PbxCatalogIndex? index, string cc)
    {
        var key = (cc ?? "").ToUpperInvariant();
        if (index is null)  // фоллбек: тот же slug, без ревизии
            return Cc.IsMatch(key) ? "/sip-operators/" + key.ToLowerInvariant() + ".json" : null;
        return index.Countries.TryGetValue(key, out var f)
            ? "/sip-operators/" + f.File + (f.Rev.Length > 0 ? "?v=" + f.Rev : "") : null;
    }

    /// Страна для предфильтра: номер линии (E.164),
    /// затем регион, затем запасная страна; иначе US.
    public static string GuessCountry(IEnumerable<PbxLine> lines, string? region, string? fallback = null) =>
        lines.Select(l => CountryOfNumber(l.Number)).FirstOrDefault(c => c is not null)
        ?? RealCountry(region) ?? RealCountry(fallback) ?? "US";

    /// <summary>
    /// Accepts only two letters A–Z after upper-casing, and rejects IV, ZZ and XX.
    /// </summary>
    private static string? RealCountry(string? cc) =>
        cc is { Length: 2 } && Cc.IsMatch(cc = cc.ToUpperInvariant())
        && cc is not ("IV" or "ZZ" or "XX") ? cc : null;

    /// Бренд-смарт: админ-веб на .ru → оператор RU; иначе не
    /// угадываем (US дефолт вызывающего выбирает сам).
    public static string? BrandCountry(string? adminWebBase) =>
        Uri.TryCreate(adminWebBase ?? "", UriKind.Absolute, out var u)
        && u.Host.EndsWith(".ru", StringComparison.OrdinalIgnoreCase) ? "RU" : null;

    /// Сверху вниз по длинному префиксу, без вариантов; ISO 3166-1.
    private static readonly (string Prefix, string Cc)[] Prefixes =
    [
        ("995", "GE"), ("374", "AM"), ("994", "AZ"), ("90", "TR"), ("355", "AL"),
        ("380", "UA"), ("375", "BY"), ("998", "UZ"), ("996", "KG"), ("992", "TJ"),
        ("49", "DE"), ("48", "PL"), ("44", "GB"), ("33", "FR"), ("34", "ES"),
        ("39", "IT"), ("31", "NL"), ("971", "AE"), ("972", "IL"), ("7", "RU"), ("1", "US"),
    ];

    public static string? CountryOfNumber(string? n)
    {
        // Only numbers written with a leading + are considered; other formats return null.
        if (string.IsNullOrEmpty(n) || n[0] != '+') return null;
        var d = n[1..];
        // Prefixes are tried in array order and the first match wins, so "+99512" gives GE. With
        // no match, FirstOrDefault yields the default tuple, whose Cc is null.
        return Prefixes.FirstOrDefault(p => d.StartsWith(p.Prefix, StringComparison.Ordinal)).Cc;
    }
}
