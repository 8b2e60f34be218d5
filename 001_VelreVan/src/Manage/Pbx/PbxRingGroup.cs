using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Группа обзвона: номер, имя, участники, стратегия и таймаут.
/// </summary>
public sealed record PbxRingGroup(string Id, string Ext, string Name, bool Enabled, IReadOnlyList<string> Members,
    string Strategy, int TimeoutSec, bool Simple)
{
    /// <summary>
    /// One group of the canon's <c>ringGroups</c> (the shape <see cref="PbxRingGroupDraft.Body"/> saves);
    /// null for anything without an id.
    /// </summary>
    public static PbxRingGroup? Parse(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object || PhoneJson.Str(o, "id") is not { } id) return null;
        var ring = PhoneJson.Obj(o, "ring");
        return new PbxRingGroup(id, PhoneJson.Str(o, "extension") ?? "", PhoneJson.Str(o, "name") ?? "",
            PhoneJson.Bool(o, "enabled") ?? true,
            ring is { } r ? PhoneJson.Strings(r, "extensions") ?? [] : [],
            ring is { } s ? PhoneJson.Str(s, "strategy") ?? "all" : "all",
            ring is { } w ? PhoneJson.Int(w, "timeoutSec") ?? 0 : 0,
            PhoneJson.Bool(o, "simple") ?? true);
    }
}
