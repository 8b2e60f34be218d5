using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Offline;

/// <summary>One queued phone operation — the pure unit on the way to the PBX.</summary>
/// <param name="Op">Wire op name.</param>
/// <param name="Key">Coalescing key (same key replaces a pending request).</param>
/// <param name="Args">Wire op args.</param>
/// <param name="Cloud">Optional best-effort cloud mark (null = none).</param>
/// <param name="Field">Optimistic-UI field id for status-probe coalescing, or null.</param>
public sealed record PaOpRequest(
    string Op, string Key, JsonObject Args, PaCloudCall? Cloud = null, string? Field = null)
{
    /// <summary>A terminal hangup must never be stranded behind a dead link.</summary>
    public bool SafeStop => Op == "call.cancel"
        || (Op == "record.set" && Args["on"] is JsonValue v && v.TryGetValue<bool>(out bool on) && !on);
    /// <summary>True unless the link is the only way to make this op true.</summary>
    public bool Live => PaWire.Live.Contains(Op) && !SafeStop;
    /// <summary>Gateway-log feature tag for this op.</summary>
    public string? Feature => PaWire.OpFeature.GetValueOrDefault(Op);
    /// <summary>The args as the JSON text for the PBX Msg.</summary>
    public string ArgsJson => Args.ToJsonString(PaWire.Json);

    public static PaOpRequest Dnd(bool on, string? until = null)
    {
        var a = new JsonObject { ["dnd"] = on };
        // An expiry is sent only with dnd on; turning dnd off always clears without one.
        if (on && until is not null) a["until"] = until;
        return new PaOpRequest("self.set", "self:dnd", a,
            new PaCloudCall("/sip/my-dnd", new JsonObject { ["on"] = on }, true), "dnd");
    }

    public static PaOpRequest Pause(bool on, string? reason = null)
    {
        var a = new JsonObject { ["pause"] = on };
        var c = new JsonObject { ["paused"] = on };
        // The reason is kept only when pausing, and then goes to both the PBX args and the cloud
        // body so the two agree.
        if (on && reason is not null) { a["reason"] = reason; c["reason"] = reason; }
        return new PaOpRequest("self.set", "self:pause", a,
            new PaCloudCall("/sip/my-pause", c, true), "pause");
    }

    /// <summary>
    /// The key includes the group, so changes to different queues stay queued side by side.
    /// </summary>
    public static PaOpRequest Queue(string group, string? groupExt, bool member) => new(
        "self.set", "self:queue:" + group,
        new JsonObject { ["queue"] = new JsonObject { ["group"] = group, ["member"] = member } },
        // Cloud mark only when the VoIP table knows the group.
        groupExt is null ? null
            : new PaCloudCall("/sip/my-queues", new JsonObject { ["group"] = groupExt, ["logged"] = member }, true),
        "queue");

    /// <summary>
    /// Ready always sends wrapup false; the PBX op goes even when no cloud mark is made.
    /// </summary>
    public static PaOpRequest Ready(string? callId) => new(
        "self.set", "self:wrapup",
        new JsonObject { ["wrapup"] = false },
        // Cloud mark only when wrap-up was server-known.
        callId is null ? null : new PaCloudCall("/sip/my-wrapup", new JsonObject { ["callId"] = callId }, true),
        "wrapup");

    public static PaOpRequest DefaultLine(string via) => new(
        "self.set", "self:defaultLine",
        new JsonObject { ["defaultLine"] = via },
        new PaCloudCall("/sip/my-lines/default", new JsonObject { ["via"] = via }, true), "defaultLine");

    /// <summary>
    /// Extension wins over number; with neither, forward is sent as JSON null in both bodies, which
    /// clears forwarding.
    /// </summary>
    public static PaOpRequest Forward(string? extension, string? number) => new(
        "self.set", "self:forward",
        new JsonObject { ["forward"] = extension is not null ? new JsonObject { ["extension"] = extension }
                                     : number is not null ? new JsonObject { ["number"] = number } : null },
        new PaCloudCall("/sip/my-forward", new JsonObject
        {
            ["forward"] = extension is not null
                ? new JsonObject { ["always"] = new JsonObject { ["kind"] = "extension", ["extension"] = extension } }
                : number is not null
                    ? new JsonObject { ["always"] = new JsonObject { ["kind"] = "number", ["number"] = number } }
                    : null
        }, true), "forward");

    /// <summary>
    /// The cloud mark uses cloudNumber when given, otherwise the dialled target.
    /// </summary>
    public static PaOpRequest CallStart(string to, string? myNumber = null, string? line = null, string? cloudNumber = null)
    {
        var a = new JsonObject { ["to"] = to };
        if (line is not null) a["line"] = line;
        if (myNumber is not null) a["via"] = new JsonObject { ["myNumber"] = myNumber };
        // My Number identity rides in the args; the cloud mark goes as my-call.
        PaCloudCall? cloud = myNumber is null ? null
            : new PaCloudCall("/sip/my-call", new JsonObject { ["number"] = cloudNumber ?? to, ["connectionId"] = myNumber }, false);
        // The key joins target, identity and line, so only an identical call replaces a pending
        // one; null parts become empty text, e.g. "call:201||".
        return new PaOpRequest("call.start", "call:" + to + "|" + myNumber + "|" + line, a, cloud);
    }

    /// <summary>
    /// Each cancel is keyed by the op it targets, so cancels for different calls never replace one
    /// another.
    /// </summary>
    public static PaOpRequest CallCancel(string opId) => new(
        "call.cancel", "cancel:" + opId, new JsonObject { ["opId"] = opId },
        new PaCloudCall("/sip/my-call/cancel", new JsonObject { ["commandId"] = opId }, false));

    public static PaOpRequest Linecheck(string? deviceId)
    {
        var body = new JsonObject();
        if (!string.IsNullOrEmpty(deviceId)) body["deviceId"] = deviceId;
        // The device id goes only to the cloud body; the PBX op always gets empty args, and the
        // fixed key means a newer line check replaces any pending one.
        return new PaOpRequest("linecheck.start", "linecheck", new JsonObject(),
            new PaCloudCall("/sip/my-linecheck", body, false));
    }

    // Queued call-record op: the cloud call id is sent only when known.
    public static PaOpRequest Record(string callRef, bool on, string? cloudCallId)
    {
        // Recording stops count as SafeStop, so they are not held back as live-only ops.
        var body = new JsonObject { ["action"] = on ? "start" : "stop" };
        if (cloudCallId is not null) body["callId"] = cloudCallId;
        return new PaOpRequest("record.set", "record:" + callRef,
            new JsonObject { ["callRef"] = callRef, ["on"] = on },
            new PaCloudCall("/sip/my-record", body, false));
    }

    /// <summary>Callback mark (no cloud call).</summary>
    public static PaOpRequest CallbackMark(string callRef, string caseRev, string mark) => new(
        "callback.mark", "cbmark:" + callRef,
        new JsonObject { ["callRef"] = callRef, ["caseRev"] = caseRev, ["mark"] = mark }, null);
}
