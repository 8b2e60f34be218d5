/*
 * Routes board console and monitor commands to the local PBX when a pbx delegate is given, and to
 * the cloud delegate otherwise. Each async entry point builds JSON arguments, awaits the PBX
 * outcome, and asks ToCloud whether to retry through the cloud, which happens for NotSent or a
 * failure code in CloudCodes. Ok replies are read through Result, and any other outcome becomes a
 * MonitorFailure via Failure.
 */
using Garvora.Voip;
using System.Text.Json.Nodes;
using VelreVan.SelfServe;

namespace VelreVan.Board;

public static partial class PaBoardCommands
{
    /// <summary>
    /// Failure codes meaning the board can't take the operation; ToCloud reroutes these instead of
    /// reporting an error.
    /// </summary>
    public static readonly IReadOnlySet<string> CloudCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "unsupported_op", "transport_required", "unsupported_version", "policy_required",
    };

    public static bool Routes(PaBoardLocal local, bool ownPlace) => ownPlace && local.Autonomous;

    /// <summary>
    /// Ok, Unknown and all other failure codes stay local, so an Unknown reply is never repeated
    /// through the cloud.
    /// </summary>
    public static bool ToCloud(PaOutcome o) => o switch
    {
        PaOutcome.NotSent => true,
        PaOutcome.Failed f => CloudCodes.Contains(f.Code),
        _ => false,
    };

    /// <summary>
    /// Uses a nested "result" object when present; if that key is missing or not an object, the
    /// whole Data is used.
    /// </summary>
    public static JsonObject Result(PaOutcome.Ok ok) =>
        ok.Data["result"] as JsonObject ?? ok.Data;

    /// <summary>
    /// A local failure in the board's terms: the scope codes the board reports as revoked read as 403,
    /// any other definitive rejection as 400; a reply that never came is a retryable status 0.
    /// </summary>
    public static MonitorFailure Failure(PaOutcome o) => o switch
    {
        PaOutcome.Failed f => new MonitorFailure(
            f.Code is "target_revoked" or "target_forbidden" or "session_not_owned" ? 403 : 400, f.Code,
            f.Details?["reason"] is JsonValue r && r.TryGetValue<string>(out var reason) ? reason : null,
            Retryable: f.RetryAfterMs is not null),
        PaOutcome.Unknown u => new MonitorFailure(0, u.Reason, Retryable: true),
        PaOutcome.NotSent n => new MonitorFailure(0, n.Reason, Retryable: true),
        _ => MonitorFailure.Network,
    };

    public static JsonObject StartArgs(MonitorStartRequest r) => new()
    {
        ["kind"] = "monitor.start", ["callId"] = r.CallId, ["mode"] = MonitorModes.Id(r.Mode),
    };

    public static JsonObject ControlArgs(string monitorId, PhoneSsMonitorMode? mode)
    {
        var a = new JsonObject
        {
            ["kind"] = mode is null ? "monitor.stop" : "monitor.mode",
            ["monitorId"] = monitorId,
        };
        // monitor.stop carries no mode; only a mode change adds one.
        if (mode is { } m) a["mode"] = MonitorModes.Id(m);
        return a;
    }

    /// <summary>
    /// Null tells the caller to use the cloud. An Ok reply lacking a non-empty string monitorId
    /// uses the key as the id, so {"result":{}} with key "k1" gives Accepted("k1").
    /// </summary>
    public static MonitorStartResult? StartResult(PaOutcome o, string key) =>
        ToCloud(o) ? null :
        o is PaOutcome.Ok ok
            ? Result(ok)["monitorId"] is JsonValue jv && jv.TryGetValue<string>(out var id) && id.Length > 0
                ? new MonitorStartResult.Accepted(id)
                : new MonitorStartResult.Accepted(key)
            : new MonitorStartResult.Failed(Failure(o));

    public static (bool Local, MonitorFailure? Failure) ControlResult(PaOutcome o) =>
        ToCloud(o) ? (false, null) : o is PaOutcome.Ok ? (true, null) : (true, Failure(o));

    public static (string Method, JsonObject Args)? Console(ConsoleCommand cmd) => cmd switch
    {
        ConsoleCommand.Reserve { Group: { Length: > 0 } g } => ("board.reserve", new JsonObject { ["groupExtension"] = g }),
        ConsoleCommand.Coach c => ("board.command", new JsonObject
        {
            ["kind"] = c.Attach ? "coach.attach" : "coach.detach", ["callId"] = c.CallId,
        }),
        _ => null,
    };

    public static ConsoleCommandOutcome ConsoleOutcome(ConsoleCommand cmd, PaOutcome.Ok ok)
    {
        var data = Result(ok);
        // Takes "sent" when it is an int, else "extensions"; null when neither is.
        int? bound = data["sent"] is JsonValue v && v.TryGetValue<int>(out var s) ? s
            : data["extensions"] is JsonValue x && x.TryGetValue<int>(out var e) ? e : null;
        return new ConsoleCommandOutcome(cmd is ConsoleCommand.Reserve, bound);
    }

    public static ConsoleCommandError ConsoleError(PaOutcome o)
    {
        var f = Failure(o);
        // The flag is true only for the three revoked-scope codes that Failure maps to 403.
        return new(f.Code, f.Status == 403);
    }

    public static async Task<ConsoleCommandOutcome> SendAsync(
        ConsoleCommand cmd, Func<string, JsonObject, Task<PaOutcome>>? pbx,
        Func<Task<ConsoleCommandOutcome>> cloud)
    {
        // With no pbx, or with a command Console can't map, such as a Reserve with an empty group,
        // the cloud handles it.
        var map = pbx is null ? null : Console(cmd);
        if (map is null) return await cloud();
        var o = await pbx(map.Value.Method, map.Value.Args);
        if (ToCloud(o)) return await cloud();
        // Non-Ok outcomes that stayed local are thrown as ConsoleCommandError.
        return o is PaOutcome.Ok ok ? ConsoleOutcome(cmd, ok) : throw ConsoleError(o);
    }

    public static async Task<MonitorStartResult> StartAsync(
        MonitorStartRequest r, Func<string, JsonObject, Task<PaOutcome>>? pbx,
        Func<Task<MonitorStartResult>> cloud)
    {
        if (pbx is null) return await cloud();
        // The cloud runs only when StartResult returns null, meaning ToCloud chose it.
        return StartResult(await pbx("board.command", StartArgs(r)), r.IdempotencyKey) ?? await cloud();
    }

    public static async Task<MonitorFailure?> ControlAsync(
        string monitorId, PhoneSsMonitorMode? mode,
        Func<string, JsonObject, Task<PaOutcome>>? pbx, Func<Task<MonitorFailure?>> cloud)
    {
        if (pbx is null) return await cloud();
        var (local, failure) = ControlResult(await pbx("board.command", ControlArgs(monitorId, mode)));
        return local ? failure : await cloud();
    }
}
