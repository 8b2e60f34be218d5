using System.Text.Json;

namespace VelreVan.Manage.Pbx;

/// <summary>SIP trunk (carrier) extension. The password itself is not held here; only its
/// presence is exposed through <see cref="PasswordSet"/>.</summary>
public sealed record PbxTrunk(
    string Id, string Name, string Host, int Port, string Transport,
    string Username, bool PasswordSet, bool Register, bool Enabled,
    string AuthUsername, string OutboundProxy, string FromDomain, string FromUser, string Srtp,
    int? MaxCalls, string DialCode, bool PeerRegister, bool AutoTranslateOn,
    string? AutoTranslateLang, int CidRules, int AllowedIps, string DidSource, bool? LastTestOk)
{
    public static PbxTrunk? Parse(JsonElement o)
    {
        var id = Api.PhoneJson.Str(o, "id");
        // Entries without an id yield null, so callers must skip them.
        if (id is null) return null;
        // An absent autoTranslate object means translation is off, but an object without "enabled"
        // counts as on; the guest language is read only from inside that object.
        var at = Api.PhoneJson.Obj(o, "autoTranslate");
        // Missing fields get defaults: name falls back to id, port 5060, udp, register and enabled
        // true. LastTestOk stays null when there is no lastTest object.
        return new PbxTrunk(id, Api.PhoneJson.Str(o, "name") ?? id, Api.PhoneJson.Str(o, "host") ?? "",
            Api.PhoneJson.Int(o, "port") ?? 5060, Api.PhoneJson.Str(o, "transport") ?? "udp",
            Api.PhoneJson.Str(o, "username"), Api.PhoneJson.Bool(o, "passwordSet") ?? false,
            Api.PhoneJson.Bool(o, "register") ?? true, Api.PhoneJson.Bool(o, "enabled") ?? true,
            Api.PhoneJson.Str(o, "authUsername"), Api.PhoneJson.Str(o, "outboundProxy"), Api.PhoneJson.Str(o, "fromDomain"),
            Api.PhoneJson.Str(o, "fromUser"), Api.PhoneJson.Str(o, "srtp"), Api.PhoneJson.Int(o, "maxCalls"),
            Api.PhoneJson.Str(o, "dialCode"), Api.PhoneJson.Bool(o, "peerRegister") ?? false,
            at is { } a ? Api.PhoneJson.Bool(a, "enabled") ?? true : false,
            at is { } a2 ? Api.PhoneJson.Str(a2, "guestLang") : null,
            Count(o, "cidRules"), Count(o, "allowedSourceIps"), Api.PhoneJson.Str(o, "didSource"),
            Api.PhoneJson.Obj(o, "lastTest") is { } lt ? Api.PhoneJson.Bool(lt, "ok") : null);
    }

    /// <summary>
    /// Only the array length is kept. A missing key or a non-array value gives 0.
    /// </summary>
    private static int Count(JsonElement o, string key) =>
        Api.PhoneJson.Prop(o, key) is var p && p?.ValueKind == JsonValueKind.Array ? p.Value.GetArrayLength() : 0;
}

/// <summary>A SIP line: its number, label, language and the trunk it terminates on.</summary>
public sealed record PbxLine(string Id, string Number, string Label, bool Enabled, string Language, string TrunkId);

/// <summary>Where a trunk is used: the inbound routing rules that select it, whether it is the
/// outbound default, and how many outbound rules use it.</summary>
public sealed record PbxTrunkUse(IReadOnlyList<string> InboundRules, bool OutboundDefault, int OutboundRules);
