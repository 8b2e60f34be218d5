using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Ссылка на точку исхода: транк или линия.
/// </summary>
public sealed record PbxOutboundVia(string Kind, string Ref)
{
    /// <summary>Составной id: <c>trunk:…</c> | <c>line:…</c>.</summary>
    public string Id => Kind + ":" + Ref;

    /// <summary>Разбор tagged-ссылки <c>{kind:'trunk'|'line', trunkId|lineId}</c>; иное ⇒ null.</summary>
    public static PbxOutboundVia? Parse(JsonElement? v) => v?.Str("kind") switch
    {
        "trunk" when v.Value.Str("trunkId") is { } t => new PbxOutboundVia("trunk", t),
        "line"  when v.Value.Str("lineId") is { } l => new PbxOutboundVia("line", l),
        _ => null,
    };

    /// <summary>tagged-ссылка: для trunk — <c>trunkId</c>, иначе — <c>lineId</c>.</summary>
    public JsonObject Json()
    {
        var o = new JsonObject { ["kind"] = Kind };
        // Any kind other than "trunk" is written as lineId.
        o[Kind == "trunk" ? "trunkId" : "lineId"] = Ref;
        return o;
    }
}

/// <summary>Именованное правило шаблона исходящего правила: имя и признак включения.</summary>
public sealed record PbxOutboundPattern(string Name, bool Enabled);

/// <summary>Снимок исходящего правила для редактирования.</summary>
/// <param name="Enabled">правило включено</param>
/// <param name="Fallback">точка исхода</param>
/// <param name="CountriesMode">all | list</param>
/// <param name="Countries">выбранные страны (ISO)</param>
/// <param name="PatternRules">именованные правила шаблонов</param>
/// <param name="HasLimits">есть ограничения</param>
public sealed record PbxOutboundView(bool Enabled, PbxOutboundVia? Fallback,
    string CountriesMode, IReadOnlyList<string> Countries,
    IReadOnlyList<PbxOutboundPattern> PatternRules, bool HasLimits);

/// <summary>
/// Серверный канон исходящего правила: тела запросов для включения, fallback и стран.
/// </summary>
public static class PbxOutbound
{
    /// <summary>
    /// Applied after sorting, so the alphabetically first codes are kept.
    /// </summary>
    public const int MaxCountries = 260;

    /// <summary>Выбор точки исхода: включённые транки канона.</summary>
    public static IReadOnlyList<(PbxOutboundVia Via, string Name)> Choices(PbxRouteCanon c)
    {
        // Disabled trunks and lines are never offered.
        return c.Trunks.Where(t => t.Enabled).Select(t => (new PbxOutboundVia("trunk", t.Id), t.Name)).ToList();
    }

    /// <summary>Подпись для отображения: транк → имя, линия → номер,
    /// не найденный — ref как есть; без fallback — i18n «не задано».</summary>
    public static string Label(PbxOutboundVia? via, PbxRouteCanon c, PbxText t) => via is { } v
        ? (v.Kind == "trunk" ? c.Trunk(v.Ref)?.Name ?? v.Ref : c.Line(v.Ref)?.Number ?? v.Ref)
        : t("pmRtOutNone");

    /// <summary>Снимок исходящего правила канона: basic.enabled/fallback, countries.mode/allow,
    /// именованные шаблоны patterns[] и наличие limits. Без правила в каноне ⇒ выключено, без fallback.</summary>
    public static PbxOutboundView View(PbxRouteCanon c)
    {
        var basic = c.Outbound?.Obj("basic");
        var countries = c.Outbound?.Obj("countries");
        return new PbxOutboundView(
            basic is { } b && b.Bool("enabled") != false,
            PbxOutboundVia.Parse(basic?.Obj("fallback")),
            countries?.Str("mode") == "list" ? "list" : "all",
            countries?.Strings("allow") ?? [],
            c.Outbound is { } o
                ? [.. o.Objects("patterns").Select(p => new PbxOutboundPattern(p.Str("name") ?? "", p.Bool("enabled") != false))]
                : [],
            c.Outbound?.Obj("limits") is not null);
    }

    // ---------- enabled: {basic:{enabled:bool}} ----------

    public static JsonObject EnabledBody(bool on) => new() { ["basic"] = new JsonObject { ["enabled"] = on } };

    // ---------- fallback: {basic:{fallback}} ----------

    /// <summary>fallback — tagged-ссылка в <c>basic.fallback</c>.</summary>
    public static JsonObject FallbackBody(PbxOutboundVia via) =>
        new() { ["basic"] = new JsonObject { ["fallback"] = via.Json() } };

    // ---------- countries: {outbound:{countries:{...}}} ----------

    /// <summary>mode+список стран. Не list ⇒ denyPoint выкинут; allow задаётся всегда.
    /// Без исходящего правила в каноне ⇒ null.</summary>
    public static JsonObject? CountriesBody(PbxRouteCanon c, string mode, IEnumerable<string> allow)
    {
        if (c.Outbound is not { } raw) return null;
        // Reparse the stored outbound object into a mutable copy so every other field is sent back
        // unchanged and only countries is replaced.
        var ob = (JsonObject)JsonNode.Parse(raw.GetRawText())!;
        // A missing or non-object countries value starts from an empty object.
        if (ob["countries"] is not JsonObject cc) cc = new JsonObject();
        // Any mode other than "list" is written as "all".
        cc["mode"] = mode == "list" ? "list" : "all";
        // Codes are trimmed, uppercased and kept only as two ASCII letters, then deduplicated,
        // sorted and capped. Example: [" de", "DE", "fr1", "at"] becomes ["AT", "DE"].
        cc["allow"] = new JsonArray([.. allow.Select(x => x.Trim().ToUpperInvariant())
            .Where(x => x.Length == 2 && x.All(char.IsAsciiLetterUpper))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(MaxCountries)
            .Select(n => (JsonNode)n!)]);
        // denyPoint survives only in list mode.
        if (mode != "list") cc.Remove("denyPoint");
        ob["countries"] = cc;
        return new JsonObject { ["outbound"] = ob };
    }

    /// <summary>Все страны мира: регионы всех специфических культур, ISO-код региона,
    /// сортировка по имени в культуре <paramref name="ui"/>; числовые регионы отсекаются.</summary>
    public static IReadOnlyList<(string Iso, string Name)> AllCountries(System.Globalization.CultureInfo ui)
    {
        Dictionary<string, string> map = new(StringComparer.Ordinal);
        foreach (var generic in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures))
        {
            try
            {
                // Throws ArgumentException for cultures without a region; it is caught below.
                var ri = new System.Globalization.RegionInfo(generic.Name);
                // Many cultures share a region, so the first one met supplies the name. The length
                // check drops numeric region codes.
                if (ri.TwoLetterISORegionName.Length == 2 && char.IsAsciiLetterUpper(ri.TwoLetterISORegionName[0])
                    && !map.ContainsKey(ri.TwoLetterISORegionName))
                    map[ri.TwoLetterISORegionName] = ri.DisplayName;
            }
            catch (ArgumentException) { /* культура без региона — пропуск */ }
        }
        // Sorted by name, case-insensitive, in the ui culture.
        return [.. map.Select(kv => (kv.Key, kv.Value)).OrderBy(x => x.Value, StringComparer.Create(ui, true))];
    }
}
