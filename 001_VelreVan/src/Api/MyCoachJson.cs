/*
 * Turns phone API JSON objects into MyCoach status and result records, reading each field through
 * the PhoneJson helpers. A missing nested object becomes null and a missing boolean becomes false.
 * Status and Result share the Capture and Command builders, and Code maps exceptions to short
 * error codes.
 */
using System.Text.Json;

namespace VelreVan.Api;

public sealed record MyCoachResult(string CallId, string? CommandId, MyCoachCommand? Command, MyCoachCapture? Capture, bool Already = false)
{
    /// <summary>
    /// True only when the command state is "queued" and the capture is not on; a missing Capture
    /// counts as not on.
    /// </summary>
    public bool Queued => Command?.State == "queued" && Capture?.IsOn != true;
}

public static class MyCoachJson
{
    public static MyCoach Status(JsonElement o)
        => new(PhoneJson.Bool(o, "available") ?? false,
               PhoneJson.Str(o, "reason"),
               PhoneJson.Objects(o, "calls").Select(c => new MyCoachCall(
                   PhoneJson.Str(c, "callId"),
                   PhoneJson.Str(c, "direction"),
                   Capture(PhoneJson.Obj(c, "capture")))).ToList(),
               Command(PhoneJson.Obj(o, "command")));

    public static MyCoachResult Result(JsonElement o)
        => new(PhoneJson.Str(o, "callId"), PhoneJson.Str(o, "commandId"),
               Command(PhoneJson.Obj(o, "command")), Capture(PhoneJson.Obj(o, "capture")),
               PhoneJson.Bool(o, "already") ?? false);

    private static MyCoachCapture? Capture(JsonElement? c)
        => c is not { } v ? null : new(PhoneJson.Str(v, "state"), PhoneJson.Str(v, "by"), PhoneJson.Str(v, "catchup"));

    private static MyCoachCommand? Command(JsonElement? c)
        => c is not { } v ? null : new(PhoneJson.Str(v, "id"), PhoneJson.Str(v, "state"), PhoneJson.Str(v, "error"));

    /// <summary>
    /// A not-deployed PhoneApiException gives "firmware", otherwise its non-empty Code; an empty
    /// code or any other exception gives "failed".
    /// </summary>
    public static string Code(Exception e) => e is PhoneApiException p ? p.NotDeployed ? "firmware" : p.Code is { Length: > 0 } k ? k : "failed" : "failed";
}
