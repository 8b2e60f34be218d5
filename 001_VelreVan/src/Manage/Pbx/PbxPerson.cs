/*
 * Builds a person from JSON and returns null when there is no sub. Otherwise name defaults to the
 * sub and callTranslate defaults to "inherit".
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using VelreVan.Api;
namespace VelreVan.Manage.Pbx;
public sealed record PbxPerson(string Sub, string Name, string? RoleId, IReadOnlyDictionary<string, string?>? RoleName,
    bool Owner, string CallTranslate)
{
    public static PbxPerson? Parse(JsonElement o)
    {
        if (PhoneJson.Str(o, "sub") is not { } sub) return null;
        Dictionary<string, string?>? roleName = null;
        // roleName is accepted either as an object of strings, with non-string values dropped, or
        // as a plain string stored under the empty-string key.
        if (PhoneJson.Obj(o, "roleName") is { } rn)
            roleName = rn.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
                .ToDictionary(p => p.Name, p => p.Value.GetString());
        else if (PhoneJson.Str(o, "roleName") is { } legacy) roleName = new() { [""] = legacy };
        return new PbxPerson(sub, PhoneJson.Str(o, "name") ?? sub, PhoneJson.Str(o, "roleId"), roleName,
            PhoneJson.Bool(o, "owner") ?? false, PhoneJson.Str(o, "callTranslate") ?? "inherit");
    }
}
