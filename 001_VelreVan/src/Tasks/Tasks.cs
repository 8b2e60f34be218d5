using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Tasks;

/// <summary>The outcome of writing a callback case, as reported by the backend.</summary>
public abstract record CallbackCaseResult {
    /// <summary>Success: the callback item and the refreshed callback list.</summary>
    public sealed record Ok(PhoneCallback Item, PhoneCallbacks List, bool Created = false, bool Merged = false,
        bool Reopened = false, string? FillMode = null, string? FillReason = null,
        bool Replayed = false) : CallbackCaseResult;

    /// <summary>Maps a failed call to an outcome.</summary>
    public static CallbackCaseResult FromError(Exception e) {
        if (e is not PhoneApiException p) return RetryLater.Instance; // not an API error: retry.
        // Offline, 5xx, 401, 408 and 429 are treated as transient: retry.
        if (p.Offline || p.Status is >= 500 or 401 or 408 or 429) return RetryLater.Instance;
        // A body that is not a JSON object becomes a default element, whose kind is Undefined, so
        // the Held and Busy arms below fall back to an empty name instead of reading from it.
        var b = p.Body is { ValueKind: JsonValueKind.Object } bb ? bb : default;
        // Each arm matches status and code together, so a 409 with any other code, or a 404
        // without "not_found", ends in Rejected. An empty code is reported as "http_" plus the
        // status, for example "http_403".
        return p switch {
            { Status: 404, Code: "not_found" } => Closed.Instance,
            { Status: 409, Code: "case_held" } => new Held(b.ValueKind == JsonValueKind.Object
                ? PhoneJson.Str(PhoneJson.Obj(b, "holder"), "name") ?? "" : ""),
            { Status: 409, Code: "case_busy" } => new Busy(b.ValueKind == JsonValueKind.Object
                ? PhoneJson.Str(PhoneJson.Obj(b, "lease"), "name") ?? "" : ""),
            { Status: 409, Code: "case_closed" } => Closed.Instance,
            _ => new Rejected(p.Code.Length > 0 ? p.Code : $"http_{p.Status}", p.Status), // 403 product/scope, 400, …
        };
    }

    /// <summary>
    /// Each flag is true only when the field holds true. A missing value counts as false.
    /// </summary>
    public static Ok FromJson(JsonElement o) => new(
        PhoneJson.Obj(o, "item") is { } i ? PhoneJson.CallbackItem(i) : null,
        PhoneJson.Callbacks(o),
        PhoneJson.Bool(o, "created") == true,
        PhoneJson.Bool(o, "merged") == true,
        PhoneJson.Bool(o, "reopened") == true,
        PhoneJson.Str(o, "fillMode"),
        PhoneJson.Str(o, "fillReason"),
        PhoneJson.Bool(o, "replayed") == true);

    /// <summary>Retryable: no network or transient backend error.</summary>
    public sealed record RetryLater : CallbackCaseResult { public static readonly RetryLater Instance = new(); }

    /// <summary>The case is held by someone else.</summary>
    public sealed record Held(string Name) : CallbackCaseResult;

    /// <summary>The case is busy: someone else holds the lease.</summary>
    public sealed record Busy(string Name) : CallbackCaseResult;

    /// <summary>The case is closed/not found. Nothing to do.</summary>
    public sealed record Closed : CallbackCaseResult { public static readonly Closed Instance = new(); }

    /// <summary>Refused by the product (403) or invalid input (400). Not retryable.</summary>
    public sealed record Rejected(string Code, int Status) : CallbackCaseResult;
}

/// <summary>Notification settings of the callback tasks, read from the "tasks" object of a policy: playing the
/// sound, the gap between sounds and the snooze time, in minutes.</summary>
public sealed record PhoneTaskPolicy(bool Sound = true, int SoundGapMin = 2, int SnoozeMin = 10) {
    public static readonly PhoneTaskPolicy Default = new();

    /// <summary>Reads the policy; missing values fall back to the defaults and the numbers are clamped.</summary>
    public static PhoneTaskPolicy Of(JsonElement? policy) {
        // A null policy, or one without a "tasks" object, returns the shared Default instance.
        if (policy is not { } p || PhoneJson.Obj(p, "tasks") is not { } t) return Default;
        // Sound stays on unless the policy gives a value for "sound".
        bool sound = PhoneJson.Bool(t, "sound") ?? true;
        // The gap may be 0 but never above 60. For example, 90 becomes 60 and -5 becomes 0.
        int gap = Math.Clamp(PhoneJson.Int(t, "soundGapMin") ?? Default.SoundGapMin, 0, 60);
        // Snooze is kept between 1 and 240 minutes, so it is never zero. For example, 0 becomes 1
        // and 500 becomes 240.
        int snooze = Math.Clamp(PhoneJson.Int(t, "snoozeMin") ?? Default.SnoozeMin, 1, 240);
        return new PhoneTaskPolicy(sound, gap, snooze);
    }
}
