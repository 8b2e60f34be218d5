using System.Linq;

namespace VelreVan.Tasks;

/// <summary>
/// What the task form is prefilled with from a call: the caller's number and name, the line and groups
/// the call came in on, and the call the task refers to.
/// </summary>
public sealed record TaskPrefill
{
    public string Phone { get; init; } = "";

    public string Name { get; init; } = "";

    public string? CallLine { get; init; }

    public string? CallLineId { get; init; }

    /// <summary>
    /// This is never null by default. FromLive puts the ring group extension before its name and
    /// drops blank values.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> CallGroups { get; init; } = System.Array.Empty<string>();

    public string? SourceCallId { get; init; }

    /// <summary>
    /// FromLive always sets this, falling back to nowMs. FromCall takes it from the log entry.
    /// </summary>
    public long? CallAtMs { get; init; }

    /// <summary>
    /// Each new prefill gets a fresh id, and a copy made with `with` keeps it. CreateKey prefers
    /// this id, so each prefill gets its own create key.
    /// </summary>
    public string RequestId { get; init; } = System.Guid.NewGuid().ToString();

    public string? LocationId { get; init; }

    /// <summary>
    /// Only FromLive sets this to true.
    /// </summary>
    public bool Live { get; init; }

    public string? Origin => null;

    /// <summary>
    /// Prefill for a call that is still going on (<see cref="Live"/>). Line, groups, call id and time come from
    /// the call record when there is one; otherwise the fallback call id and the current time are used.
    /// <paramref name="lineId"/> is a <em>hint</em>: the line used when the call record has none.
    /// </summary>
    public static TaskPrefill FromLive
        (string phone, string name, VelreVan.Api.PhoneRecordCall? call, string? fallbackCallId, string? locationId, long nowMs, string? lineId = null)
        => new()
        {
            Phone = phone,
            Name = name,
            CallLine = call?.LineLabel,
            CallLineId = call?.LineId ?? lineId,
            CallGroups = new[] { call?.RingGroupExtension, call?.RingGroupName }.Where(x => !System.String.IsNullOrWhiteSpace(x)).Select(x => x!).ToList(),
            SourceCallId = call?.CallId is { Length: > 0 } cid ? cid : fallbackCallId,
            CallAtMs = call?.StartedAtMs ?? nowMs,
            Live = true,
            LocationId = locationId,
        };

    /// <summary>
    /// Prefill for a call from the call log: line, groups from its steps, call id and start time.
    /// </summary>
    public static TaskPrefill FromCall(VelreVan.Api.PhonePbxLogEntry e, string phone, string name)
        => new()
        {
            Phone = phone,
            Name = name,
            CallLine = e.LineLabel,
            CallLineId = e.LineId,
            CallGroups = TaskForm.CallGroupKeys(e.Steps),
            SourceCallId = System.String.IsNullOrWhiteSpace(e.CallId) ? null : e.CallId,
            CallAtMs = e.StartedAtMs,
        };
}
