using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.Offline;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>The panel's on-demand recording. A call that maps to a panel call is started or stopped
/// through the ops engine, and the resulting command is remembered as done or queued. Any other call
/// goes to the cloud backend.</summary>
public sealed class PaRecordBackend : IRecordBackend
{
    private IRecordBackend cloud;
    private PaOpsEngine ops;
    private readonly Func<long> _now;
    private readonly Func<string, string?> callRefOf;
    /// <summary>
    /// Keyed by panel call ref, written only when the engine reports the record op as applied.
    /// </summary>
    private readonly Dictionary<string, PhoneOnDemandRecording> _local = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by op id; MyRecordAsync answers from here first, so a known id never reaches the
    /// cloud.
    /// </summary>
    private readonly Dictionary<string, PhoneRecordCommandOutcome> _commands = new(StringComparer.Ordinal);
    private readonly System.Threading.Lock _lock = new();


    public PaRecordBackend(
        IRecordBackend cloud,
        PaOpsEngine ops,
        Func<string, string?> callRefOf,
        Func<long>? nowMs = null)
    {
        this.cloud = cloud;
        this.ops = ops;
        this.callRefOf = callRefOf;
        _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public async Task<PhoneMyRecord> MyRecordAsync(string? commandId, CancellationToken ct)
    {
        if (commandId is not null)
            lock (_lock)
                if (_commands.TryGetValue(commandId, out var recorded))
                    return new PhoneMyRecord(recorded);
        return await cloud.MyRecordAsync(commandId, ct).ConfigureAwait(false);
    }

    public async Task<PhoneRecordCommand> SetAsync(string callId, bool start, CancellationToken ct)
    {
        // A null ref means the panel does not know the call, so the whole request goes to the
        // cloud backend.
        var cref = callRefOf(callId);
        if (cref is null) return await cloud.SetAsync(callId, start, ct).ConfigureAwait(false);

        var result = await ops.RunAsync(
            PaOpRequest.Record(cref, start, callId != cref ? callId : null), ct).ConfigureAwait(false);
        // A cloud object body wins unless the op was refused; a refusal must still be thrown
        // below.
        if (result.Cloud?.Body is { } cb && cb.ValueKind == System.Text.Json.JsonValueKind.Object && !result.Refused)
            return PhoneJson.RecordCommand(cb);
        // Offline transport failures are rethrown as-is rather than turned into a 409.
        if (result.Offline && result.Error is PhoneApiException transport)
            throw transport;
        if (result.Refused)
            throw Refusal(result, start);

        var opId = result.OpId;
        lock (_lock)
        {
            // Only an applied op changes the local state; a queued op records only its command
            // outcome.
            if (result.Phase == PaOpPhase.Applied) _local[cref] = OnDemandOf(result.Data!, start);
            if (opId is not null)
                _commands[opId] = new PhoneRecordCommandOutcome(
                    opId, result.Phase == PaOpPhase.Applied ? "done" : "queued");
        }
        // Here callId is a non-null string, so the response carries the caller's id, not the ref.
        return new PhoneRecordCommand(callId ?? cref, opId, PaWire.Str(result.Data, "notice"));
    }

    public PhoneOnDemandRecording OnDemandOf(JsonObject d, bool start)
    {
        var k = PaWire.Str(d, "recording");
        // An unknown or missing state falls back to the requested action.
        var mode = k switch { "recording" or "point" => "recording", "consent" => "consent",
            "off" or "stopped" or "ended" => "stopped", _ => start ? "recording" : "stopped" };
        // Receipt time while recording — on-demand is observable at the MOMENT OF RECEIPT.
        var since = PaTime.Ms(PaWire.Str(d, "since")) ?? (mode == "recording" ? _now() : null);
        return new PhoneOnDemandRecording(mode, since, PaWire.Str(d, "notice"), null);
    }

    // A cloud refusal surfaces as the PhoneApiException the cloud would have thrown, so the HTTP
    // layer answers it identically; a rejection the law fold recognised reconstructs that refusal.
    // Ordinary rejections are a 409.
    private static Exception Refusal(PaOpResult r, bool start)
    {
        // An existing cloud exception is reused only when no reason key was recognised.
        if (r.Error is PhoneApiException a && r.ReasonKey is null) return a;
        var reason = r.Code switch
        {
            "not_authorized" => r.Detail == "law_forbidden" ? "forbidden" : "not_allowed_for_you",
            _ => r.Detail ?? r.Code,
        };
        return PhoneApiException.From(409,
            new JsonObject { ["error"] = start ? "record_unavailable" : r.Code ?? "unavailable", ["reason"] = reason }.ToJsonString());
    }
}
