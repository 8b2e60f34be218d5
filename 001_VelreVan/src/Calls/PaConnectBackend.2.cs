using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.Offline;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// On a claimed PBX office desk the call itself goes through the PBX local worker's
/// <c>call.start</c>; the cloud's confirmed answer wins when it arrived. Everything
/// else — the roster, manual calls, calls through a chosen line and numbers that
/// fail <see cref="PaCallActions.DialTo"/> — goes to the inner cloud backend unchanged.
/// </summary>
public sealed class PaConnectBackend : IConnectBackend
{
    /// <summary>
    /// Calls with a chosen line never reach the PBX, since DialTo is skipped when via is set.
    /// </summary>
    private IConnectBackend cloud;
    private PaOpsEngine ops;

    // call.start ids the cloud did not answer: their status is polled from the PBX,
    // all others from the cloud.
    private readonly HashSet<string> _pbx = new(StringComparer.Ordinal);
    /// <summary>
    /// The id set is shared between concurrent connect and status calls, so every access takes this
    /// lock.
    /// </summary>
    private readonly Lock _lock = new();

    public PaConnectBackend(IConnectBackend cloud, PaOpsEngine ops)
    {
        this.cloud = cloud;
        this.ops = ops;
    }

    /// <summary>The roster, read from the cloud backend unchanged.</summary>
    public Task<PhoneClickLines> LinesAsync(string ownerId, CancellationToken ct) =>
        cloud.LinesAsync(ownerId, ct);

    /// <summary>Local PBX; anything else to the cloud backend.</summary>
    public async Task<PhoneClickStarted> ConnectAsync(
        string ownerId, string locationId, string number, string? connectionId, string? via,
        CancellationToken ct)
    {
        // Only a validated destination without a chosen line goes to the local PBX.
        var to = via is null ? PaCallActions.DialTo(number) : null;
        if (to is null)
            return await cloud.ConnectAsync(ownerId, locationId, number, connectionId, via, ct).ConfigureAwait(false);

        // The raw number is passed alongside the normalized destination, so the PBX can record
        // what was typed.
        var result = await ops.RunAsync(PaOpRequest.CallStart(to, connectionId, null, number), ct).ConfigureAwait(false);
        if (PaOpException.Of(result) is { } error) throw error;
        // A confirmed cloud answer wins; its id is not added to _pbx, so its status is polled from
        // the cloud.
        if (result.Cloud?.Body is { ValueKind: JsonValueKind.Object } body)
            return PhoneJson.ClickStarted(body);
        // Without a cloud body the PBX op id becomes the command id that later status and cancel
        // calls use.
        if (result.OpId is not { } commandId)
            // No id to follow: never claim starting.
            throw new PaOpException(result with { Phase = PaOpPhase.Unknown, Code = "indeterminate" });
        // Registration happens before returning, so the first status poll for this id already goes
        // to the PBX.
        lock (_lock) _pbx.Add(commandId);
        return new PhoneClickStarted(
            CommandId: commandId,
            LocationId: locationId,
            Published: true,
            CallerName: number,
            CallerCallId: null,
            Via: null,
            TransferPending: false);
    }

    /// <summary>Manual calls always take the cloud backend's path.</summary>
    public Task<PhoneClickStarted> ConnectManualAsync(
        string ownerId, string locationId, string number, string? myPhone, string? via,
        CancellationToken ct) => cloud.ConnectManualAsync(ownerId, locationId, number, myPhone, via, ct);

    /// <summary>
    /// The call.status poll for ids the PBX started; all others from the cloud.
    /// not_found reaches the app as a 404 ApiException; any other miss as offline.
    /// </summary>
    public async Task<PhoneClickStatus> StatusAsync(
        string ownerId, string locationId, string commandId, CancellationToken ct)
    {
        bool pbx;
        // Ids are never removed, so the set grows for the life of this backend.
        lock (_lock) pbx = _pbx.Contains(commandId);
        if (!pbx) return await cloud.StatusAsync(ownerId, locationId, commandId, ct).ConfigureAwait(false);

        // This read takes no cancellation token, so cancelling a poll does not stop the PBX read.
        var result = await ops.ReadAsync("call.status", new JsonObject { ["opId"] = commandId }).ConfigureAwait(false);
        return result switch
        {
            PaOutcome.Ok ok => StatusOf(ok.Data),
            PaOutcome.Failed { Code: "not_found" } =>
                throw new PhoneApiException(404, "not_found", "not_found"),
            _ => throw new PhoneApiException(0, "offline", "pbx_unreachable"),
        };
    }

    /// <summary>
    /// PBX cancel through the local worker. Too-late (already acked/finished) maps
    /// to a 409: reason echoed, code too_late.
    /// </summary>
    public async Task<PhoneClickCancel> CancelAsync(
        string ownerId, string locationId, string commandId, CancellationToken ct)
    {
        var result = await ops.RunAsync(PaOpRequest.CallCancel(commandId), ct).ConfigureAwait(false);
        if (PaOpException.Of(result) is { } error) throw error;
        if (result.Cloud?.Body is { ValueKind: JsonValueKind.Object } body)
            return PhoneJson.ClickCancel(body);
        if (result.Data is { } data)
        {
            // Only an explicit false counts as too late; a missing or non-boolean "cancelled"
            // falls through.
            if (data["cancelled"] is JsonValue v && v.TryGetValue<bool>(out var cancelled) && !cancelled)
                throw new PhoneApiException(409,
                    PaWire.Str(data, "reason") ?? "too_late",
                    "too_late");
        }
        // An applied op that reached here without a cloud body returns a failed cancel with reason
        // "cancelled"; any other phase returns a plain success.
        return result.Phase == PaOpPhase.Applied
            ? new PhoneClickCancel(false, "failed", "cancelled")
            : new PhoneClickCancel(true);
    }

    /// <summary>
    /// The PBX trace's stages: "calling_you" is ringing, failed/connected/ended are
    /// terminal, everything before is still queued. A failed or indeterminate trace
    /// that never recorded a stage is failed.
    /// </summary>
    public static PhoneClickStatus StatusOf(JsonObject d)
    {
        var result = d["result"] as JsonObject;
        // The nested result object takes precedence; top-level fields are the fallback.
        var stage = PaWire.Str(result, "stage") ?? PaWire.Str(d, "stage");
        var reason = PaWire.Str(result, "reason") ?? PaWire.Str(d, "reason")
            ?? PaWire.Str(d["err"] as JsonObject, "code");
        var trace = PaWire.Str(d, "state");
        // A failed or indeterminate trace with no recorded stage reports failed instead of queued.
        if (stage is null && trace is "failed" or "indeterminate") stage = "failed";
        var status = stage switch
        {
            "calling_you" => "ringing",
            "failed" => "failed",
            "connected" or "ended" => "done",
            _ => "queued",
        };
        // A missing stage is reported as "queued", matching the status default.
        return new PhoneClickStatus(status, stage ?? "queued", reason);
    }
}
