/*
 * Builds a routing snapshot from a status JSON element. Parse turns the rule, line, trunk and
 * operator lists into typed records, dropping entries that lack their key and filling defaults. It
 * keeps ring groups, outbound, blocklist and the whole status as cloned JSON; Line and Trunk then
 * search the parsed lists by id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>The normalized routing canon document from a status projection.
/// <c>Lines</c>/<c>Trunks</c>/<c>Operators</c> are what the PBX actually has registered right now.</summary>
public sealed record PbxRouteCanon(
    long? Rev,
    IReadOnlyList<PbxRouteRule> Rules,
    IReadOnlyList<PbxRouteLine> Lines,
    IReadOnlyList<PbxRouteTrunk> Trunks,
    IReadOnlyList<PbxRouteOperator> Operators,
    IReadOnlyList<JsonElement> RingGroups,
    JsonElement? Outbound,
    JsonElement? Blocklist,
    bool PhoneCode,
    JsonElement Raw)
{
    /// <summary>
    /// Linear search: if ids repeat, the first match wins, and a missing id gives null.
    /// </summary>
    public PbxRouteLine? Line(string id) => Lines.FirstOrDefault(l => l.Id == id);
    public PbxRouteTrunk? Trunk(string id) => Trunks.FirstOrDefault(t => t.Id == id);

    public static PbxRouteCanon Parse(JsonElement status)
    {
        // OfType drops the nulls that PbxRouteRule.Parse yields for entries it rejects.
        var rules = PhoneJson.Objects(status, "routing").Select(PbxRouteRule.Parse).OfType<PbxRouteRule>().ToList();

        var lines = new List<PbxRouteLine>();
        foreach (var line in PhoneJson.Objects(status, "lines"))
        {
            var id = PhoneJson.Str(line, "id");
            if (id is null) continue;
            // A line gets a trunk id only when its source kind is exactly "trunk"; any other
            // source leaves it null.
            var source = PhoneJson.Obj(line, "source");
            lines.Add(new PbxRouteLine(
                id,
                PhoneJson.Str(line, "number") ?? "",
                PhoneJson.Str(line, "label"),
                PhoneJson.Bool(line, "enabled") ?? true,
                source is { } s && PhoneJson.Str(s, "kind") == "trunk" ? PhoneJson.Str(s, "trunkId") : null));
        }

        // A trunk without a name is labelled with its id, so the display name is never null.
        var trunks = PhoneJson.Objects(status, "trunks")
            .Where(t => PhoneJson.Str(t, "id") is not null)
            .Select(t => new PbxRouteTrunk(PhoneJson.Str(t, "id")!, PhoneJson.Str(t, "name") ?? PhoneJson.Str(t, "id")!,
                PhoneJson.Bool(t, "enabled") ?? true))
            .ToList();

        var operators = PhoneJson.Objects(status, "operators")
            .Where(o => PhoneJson.Str(o, "extension") is not null)
            .Select(o => new PbxRouteOperator(PhoneJson.Str(o, "extension")!, PhoneJson.Str(o, "name"),
                PhoneJson.Bool(o, "enabled") ?? true))
            .ToList();

        // Clone lets these elements outlive the JsonDocument that owns status.
        var ringGroups = PhoneJson.Objects(status, "ringGroups").Select(g => g.Clone()).ToList();

        // PhoneCode is true only when routingClosure is an object whose phoneCode is true; absent
        // or false gives false.
        return new PbxRouteCanon(
            PhoneJson.Long(status, "rev"),
            rules,
            lines,
            trunks,
            operators,
            ringGroups,
            PhoneJson.Obj(status, "outbound") is { } o ? o.Clone() : null,
            PhoneJson.Obj(status, "blocklist") is { } b ? b.Clone() : null,
            PhoneJson.Obj(status, "routingClosure") is { } rc && PhoneJson.Bool(rc, "phoneCode") == true,
            status.Clone());
    }
}
