using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.Offline;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// PA transport for <c>call.start</c> / <c>call.status</c> / <c>call.cancel</c>.
/// Success bodies stay whatever the cloud returned; calls that cannot go through the PA
/// are passed to the cloud backend.
/// </summary>
public sealed class PaConnectBackend(IConnectBackend cloud, PaOpsEngine ops) : IConnectBackend
{
    private readonly HashSet<string> _pbx = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();

    public Task<PhoneClickLines> LinesAsync(string ownerId, CancellationToken ct)
        => cloud.LinesAsync(ownerId, ct);

    public async Task<PhoneClickStarted> ConnectAsync(string ownerId, string locationId,
        string number, string connectionId, string? via, CancellationToken ct)
    {
        // `via` names a caller's own registered line and only the cloud knows which one,
        // so an operation carrying it takes the cloud's own path.
        var dial = via is null ? PaCallActions.DialTo(number) : null;
        // A `via`, or a number that gives no dial string, goes to the cloud unchanged.
        if (dial is null) return await cloud.ConnectAsync(ownerId, locationId, number, connectionId, via, ct).ConfigureAwait(false);

        var r = await ops.RunAsync(PaOpRequest.CallStart(dial, connectionId, null, number), ct).ConfigureAwait(false);
        if (PaOpException.Of(r) is { } fail) throw fail;
        if (r.Cloud?.Body is { ValueKind: JsonValueKind.Object } b)
            return PhoneJson.ClickStarted(b);
        // Without a cloud body or an operation id, the call cannot be tracked. It is reported as
        // indeterminate rather than started.
        var opId = r.OpId
            ?? throw new PaOpException(r with { Phase = PaOpPhase.Unknown, Code = "indeterminate" });
        // Registering the id routes later StatusAsync calls to the PA read. The lock guards
        // against overlapping calls.
        lock (_lock) _pbx.Add(opId);
        return new PhoneClickStarted(opId, locationId, true, number, null, null, false);
    }

    public Task<PhoneClickStarted> ConnectManualAsync(string ownerId, string locationId,
        string number, string myPhone, string? via, CancellationToken ct)
        => cloud.ConnectManualAsync(ownerId, locationId, number, myPhone, via, ct);

    /// <summary>
    /// A PA operation id always goes to the PA read, and a PA outage must not look like
    /// a call that no longer exists.
    /// </summary>
    public async Task<PhoneClickStatus> StatusAsync(string ownerId, string locationId,
        string commandId, CancellationToken ct)
    {
        bool mine;
        // Ids not registered here go to the cloud. That covers cloud command ids and ids from
        // before this instance existed, since the set lives only in memory.
        lock (_lock) mine = _pbx.Contains(commandId);
        if (!mine) return await cloud.StatusAsync(ownerId, locationId, commandId, ct).ConfigureAwait(false);

        var r = await ops.ReadAsync("call.status",
            new JsonObject { ["opId"] = commandId }).ConfigureAwait(false);
        // Only an explicit not_found becomes 404. Every other failure becomes offline status 0.
        return r switch
        {
            PaOutcome.Ok ok => StatusOf(ok.Data),
            PaOutcome.Failed { Code: "not_found" } => throw new PhoneApiException(404, "not_found", "not_found"),
            _ => throw new PhoneApiException(0, "offline", "pbx_unreachable"),
        };
    }

    public async Task<PhoneClickCancel> CancelAsync(string ownerId, string locationId,
        string commandId, CancellationToken ct)
    {
        // Cancel, unlike status, is not routed through the registered ids. Every command id goes
        // to the PA operation.
        var r = await ops.RunAsync(PaOpRequest.CallCancel(commandId), ct).ConfigureAwait(false);
        if (PaOpException.Of(r) is { } fail) throw fail;
        if (r.Cloud?.Body is { ValueKind: JsonValueKind.Object } b) return PhoneJson.ClickCancel(b);
        // A refusal must not read as “cancelled” — an operator would
        // trust a button that did nothing.
        if (r.Data is { } bus && bus["cancelled"] is JsonValue cv && cv.TryGetValue<bool>(out var c) && !c)
            throw new PhoneApiException(409, PaWire.Str(bus, "reason") ?? "too_late", "too_late");
        // Only an operation the PA already applied returns the "cancelled" reason. Other phases
        // return the plain result.
        return r.Phase is PaOpPhase.Applied
            ? new PhoneClickCancel(false, "failed", "cancelled")
            : new PhoneClickCancel(true, null, null);
    }

    public static PhoneClickStatus StatusOf(JsonObject d)
    {
        var result = d["result"] as JsonObject;
        // Values inside "result" win over top-level ones. The reason finally falls back to
        // err.code.
        var stage = PaWire.Str(result, "stage") ?? PaWire.Str(d, "stage");
        var reason = PaWire.Str(result, "reason") ?? PaWire.Str(d, "reason")
            ?? PaWire.Str(d["err"] as JsonObject, "code");
        // A failed or indeterminate operation without a stage reads as failed.
        if (stage is null && (PaWire.Str(d, "state") is "failed" or "indeterminate")) stage = "failed";
        // Stages not listed here, or no stage at all, read as queued. For example, "ended" becomes
        // "done".
        var state = stage switch { "calling_you" => "ringing", "failed" => "failed",
            "connected" or "ended" => "done", _ => "queued" };
        return new PhoneClickStatus(state, stage ?? "queued", reason);
    }
}
