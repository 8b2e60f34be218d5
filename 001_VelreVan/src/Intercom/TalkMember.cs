namespace VelreVan.Intercom;

/// <summary>One member of an open talk — an extension or a stand, identified by its id.</summary>
public sealed record TalkMember(string Id, string Ext, string Label, string Lang)
{
    public static TalkMember Parse(System.Text.Json.JsonElement x) =>
        new(IntercomDevice.Str(x, "id") ?? "", IntercomDevice.Str(x, "ext"),
            IntercomDevice.Str(x, "label"), IntercomDevice.Str(x, "lang"));

    public static System.Collections.Generic.IReadOnlyList<TalkMember> ListOf(
        System.Text.Json.JsonElement e)
    {
        var list = new System.Collections.Generic.List<TalkMember>();
        // Anything other than an object holding a "members" array gives an empty list, never null.
        if (e.ValueKind == System.Text.Json.JsonValueKind.Object
            && e.TryGetProperty("members", out var arr)
            && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var m in arr.EnumerateArray())
                if (m.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    var x = Parse(m);
                    // Members with an empty id are dropped, so every listed member has a usable
                    // id.
                    if (x.Id is { Length: > 0 }) list.Add(x);
                }
        return list;
    }
}

/// <summary>One open talk from a roster frame: its member set, the group identity (code
/// plus display name) and your seat on it. <see cref="Group"/> tells a group talk from a
/// peer talk.</summary>
public sealed record TalkChannel(
    string TalkId, string Kind, string State, int Epoch, long ExpiresAt,
    string? Member, bool Creator,
    System.Collections.Generic.IReadOnlyList<TalkMember> Members,
    string? GroupCode, string? GroupName)
{
    /// <summary>
    /// The match is exact and case-sensitive. A missing kind parses as "peer", so Group is false.
    /// </summary>
    public bool Group => Kind == "group";

    public static TalkChannel Parse(System.Text.Json.JsonElement e)
    {
        string? gc = null, gn = null;
        if (e.TryGetProperty("group", out var g) && g.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            gc = IntercomDevice.Str(g, "code");
            gn = IntercomDevice.Str(g, "name");
        }
        // Missing fields take fixed defaults: kind becomes "peer", state becomes "open", and
        // expiresAt becomes 0 when absent or not a number. GetInt64 throws if the number does not
        // fit a long.
        return new TalkChannel(
            IntercomDevice.Str(e, "talkId") ?? "",
            IntercomDevice.Str(e, "kind") ?? "peer",
            IntercomDevice.Str(e, "state") ?? "open",
            IntercomDevice.Int(e, "epoch"),
            e.TryGetProperty("expiresAt", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.Number ? w.GetInt64() : 0L,
            IntercomDevice.Str(e, "member"),
            TalkRoster.Bool(e, "creator"),
            TalkMember.ListOf(e),
            gc, gn);
    }

    public static System.Collections.Generic.IReadOnlyList<TalkChannel> ListOf(
        System.Text.Json.JsonElement e)
    {
        var list = new System.Collections.Generic.List<TalkChannel>();
        // The caller must pass a JSON object, since TryGetProperty throws on any other kind.
        // Unlike TalkMember.ListOf, this does not check the kind first.
        if (e.TryGetProperty("talks", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var m in arr.EnumerateArray())
                if (m.ValueKind == System.Text.Json.JsonValueKind.Object)
                    list.Add(Parse(m));
        return list;
    }
}

/// <summary>One delivered talk token: its body, the target language, which hop epoch, and
/// optionally your own language.</summary>
public sealed record TalkToken(
    System.Text.Json.Nodes.JsonNode Body, string TargetLang, int Epoch, string? MyLang)
{
    /// <summary>
    /// The raw text is parsed again into a separate tree, so Body stays usable after the source
    /// JsonDocument is disposed. Body still holds every field of the token, including targetLang,
    /// epoch and myLang.
    /// </summary>
    public static TalkToken Parse(System.Text.Json.JsonElement e) => new(
        System.Text.Json.Nodes.JsonNode.Parse(e.GetRawText())!,
        IntercomDevice.Str(e, "targetLang") ?? "",
        IntercomDevice.Int(e, "epoch"),
        IntercomDevice.Str(e, "myLang"));
}

/// <summary>One inbound talk invite: who opened it, peer or group, the group name,
/// the member count, the epoch and when it expires.</summary>
public sealed record TalkInvite(
    string TalkId, /* peer | group */ string Kind, int Epoch,
    string? FromId, string? FromExt, string? FromLabel,
    string? GroupName, int Members, long ExpiresAt)
{
    /// <summary>The caller's display label, else
    /// ext, else "".</summary>
    public string Who => FromLabel is { Length: > 0 } lb ? lb : (FromExt ?? "");

    /// <summary>Parse one invite; null without a talkId — that
    /// is not a decodable invite.</summary>
    public static TalkInvite? Parse(System.Text.Json.JsonElement m)
    {
        var id = IntercomDevice.Str(m, "talkId");
        if (string.IsNullOrEmpty(id)) return null;
        string? fId = null, fExt = null, fLabel = null, group = null;
        if (m.TryGetProperty("from", out var f) && f.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            fId = IntercomDevice.Str(f, "id");
            fExt = IntercomDevice.Str(f, "ext");
            fLabel = IntercomDevice.Str(f, "label");
        }
        if (m.TryGetProperty("group", out var g) && g.ValueKind == System.Text.Json.JsonValueKind.Object)
            group = IntercomDevice.Str(g, "name") ?? IntercomDevice.Str(g, "code");
        return new TalkInvite(id, IntercomDevice.Str(m, "kind") ?? "peer", IntercomDevice.Int(m, "epoch"),
            fId, fExt, fLabel, group, IntercomDevice.Int(m, "members"),
            m.TryGetProperty("expiresAt", out var ea) && ea.ValueKind == System.Text.Json.JsonValueKind.Number ? ea.GetInt64() : 0L);
    }
}

/// <summary>Maps talk error and stop codes sent by the server to resource keys.</summary>
public static class TalkKeys
{
    /// <summary>
    /// Unknown codes map to the generic key. "no_balance" and "cap_reached" share their keys with
    /// ExplainKey.
    /// </summary>
    public static string ErrorKey(string code) => code switch
    {
        "self" => "CtrTkErrSelf",
        "not_staff_extension" => "CtrTkErrNotStaff",
        "extension_not_found" or "invalid_extension" or "stand_not_found"
            or "group_not_found" or "not_found" => "CtrTkErrNotFound",
        "group_empty" => "CtrTkErrGroupEmpty",
        "group_too_big" => "CtrTkErrGroupBig",
        "stand_busy" => "CtrTkErrStandBusy",
        "talk_gone" or "stopped" => "CtrTkErrGone",
        "caps_required" => "CtrTkErrUnsupported",
        "no_balance" => "CtrWhyNoBalance",
        "cap_reached" => "CtrWhyCapReached",
        _ => "CtrTkErrGeneric",
    };

    /// The key explaining why a talk stopped; unknown reasons return null.
    public static string? ExplainKey(string? reason) => reason switch
    {
        "no_balance" => "CtrWhyNoBalance",
        "cap_reached" => "CtrWhyCapReached",
        _ => null,
    };
}
