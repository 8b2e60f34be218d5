/*
 * Builds a typed view of a PBX configuration JSON document and answers which routes, outbound
 * rules and fallback point at a given trunk or at its lines. Parse reads trunks, lines, revision,
 * registrar host and the outbound switch, and keeps a clone of the whole element as Raw. Use later
 * re-reads Raw's routing and outbound sections against that trunk's line ids. PbxTrunkItem.Of
 * separately indexes per-trunk registration state from an overview, keyed by trunk id.
 */
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>Projection of the PBX config: trunks, lines, registrar host and outbound switch, plus the raw document.</summary>
public sealed record PbxTrunkCanon(
    long? Rev, IReadOnlyList<PbxTrunk> Trunks, IReadOnlyList<PbxLine> Lines,
    string? RegistrarHost, bool OutboundEnabled, JsonElement Raw)
{
    public PbxTrunk? Trunk(string id) => Trunks.FirstOrDefault(t => t.Id == id);
    /// <summary>
    /// A line belongs to a trunk only if Parse found a source of kind "trunk"; lines with any other
    /// source have a null TrunkId and never match.
    /// </summary>
    public IReadOnlyList<PbxLine> LinesOf(string trunkId) => Lines.Where(l => l.TrunkId == trunkId).ToList();

    /// <summary>
    /// Usage of ONE trunk by id. kind="trunk"&amp;&amp;trunkId==id OR kind="line"&amp;&amp;lineId∈linesOf(id) ⇒
    /// that is the SAME terminal; raw-id containment is defense-in-depth.
    /// </summary>
    public PbxTrunkUse Use(string trunkId)
    {
        // Ordinal comparison keeps line-id matching exact, the same way ViaIs and RefersTo
        // compare.
        var lineIds = LinesOf(trunkId).Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        var routes = new List<string>();
        foreach (var r in PhoneJson.Objects(Raw, "routing"))
            if (PhoneJson.Bool(r, "enabled") != false && RefersTo(r, trunkId, lineIds))
                routes.Add(PhoneJson.Str(r, "name") ?? PhoneJson.Str(r, "id") ?? "");
        var outboundRules = 0;
        var fallback = false;
        if (PhoneJson.Obj(Raw, "outbound") is { } ob)
        {
            // Each matching rule and each object-valued byOperator entry adds one; non-object
            // byOperator values are ignored.
            foreach (var r in PhoneJson.Objects(ob, "rules")) if (ViaIs(PhoneJson.Obj(r, "via"), trunkId, lineIds)) outboundRules++;
            if (PhoneJson.Obj(ob, "byOperator") is { } bo)
                foreach (var p in bo.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Object && ViaIs(p.Value, trunkId, lineIds)) outboundRules++;
            fallback = ViaIs(PhoneJson.Obj(ob, "fallback"), trunkId, lineIds);
        }
        return new PbxTrunkUse(routes, fallback, outboundRules);
    }

    /// <summary>Substring match of the quoted trunk id or any of its line ids in the raw JSON of a rule.</summary>
    private static bool RefersTo(JsonElement r, string trunkId, IReadOnlySet<string> lineIds)
    {
        var raw = r.GetRawText();
        // The quotes stop "t1" from matching "t10", but a quoted "t1" anywhere in the rule, as a
        // key or any value, still matches.
        if (raw.Contains("\"" + trunkId + "\"", StringComparison.Ordinal)) return true;
        return lineIds.Any(id => raw.Contains("\"" + id + "\"", StringComparison.Ordinal));
    }

    /// <summary>
    /// A null via never matches; kind "line" matches only ids in the set built from this trunk's
    /// lines.
    /// </summary>
    private static bool ViaIs(JsonElement? via, string trunkId, IReadOnlySet<string> lineIds)
        => via is { } v && ((PhoneJson.Str(v, "kind") == "trunk" && PhoneJson.Str(v, "trunkId") == trunkId)
             || (PhoneJson.Str(v, "kind") == "line" && PhoneJson.Str(v, "lineId") is { } lid && lineIds.Contains(lid)));

    /// <summary>Tolerant: trunks and lines without an id are skipped.</summary>
    public static PbxTrunkCanon Parse(JsonElement status)
    {
        // OfType drops trunks for which PbxTrunk.Parse returned null.
        var trunks = PhoneJson.Objects(status, "trunks").Select(PbxTrunk.Parse).OfType<PbxTrunk>().ToList();
        var list = new List<PbxLine>();
        foreach (var raw in PhoneJson.Objects(status, "lines"))
        {
            var id = PhoneJson.Str(raw, "id");
            if (id is null) continue;
            var src = PhoneJson.Obj(raw, "source");
            // A missing number becomes an empty string, and a missing enabled flag means the line
            // is enabled.
            list.Add(new PbxLine(id, PhoneJson.Str(raw, "number") ?? "",
                PhoneJson.Str(raw, "label"), PhoneJson.Bool(raw, "enabled") ?? true,
                PhoneJson.Str(raw, "language"),
                src is { } s && PhoneJson.Str(s, "kind") == "trunk" ? PhoneJson.Str(s, "trunkId") : null));
        }
        return new PbxTrunkCanon(
            Rev: PhoneJson.Long(status, "rev"),
            Trunks: trunks,
            Lines: list,
            RegistrarHost: PhoneJson.Str(status, "registrarHost"),
            OutboundEnabled: PhoneJson.Obj(status, "outbound") is { } ob && (PhoneJson.Bool(ob, "enabled") ?? false),
            Raw: status.Clone());
    }
}

/// <summary>Registration state of one trunk, taken from the overview's trunks.items[].</summary>
public sealed record PbxTrunkItem(
    string TrunkId, bool? Registered, string? State, int? RegErrorCode, string? RegErrorKind, bool OutboundRefusing)
{
    /// <summary>Items keyed by trunkId; empty when the overview or its trunks part is missing.</summary>
    public static IReadOnlyDictionary<string, PbxTrunkItem> Of(PbxOverview? o)
    {
        var d = new Dictionary<string, PbxTrunkItem>(StringComparer.Ordinal);
        // Raw is checked for an object before any property lookup on it.
        if (o is null || o.PartFailed("trunks") || o.Raw.ValueKind != JsonValueKind.Object) return d;
        if (PhoneJson.Obj(o.Raw, "trunks") is not { } trunks) return d;
        foreach (var it in PhoneJson.Objects(trunks, "items"))
        {
            var id = PhoneJson.Str(it, "trunkId");
            if (id is null) continue;
            var re = PhoneJson.Obj(it, "regError");
            // If trunkId repeats, the later item overwrites the earlier one.
            d[id] = new PbxTrunkItem(
                id,
                PhoneJson.Bool(it, "registered"),
                PhoneJson.Str(it, "state"),
                re is null ? null : PhoneJson.Int(re.Value, "code"),
                re is null ? null : PhoneJson.Str(re.Value, "kind"),
                PhoneJson.Bool(it, "outboundRefusing") ?? false);
        }
        return d;
    }
}

public sealed record PbxTrunkStatus(string Key, PbxLevel Level, string? ReasonKey = null, int? Code = null, bool Stopped = false, bool Off = false);
