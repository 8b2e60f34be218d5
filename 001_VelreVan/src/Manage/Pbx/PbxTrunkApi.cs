using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using static VelreVan.Api.PhoneJson;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// The typed trunk methods. One method per verb keeps the args keys out of every
/// call site; each is a single <see cref="PbxManageApi"/> send under the hood.
/// </summary>
public static class PbxTrunkApi
{
    /// <summary>One transient host+credential check (<c>trunks.test</c>).</summary>
    public static async Task<bool> ProbeTrunkAsync(this PbxManageApi api, PbxScope scope, string trunkId, CancellationToken ct = default)
        => PbxTrunkModel.ProbeOk(await api.SendAsync("trunks.test", scope, new JsonObject { ["trunkId"] = trunkId }, ct: ct).ConfigureAwait(false));

    /// <summary>Start the exact-trunk background registration.</summary>
    public static Task<JsonElement> RegisterTrunkAsync(this PbxManageApi api, PbxScope scope, string trunkId, CancellationToken ct = default)
        => api.SendAsync("trunks.register", scope, new JsonObject { ["trunkId"] = trunkId }, ct: ct);

    /// <summary>Per-trunk enable.</summary>
    public static Task<JsonElement> SetTrunkEnabledAsync(this PbxManageApi api, PbxScope scope, string trunkId, bool enabled, CancellationToken ct = default)
        => api.UpdateTrunkAsync(scope, trunkId, new JsonObject { ["enabled"] = enabled }, ct: ct);

    /// <summary>Per-trunk auto-translate opt-in: <c>{enabled:true}</c> turns it on; <c>null</c>
    /// removes the section.</summary>
    public static Task<JsonElement> SetTrunkAutoTranslateAsync(this PbxManageApi api, PbxScope scope, string trunkId, bool on, CancellationToken ct = default)
        => api.UpdateTrunkAsync(scope, trunkId, new JsonObject
        {
            ["autoTranslate"] = on ? new JsonObject { ["enabled"] = true } : null,
        }, ct: ct);

    /// <summary>The trunk test call — an ordinary <c>myCall.start</c> aimed at a
    /// digits destination on this exact trunk.</summary>
    public static Task<JsonElement> TrunkTestCallAsync(this PbxManageApi api, PbxScope scope, string trunkId, string number, CancellationToken ct = default)
        => api.SendAsync("myCall.start", scope, PbxTrunkModel.TestCallBody(trunkId, number), ct: ct);

    /// <summary>Create or replace one admin DID (<c>lines.set</c>). The reply comes back for
    /// the caller to surface.</summary>
    public static Task<JsonElement> UpsertLineAsync(this PbxManageApi api, PbxScope scope, JsonObject line, CancellationToken ct = default)
        => api.SendAsync("lines.set", scope, new JsonObject { ["upsert"] = new JsonArray(line) }, ct: ct);

    /// <summary>The Discovered section — `lines.observations`. <c>trunkId</c>, when
    /// given, narrows it to observations that trunk happened to see.</summary>
    public static async Task<IReadOnlyList<PbxDiscovered>> DiscoveredAsync(this PbxManageApi api, PbxScope scope, string? trunkId, CancellationToken ct = default)
        => PbxTrunkModel.Discovered(await api.SendAsync("lines.observations", scope, ct: ct).ConfigureAwait(false), trunkId);

    /// <summary>Promote or ignore ONE observation (<c>lines.observationsAction</c>).</summary>
    public static Task<JsonElement> DiscoveredActionAsync(this PbxManageApi api, PbxScope scope, string trunkId, string number, string action, CancellationToken ct = default)
        => api.SendAsync("lines.observationsAction", scope, new JsonObject { ["trunkId"] = trunkId, ["number"] = number, ["action"] = action }, ct: ct);

    /// <summary>Run the Trunk Diagnosis battery (<c>trunks.diagRun</c>): returns the command id
    /// to poll.</summary>
    public static async Task<string?> RunTrunkDiagAsync(this PbxManageApi api, PbxScope scope, string trunkId, CancellationToken ct = default)
        => PhoneJson.Str(await api.SendAsync("trunks.diagRun", scope, new JsonObject { ["trunkId"] = trunkId }, ct: ct).ConfigureAwait(false), "commandId");

    /// <summary>The latest durable diagnosis — `trunks.diagGet` (<c>trunkId</c> as a QUERY
    /// argument).</summary>
    public static async Task<PbxTrunkDiag?> TrunkDiagAsync(this PbxManageApi api, PbxScope scope, string trunkId, CancellationToken ct = default)
        => PbxTrunkDiag.Parse(PhoneJson.Obj(await api.SendAsync("trunks.diagGet", scope, query: Q(trunkId), ct: ct).ConfigureAwait(false), "diag"));

    /// <summary>The registration-history tab (<c>operators.regHistory</c>, <c>trunkId</c> as a
    /// QUERY argument).</summary>
    public static async Task<IReadOnlyList<PbxTrunkRegEvent>> TrunkRegHistoryAsync(this PbxManageApi api, PbxScope scope, string trunkId, CancellationToken ct = default)
        => PbxTrunkModel.RegHistory(await api.SendAsync("operators.regHistory", scope, query: Q(trunkId), ct: ct).ConfigureAwait(false));

    /// <summary>The machine observation projection (`observations.get` with
    /// <c>parts=machine</c>) for one trunk.</summary>
    public static async Task<PbxMachineTrunk?> MachineTrunkAsync(this PbxManageApi api, PbxScope scope, string trunkId, CancellationToken ct = default)
        => PbxTrunkModel.MachineTrunk(await api.SendAsync("observations.get", scope,
            query: new Dictionary<string, string> { ["parts"] = "machine" }, ct: ct).ConfigureAwait(false), trunkId);

    /// <summary>The dedicated PBX VM's assigned address (`vm.status`).
    /// <c>null</c> when the <c>vm</c> object is absent.</summary>
    public static async Task<string?> PbxStaticIpAsync(this PbxManageApi api, PbxScope scope, CancellationToken ct = default)
    {
        // The reply's vm object is looked up first, so a missing vm gives null rather than a
        // failed read of staticIp.
        var vm = PhoneJson.Obj(await api.SendAsync("vm.status", scope, ct: ct).ConfigureAwait(false), "vm");
        // The result type still allows null when vm is present, so callers handle null in both
        // cases.
        return vm is null ? null : PhoneJson.Str(vm.Value, "staticIp");
    }

    /// <summary>
    /// trunkId goes in the query rather than the args body for diagGet and regHistory. A fresh
    /// dictionary is built for each call, so no request shares one.
    /// </summary>
    private static Dictionary<string, string> Q(string trunkId) => new() { ["trunkId"] = trunkId };
}
