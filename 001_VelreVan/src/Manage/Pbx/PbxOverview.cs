/*
 * Turns a PBX overview JSON object into an immutable record holding a PBX status block, integer
 * counts by name, trunk and phone tallies, attention items, and the names of parts reported as
 * failed. Parse reads each sub-object through the PhoneJson helpers and fills absent fields with
 * defaults. It also keeps a cloned copy of the whole object in Raw. PartFailed lets callers check
 * whether a part is in the Failed list before relying on its values.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using VelreVan.Api;
namespace VelreVan.Manage.Pbx;
public sealed record PbxOverview(long? Rev, string At, PbxOverviewPbx Pbx, IReadOnlyDictionary<string, int> Counts,
    PbxOverviewTrunks Trunks, PbxOverviewPhones Phones, IReadOnlyList<PbxAttention> Attention, int AttentionTotal,
    IReadOnlyList<string> Failed, JsonElement Raw)
{
    /// <summary>
    /// The match is exact and case-sensitive, using the default string comparison.
    /// </summary>
    public bool PartFailed(string part) => Failed.Contains(part);
    public static PbxOverview Parse(JsonElement o)
    {
        var pbx = PhoneJson.Obj(o, "pbx") is { } p
            ? new PbxOverviewPbx(PhoneJson.Str(p, "status") ?? "unknown", PhoneJson.Str(p, "tier"),
                PhoneJson.Str(p, "vmState"), PhoneJson.Bool(p, "suspended"), PhoneJson.Bool(p, "applying") ?? false,
                PhoneJson.Bool(p, "applyFailed") ?? false, PhoneJson.Str(p, "firmware"),
                PhoneJson.Str(p, "heartbeatAt"), PhoneJson.Str(p, "statusChangedAt"))
            : null;
        Dictionary<string, int>? counts = null;
        if (PhoneJson.Obj(o, "counts") is { } cs)
        {
            counts = new(StringComparer.Ordinal);
            // Only values that are JSON numbers and fit in Int32 are kept, so 3.5 or 5000000000 is
            // skipped silently. If a name repeats, the last value wins.
            foreach (var kv in cs.EnumerateObject()) if (kv.Value.ValueKind == JsonValueKind.Number && kv.Value.TryGetInt32(out var n)) counts[kv.Name] = n;
        }
        var trunks = PhoneJson.Obj(o, "trunks") is { } tr
            ? new PbxOverviewTrunks(PhoneJson.Int(tr, "expected") ?? 0, PhoneJson.Int(tr, "registered") ?? 0,
                  PhoneJson.Int(tr, "failing") ?? 0, PhoneJson.Int(tr, "unknown") ?? 0)
            : null;
        var phones = PhoneJson.Obj(o, "phones") is { } ph
            ? new PbxOverviewPhones(PhoneJson.Bool(ph, "reportsKnown") ?? false, PhoneJson.Int(ph, "total") ?? 0,
                  PhoneJson.Int(ph, "ok") ?? 0, PhoneJson.Int(ph, "degraded") ?? 0, PhoneJson.Int(ph, "broken") ?? 0,
                  PhoneJson.Int(ph, "unknown") ?? 0)
            : null;
        // Items missing type or key are dropped before mapping, which is what makes the later ! on
        // those two reads hold. The params object is cloned so it stays valid after the source
        // document is gone.
        var attention = PhoneJson.Objects(o, "attention")
            .Where(a => PhoneJson.Str(a, "type") is not null && PhoneJson.Str(a, "key") is not null)
            .Select(a => new PbxAttention(PhoneJson.Str(a, "type")!, PhoneJson.Str(a, "severity") ?? "warn",
                PhoneJson.Str(a, "objectKind") ?? "", PhoneJson.Str(a, "objectId") ?? "", PhoneJson.Str(a, "operatorId"),
                PhoneJson.Str(a, "screen") ?? "PM0", PhoneJson.Str(a, "key")!,
                PhoneJson.Obj(a, "params") is { } ps ? ps.Clone() : null)).ToList();
        // When attentionTotal is absent it falls back to the number of items kept above. A missing
        // failed array becomes an empty list.
        return new PbxOverview(PhoneJson.Long(o, "rev"), PhoneJson.Str(o, "at")!, pbx!, counts!, trunks!, phones!,
            attention, PhoneJson.Int(o, "attentionTotal") ?? attention.Count,
            PhoneJson.Strings(o, "failed") ?? [], o.Clone());
    }
}
