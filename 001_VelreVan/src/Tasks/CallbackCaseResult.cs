using System;
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Tasks;

/// <summary>
/// The outcome of a callback-case API call. We deliberately do NOT rethrow
/// <c>PhoneApiException</c> for the user-correctable cases (held / busy /
/// closed / validation) — those return as typed values so the
/// UI can render them without try/catching. A transport failure
/// (offline, 5xx, rate limit, timeout, 401) comes back as <see cref="RetryLater"/> so the
/// caller can keep the entered data and retry.
/// </summary>
public abstract record CallbackCaseResult
{
    public sealed record Ok(
        PhoneCallback Item,
        PhoneCallbacks List,
        bool Created = false,
        bool Merged = false,
        bool Reopened = false,
        string? FillMode = null,
        string? FillReason = null,
        bool Replayed = false,
        DeclineOutcome? Declined = null) : CallbackCaseResult;

    /// <summary>
    /// Outcome of a Decline as reported in the <c>declined</c> object of a
    /// success envelope: the echoed preset, the due time, whether the case
    /// was already assigned and who holds it.
    /// </summary>
    public sealed record DeclineOutcome(
        string? Preset,
        long? DueAtMs,
        bool Assigned,
        string? Holder);

    /// <summary>Another operator or process holds the case (409 case_held).</summary>
    public sealed record Held(string Name) : CallbackCaseResult;

    /// <summary>Another operator is already working on the case (409 case_busy). Retry later; don't treat as failure.</summary>
    public sealed record Busy(string Name) : CallbackCaseResult;

    /// <summary>Case is closed / handled (404 not_found or 409 case_closed) — not a failure, it's done.</summary>
    public sealed record Closed : CallbackCaseResult
    {
        public static readonly Closed Instance = new();
    }

    /// <summary>Transient failure (offline / 5xx / rate limit / timeout / 401) — safe to retry.</summary>
    public sealed record RetryLater : CallbackCaseResult
    {
        public static readonly RetryLater Instance = new();
    }

    /// <summary>Any other rejection by the API — surface the code, don't retry.</summary>
    public sealed record Rejected(string Code, int Status) : CallbackCaseResult;

    public static Ok FromJson(JsonElement o)
    {
        var item = o.Obj("item") is { } i ? PhoneJson.CallbackItem(i) : null;
        var list = PhoneJson.Callbacks(o);
        // "== true" turns an absent or null flag into false.
        var created = o.Bool("created") == true;
        var merged = o.Bool("merged") == true;
        var reopened = o.Bool("reopened") == true;
        var fillMode = o.Str("fillMode");
        var fillReason = o.Str("fillReason");
        var replayed = o.Bool("replayed") == true;
        var declined = o.Obj("declined") is { } d
            ? new DeclineOutcome(
                d.Str("preset"),
                d.Long("dueAtMs"),
                d.Bool("assigned") == true,
                d.Obj("holder")?.Str("name"))
            : null;
        return new Ok(item!, list, created, merged, reopened, fillMode, fillReason, replayed, declined);
    }

    public static CallbackCaseResult FromError(Exception e)
    {
        // Anything that is not a PhoneApiException counts as transient, so the entered data is
        // kept for a retry.
        if (e is not PhoneApiException ex) return RetryLater.Instance;
        // Transport checks run before the code match, so a 5xx or 429 that carries a "case_held"
        // code still comes back as RetryLater, never as Held.
        if (ex.Offline || ex.Status >= 500 || ex.Status is 429 or 401 or 408)
            return RetryLater.Instance;
        // A non-object body collapses to default, whose ValueKind is Undefined, so the arms below
        // check the kind before reading holder or lease.
        var body = ex.Body is { ValueKind: JsonValueKind.Object } b ? b : default;

        return ex switch
        {
            { Status: 409, Code: "case_held" }    => new Held(body.ValueKind == JsonValueKind.Object ? body.Obj("holder")?.Str("name") ?? "" : ""),
            { Status: 409, Code: "case_busy" }    => new Busy(body.ValueKind == JsonValueKind.Object ? body.Obj("lease")?.Str("name") ?? "" : ""),
            { Status: 409, Code: "case_closed" }   => Closed.Instance,
            { Status: 404, Code: "not_found" }     => Closed.Instance,
            _                                      => new Rejected(ex.Code.Length > 0 ? ex.Code : "http_" + ex.Status, ex.Status)
        };
    }
}
