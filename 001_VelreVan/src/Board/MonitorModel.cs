using System.Text.Json;
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>One stable outcome for every Monitor failure wire shape.</summary>
/// <remarks>
/// Monitor is the one Board action with three vocabularies: the preflight body
/// (<c>target_busy</c>), the error body (<c>error.code</c>), and the progress SSE
/// (<c>supervisor_busy</c> / <c>error.reason</c>). Every consumer of a failure asks
/// this type what it IS, so the status → code → reason precedence that decides
/// "call ended" versus "this is not supported" lives in exactly one place.
/// </remarks>
public sealed record MonitorFailure(int Status, string Code, string? Reason = null,
    string? Country = null, bool Retryable = false)
{
    /// <summary>A connection that was never established: offline, DNS, or TLS.</summary>
    public static readonly MonitorFailure Network = new(0, "network", Retryable: true);

    /// <summary>The board's own scope no longer authorises a supervisor: retrying cannot succeed.</summary>
    /// <remarks>
    /// The board reports a revoked daily token as <c>target_revoked</c> / <c>target_forbidden</c>,
    /// and it reports the session binding as <c>session_not_owned</c>. A 403 with
    /// <c>policy_forbidden</c> is excluded deliberately: a company policy says this cannot
    /// be monitored, it does not say the scope is gone.
    /// </remarks>
    public bool Revoked => Status == 401 || Status == 403 && Code != "policy_forbidden";

    /// <summary>Classify an API exception — transport or HTTP — without losing its body.</summary>
    public static MonitorFailure Of(PhoneApiException e) =>
        e.Offline ? Network : Parse(e.Status, e.Body?.GetRawText());

    /// <summary>
    /// Classify a failure body without assuming its shape.
    /// </summary>
    /// <remarks>
    /// Four shapes reach this parser and none is trivial: the documented
    /// <c>{ "error": { code, details } }</c> envelope, a preflight body
    /// (<c>target_busy</c>), a bare body (<c>board_stale</c>), and a gateway page that is
    /// not JSON at all — which is why the body must be owned one level up, where an empty
    /// or garbled one is still a known status rather than no evidence.
    /// </remarks>
    public static MonitorFailure Parse(int status, string? body)
    {
        // root stays null for an empty, whitespace or non-JSON body, so such a body yields only a
        // status-based outcome.
        JsonElement? root = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(body))
            {
                using var doc = JsonDocument.Parse(body);
                // Clone is required because the document is disposed at the end of this block, and
                // an uncloned element would point into freed memory.
                root = doc.RootElement.Clone();
            }
        }
        catch (JsonException) { /* a gateway page is not the contract */ }

        // Without a boolean "retryable" in the body, only 429 and 5xx count as retryable: 503
        // gives true, 404 gives false.
        var fallback = status == 429 || status >= 500;
        if (root is { ValueKind: JsonValueKind.Object } r)
        {
            // The documented envelope takes precedence over any top-level fields when "error" is
            // an object.
            if (r.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            {
                // A "details" value that is not an object is ignored, so Reason and Country stay
                // null.
                var details = err.TryGetProperty("details", out var d) && d.ValueKind == JsonValueKind.Object
                    ? d : (JsonElement?)null;
                // A missing or empty code falls back to the status, so a 502 without a code
                // becomes "http_502".
                return new(status,
                    NonEmpty(err, "code") ?? $"http_{status}",
                    details is { } dd ? NonEmpty(dd, "reason") : null,
                    details is { } dc ? NonEmpty(dc, "country") : null,
                    err.TryGetProperty("retryable", out var ra)
                        && ra.ValueKind is JsonValueKind.True or JsonValueKind.False
                        ? ra.GetBoolean() : fallback);
            }
            // In a bare body, "error" is read as the code only when it is a string, as in
            // {"error":"board_stale"}; an object "error" never reaches this line.
            return new(status, NonEmpty(r, "error") ?? $"http_{status}",
                NonEmpty(r, "reason"), NonEmpty(r, "country"), fallback);
        }
        // This covers arrays, scalars, unparsable pages and empty bodies, so Status is the only
        // evidence left.
        return new(status, $"http_{status}", Retryable: fallback);
    }

    /// <summary>
    /// An empty string counts as absent, so "code": "" still falls back to http_{status}.
    /// </summary>
    private static string? NonEmpty(JsonElement o, string name) =>
        o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String && p.GetString() is { Length: > 0 } s
            ? s : null;
}

