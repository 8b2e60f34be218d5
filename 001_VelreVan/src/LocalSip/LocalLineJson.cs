/*
 * Turns a LocalLine into a JSON tree for the account settings page and mints ids for new lines,
 * while LineCheck carries validation output. The tree mostly mirrors the line's fields one to one,
 * but it nests the proxy, pickup, BLF and TLS settings into sub-objects. It also adds fixed
 * schemaVersion and origin values that do not come from the line.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip.Local;

namespace VelreVan.LocalSip;

/// <summary>账号设置页用的序列化：<see cref="LocalLine"/> → JSON（驼峰键）。</summary>
public static class LocalLineJson
{
    /// <summary>
    /// Null properties stay in the tree as keys holding JSON null rather than being dropped, and a
    /// missing outbound proxy becomes null. Each codec is wrapped as its own JsonValue node in the
    /// array. tls.verify is written as true whatever the line holds.
    /// </summary>
    public static JsonObject ToJson(LocalLine l) => new()
    {
        ["schemaVersion"] = 1,
        ["id"] = l.Id,
        ["origin"] = "LOCAL",
        ["label"] = l.Label,
        ["enabled"] = l.Enabled,
        ["domain"] = l.Domain,
        ["registrar"] = l.Registrar,
        ["port"] = l.Port,
        ["transport"] = l.Transport,
        ["username"] = l.Username,
        ["authUserId"] = l.AuthUserId,
        ["displayName"] = l.DisplayName,
        ["secretRef"] = l.SecretRef,
        ["outboundProxy"] = l.OutboundProxy is { } o ? new JsonObject
        {
            ["host"] = o.Host,
            ["port"] = o.Port,
            ["transport"] = o.Transport,
        } : null,
        ["registerEnabled"] = l.RegisterEnabled,
        ["expiresSec"] = l.ExpiresSec,
        ["keepAliveMode"] = l.KeepAliveMode,
        ["keepAliveSec"] = l.KeepAliveSec,
        ["stunServer"] = l.StunServer,
        ["codecs"] = new JsonArray(l.Codecs.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray()),
        ["ptimeMs"] = l.PtimeMs,
        ["srtp"] = l.Srtp,
        ["dtmfMode"] = l.DtmfMode,
        ["voicemailNumber"] = l.VoicemailNumber,
        ["mwiEnabled"] = l.MwiEnabled,
        ["mwiUri"] = l.MwiUri,
        ["echoTestNumber"] = l.EchoTestNumber,
        ["pickup"] = new JsonObject
        {
            ["mode"] = l.PickupMode,
            ["prefix"] = l.PickupPrefix,
            ["groupCode"] = l.PickupGroupCode,
        },
        ["blf"] = new JsonObject
        {
            ["events"] = l.BlfEvents,
            ["maxTargets"] = l.BlfMaxTargets,
        },
        ["tls"] = new JsonObject
        {
            ["verify"] = true,            // 唯一允许值
            ["pinSha256"] = l.TlsPinSha256,
            ["pinConfirmedAt"] = l.TlsPinConfirmedAt,
        },
        ["userAgentOverride"] = l.UserAgentOverride,
        ["background"] = l.Background,
        ["presetId"] = l.PresetId,
        ["sortOrder"] = l.SortOrder,
    };

    /// <summary>新账号 Id：<c>local:{uuid}</c>（小写 uuid）。</summary>
    public static string NewId() => "local:" + Guid.NewGuid().ToString("D").ToLowerInvariant();
}

/// <summary>账号校验结果：<paramref name="Errors"/> 为空即有效；
/// <paramref name="Warnings"/> 只告知。</summary>
public sealed record LineCheck(IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Warnings have no effect here; only an empty Errors list makes the check valid, so a line
    /// with warnings but no errors still passes.
    /// </summary>
    public bool Valid => Errors.Count == 0;
}
