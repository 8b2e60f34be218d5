using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.Offline;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// PA transport for on-demand recording: start and stop run as PA operations on the
/// call's reference; calls without one go to the cloud backend.
/// </summary>
public sealed partial class PaRecordBackend(IRecordBackend cloud, PaOpsEngine ops,
    Func<string, string?> callRefOf, Func<long>? nowMs = null) : IRecordBackend
{
    private readonly Func<long> _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    private readonly Dictionary<string, PhoneOnDemandRecording> _local = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PhoneRecordCommandOutcome> _commands = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();

    public async Task<PhoneRecordCommand> SetAsync(string? callId, bool start, CancellationToken ct)
    {
        // Without a call reference the cloud handles the command.
        var cref = callRefOf(callId!);
        if (cref is null) return await cloud.SetAsync(callId, start, ct).ConfigureAwait(false);

        // The call id is sent only when it differs from the reference.
        var r = await ops.RunAsync(PaOpRequest.Record(cref, start, callId == cref ? null : callId),
            ct).ConfigureAwait(false);
        // A cloud body is used only when the operation was not refused.
        if (r.Cloud?.Body is { ValueKind: JsonValueKind.Object } b && !r.Refused)
            return PhoneJson.RecordCommand(b);
        // Served locally the offline world speaks the operation's own refusal shape.
        if (r.Offline && r.Error is PhoneApiException own) throw own;
        if (r.Refused) throw Refusal(r, start);
        var opId = r.OpId;
        lock (_lock)
        {
            // Only applied operations update the local recording state, keyed by call reference.
            // Data must be present when applied.
            if (r.Phase == PaOpPhase.Applied) _local[cref] = OnDemandOf(r.Data!, start);
            if (opId is not null)
                _commands[opId] = new PhoneRecordCommandOutcome(opId, r.Phase == PaOpPhase.Applied ? "done" : "queued", null);
        }
        // Without a call id, the reference stands in as the returned id.
        return new PhoneRecordCommand(callId ?? cref, opId, PaWire.Str(r.Data, "notice"));
    }

    /// <summary>The PA's recording state mapped onto the on-demand states.</summary>
    public PhoneOnDemandRecording OnDemandOf(JsonObject d, bool start)
    {
        var raw = PaWire.Str(d, "recording");
        var state = raw switch
        {
            "recording" or "point" => "recording",
            "consent" => "consent",
            "off" or "stopped" or "ended" => "stopped",
            _ => start ? "recording" : "stopped",
        };
        // Without a PA "since", a recording state is stamped with now. Other states get none.
        var since = PaTime.Ms(PaWire.Str(d, "since")) ?? (state == "recording" ? _now() : null);
        return new PhoneOnDemandRecording(state, since, PaWire.Str(d, "notice"));
    }

    /// <summary>
    /// The refusal as an API error: the operation's own error when it carries no reason,
    /// otherwise a 409 that names why.
    /// </summary>
    private static Exception Refusal(PaOpResult r, bool start)
    {
        // The operation's own error passes through only when there is no reason key.
        if (r.Error is PhoneApiException own && r.ReasonKey is null) return own;
        var reason = r.Code switch
        {
            "not_authorized" => r.Detail == "law_forbidden" ? "forbidden" : "not_allowed_for_you",
            _ => r.Detail ?? r.Code,
        };
        // Start refusals always read record_unavailable. Stop refusals use the code, or
        // "unavailable" when there is none.
        var body = new JsonObject { ["error"] = start ? "record_unavailable" : r.Code ?? "unavailable", ["reason"] = reason };
        return PhoneApiException.From(409, body.ToJsonString());
    }
}