/// <summary>
/// The one decision about what a monitor failure IS and what it can be called.
/// </summary>
public static class MonitorText
{
    /// <summary>
    /// The stable catalog key for a failure, from <see cref="MonitorFailure.Code"/>
    /// and <see cref="MonitorFailure.Reason"/>.
    /// </summary>
    public static string FailureKey(string code, string? reason = null) => code switch
    {
        "target_offline" => "brdMonOffline",
        "target_busy" or "supervisor_busy" => "brdMonBusy",
        "target_unknown" or "dedicated_only" or "shared_edge" or "target_unsupported"
        or "target_multi_contact" or "executor_feature_required" => "brdMonUnsupported",
        "mode_forbidden" or "policy_forbidden" or "employees_not_informed"
        or "caller_notice_required" or "country_forbidden" => "brdMonPolicy",
        "call_not_found" or "no_employee_leg" or "call_ended_before_answer" => "brdMonCallEnded",
        // The endpoint owns no single code: `not_found` is the panel `panel_not_found`,
        // the account `account_not_found`, and the session `call_not_found`. Each names
        // its own reason, so the generic `not_found` message would misread a monitor
        // failure as a board setup failure.
        "not_found" => reason is "call_not_found" ? "brdMonCallEnded" : ConsoleModel.FailureKey(code),
        "pbx_timeout" or "supervisor_no_answer" or "no_answer" => "brdMonNoAnswer",
        "target_revoked" or "session_not_owned" => "sseScopeForbidden",
        "board_stale" => "brdStale",
        // The board guard answers `board_stale`, and the console listener reuses
        // the same reason inside its own envelope.
        "dependency_unavailable" => reason is "board_stale" ? "brdStale" : ConsoleModel.FailureKey(code),
        _ => ConsoleModel.FailureKey(code),
    };

    /// <summary>
    /// The mode a self-serve row was offered as, or null when the row is not a monitor.
    /// </summary>
    /// <remarks>
    /// v47 made <c>caller_name</c> the contract between a listener and the board:
    /// Board matches <c>Monitor &lt;mode&gt;</c>.
    /// </remarks>
    public static PhoneSsMonitorMode? ModeOfCallerName(string? name)
    {
        // Trimming comes before the prefix test, and the test is ordinal and case-sensitive, so
        // "monitor listen" is not a monitor row.
        var trimmed = name?.Trim();
        if (trimmed is null || !trimmed.StartsWith("Monitor ", StringComparison.Ordinal)) return null;
        // Only the text after the eight-character "Monitor " prefix decides the mode.
        return MonitorModes.Of(trimmed["Monitor ".Length..]);
    }

    /// <summary>The name a row gives its caller in the conversation.</summary>
    public static string Label(PhoneSsMonitorMode mode, Func<string, string> text) =>
        text("brdMonNow").Replace("{mode}", text(MonitorModes.LabelKey(mode)), StringComparison.Ordinal);

    /// <summary>Whether a call row's name is a monitor row, by its caller name or its shown label.</summary>
    public static bool IsMonitorName(string? name, Func<string, string>? text = null) => ModeOfDisplayName(name, text) is not null;

    /// <summary>The name a call row should be shown under, or null when it is not a monitor.</summary>
    public static string? DisplayName(string? rawName, Func<string, string> text)
    {
        // A non-monitor row returns null rather than its raw name, so callers keep their own name.
        if (ModeOfCallerName(rawName) is not { } mode) return null;
        return Label(mode, text);
    }

    /// <summary>
    /// The mode a call row was shown as, from its caller name or its displayed label.
    /// </summary>
    /// <remarks>
    /// A row whose name is not the <c>caller_name</c> contract is still recognised when it
    /// carries the label a mode is shown under.
    /// </remarks>
    public static PhoneSsMonitorMode? ModeOfDisplayName(string? name, Func<string, string>? text = null)
    {
        // The caller_name form is checked first so it is recognised even when no text lookup is
        // given.
        if (ModeOfCallerName(name) is { } mode) return mode;
        var trimmed = name?.Trim();
        // Without a text lookup, a localized label cannot be matched, so only the caller_name form
        // is recognised.
        if (string.IsNullOrEmpty(trimmed) || text is null) return null;
        foreach (var candidate in MonitorModes.All)
        {
            // Comparison is an exact ordinal match against the trimmed name, and the first mode in
            // MonitorModes.All whose label matches wins.
            if (Label(candidate, text) == trimmed) return candidate;
        }
        return null;
    }
}
