using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// The device-management calls. Bodies are key-pinned: connectionId for a device, operatorId for a legacy one — a device call
/// for an operator with several connections must not answer for the wrong one's phone.
/// </summary>
public static class PbxDeviceApi
{
    static Dictionary<string, string> Q(string k, string v) => new() { [k] = v };

    /// <summary>The per-operator device report. <c>ok:false</c> (no_pbx) propagates.</summary>
    public static async Task<PbxDeviceReport> DeviceReportAsync(this PbxManageApi api, PbxScope scope, string connectionId, CancellationToken ct = default) =>
        PbxDeviceModel.Report(await api.SendAsync("operators.deviceReport", scope, query: Q("connectionId", connectionId), ct: ct).ConfigureAwait(false));

    /// <summary>The device's registration stability.</summary>
    public static async Task<PbxStability> StabilityAsync(this PbxManageApi api, PbxScope scope, PbxDeviceRef d, CancellationToken ct = default)
    {
        // The null-forgiving id means the caller must fill OperatorId for a legacy ref and
        // ConnectionId otherwise.
        var q = d.Legacy ? Q("operatorId", d.OperatorId!) : Q("connectionId", d.ConnectionId!);
        return PbxDeviceModel.Stability(await api.SendAsync("operators.regStability", scope, query: q, ct: ct).ConfigureAwait(false), d);
    }

    /// <summary>The last 6 registration entries. connectionId-keyed.</summary>
    public static async Task<IReadOnlyList<PbxDeviceRegEvent>> RegHistoryAsync(this PbxManageApi api, PbxScope scope, string connectionId, CancellationToken ct = default)
    {
        var q = new Dictionary<string, string> { ["connectionId"] = connectionId, ["limit"] = "6" };
        return PbxDeviceModel.History(await api.SendAsync("operators.regHistory", scope, query: q, ct: ct).ConfigureAwait(false));
    }

    /// <summary>How the device gets pushed. Keyed by operatorId; the connectionId picks the device's own channel.</summary>
    public static async Task<PbxPushChannel> PushChannelAsync(this PbxManageApi api, PbxScope scope, string operatorId, string connectionId, CancellationToken ct = default) =>
        PbxDeviceModel.Push(await api.SendAsync("operators.pushChannel", scope, query: Q("operatorId", operatorId), ct: ct).ConfigureAwait(false), connectionId);

    /// <summary>Queue an on-device diagnostic probe. Returns the queued request's id so the caller can poll it.</summary>
    public static async Task<string?> DeviceDiagAsync(this PbxManageApi api, PbxScope scope, string connectionId, CancellationToken ct = default)
    {
        JsonElement r = await api.SendAsync("operators.deviceDiag", scope, body: new JsonObject { ["connectionId"] = connectionId }, ct: ct).ConfigureAwait(false);
        // Any other shape, such as a missing request or a non-string id, gives null and nothing to
        // poll.
        return r.ValueKind is JsonValueKind.Object && r.TryGetProperty("request", out JsonElement rq) && rq.ValueKind is JsonValueKind.Object && rq.TryGetProperty("id", out JsonElement id) && id.ValueKind is JsonValueKind.String ? id.GetString() : null;
    }

    /// <summary>Mint fresh SIP passwords for ONE device and hand back ITS credentials.</summary>
    public static async Task<PbxAddedOperator> ResetDeviceAsync(this PbxManageApi api, PbxScope scope, PbxDeviceRef d, CancellationToken ct = default)
    {
        // A legacy device has no connection, so its reset goes through the operator-wide staff
        // call.
        if (d.Legacy) return await PbxStaffApi.ResetCredentialsAsync(api, scope, d.OperatorId!, ct).ConfigureAwait(false);
        return Credentials(await api.SendAsync("operators.connectionsReset", scope, body: PbxDeviceModel.ConnectionBody(d), ct: ct).ConfigureAwait(false), d.ConnectionId!);
    }

    /// <summary>
    /// Pick OUR device's block, else the first: a reset hands back a device's NEW password, and the phone must log in with THIS
    /// device's line, not the first one in the list.
    /// </summary>
    internal static PbxAddedOperator Credentials(JsonElement raw, string connectionId)
    {
        // A body that is not an object, or has no credentials array, yields an all-null result
        // rather than throwing.
        if (raw.ValueKind is not JsonValueKind.Object || !raw.TryGetProperty("credentials", out JsonElement creds) || creds.ValueKind is not JsonValueKind.Array) return new PbxAddedOperator(null, null, null, null, null, null, null);
        JsonElement? c = null;
        foreach (JsonElement e in creds.EnumerateArray()) if (e.ValueKind is JsonValueKind.Object)
        {
            // An exact connectionId match wins at once; otherwise the first object block is kept.
            // With blocks [A, B] and B matching, B is chosen; if none matches, A is chosen.
            // Non-object entries are skipped.
            if (e.TryGetProperty("connectionId", out JsonElement cid) && cid.ValueKind is JsonValueKind.String && cid.GetString() == connectionId) { c = e; break; }
            c ??= e;
        }
        // Reached when the array is empty or holds no objects.
        if (c is not JsonElement cred) return new PbxAddedOperator(null, null, null, null, null, null, null);
        PbxSecret? secret = cred.TryGetProperty("password", out JsonElement p) && p.ValueKind is JsonValueKind.String ? new PbxSecret(p.GetString().AsSpan()) : null;
        // A port that is not a whole number within Int32 range becomes null.
        int? port = cred.TryGetProperty("port", out JsonElement port0) && port0.ValueKind is JsonValueKind.Number && port0.TryGetInt32(out int p32) ? p32 : null;
        // An empty string counts as absent, so the fallback above still applies.
        static string? Text(string k, ref JsonElement a) => a.TryGetProperty(k, out JsonElement e) && e.ValueKind is JsonValueKind.String && e.GetString() is { Length: > 0 } s ? s : null;
        // The registrar host falls back to sipDomain; the first field is always null here.
        return new PbxAddedOperator(null, secret, Text("sipUsername", ref cred), Text("registrarHost", ref cred) ?? Text("sipDomain", ref cred), Text("sipDomain", ref cred), port, Text("transport", ref cred));
    }

    /// <summary>End a device.</summary>
    public static Task<JsonElement> RevokeDeviceAsync(this PbxManageApi api, PbxScope scope, PbxDeviceRef d, CancellationToken ct = default) =>
        d.Legacy ? PbxStaffApi.RevokeOperatorAsync(api, scope, d.OperatorId!, ct)
                 : api.SendAsync("operators.connectionsRevoke", scope, body: PbxDeviceModel.ConnectionBody(d), ct: ct);
}
