/*
 * Builds the starting values for a new callback task, either from a live call (FromLive) or from a
 * logged PBX call entry (FromCall). Both factories copy the caller's phone and name, the line
 * label and id, the ring-group keys, the source call id and the call time. Only FromLive marks the
 * prefill Live and sets a location. Every instance gets a fresh GUID string as RequestId unless an
 * initializer supplies one.
 */
namespace VelreVan.Tasks;

using VelreVan.Api;

public sealed record TaskPrefill
{
    public string Phone { get; init; } = "";

    public string? Name { get; init; } = "";

    public string? CallLine { get; init; }

    public string? CallLineId { get; init; }

    public IReadOnlyList<string> CallGroups { get; init; } = [];

    public string? SourceCallId { get; init; }

    public long? CallAtMs { get; init; }

    public string RequestId { get; init; } = Guid.NewGuid().ToString();

    public string? LocationId { get; init; }

    public bool Live { get; init; }

    public string? Origin => null;

    /// <summary>
    /// Values from call take precedence. The line id falls back to lineId and the call id to
    /// fallbackCallId only when call is null or lacks the value, and CallAtMs falls back to nowMs.
    /// The ring group extension and name are each kept if non-blank, extension first, so a call
    /// with only a group name gives a one-item list. A blank call id becomes null.
    /// </summary>
    public static TaskPrefill FromLive(
        string? phone,
        string? name,
        PhoneRecordCall? call,
        string? fallbackCallId,
        string? locationId,
        long nowMs,
        string? lineId = null) =>
        new()
        {
            Phone = phone,
            Name = name,
            CallLine = call?.LineLabel,
            CallLineId = call?.LineId ?? lineId,
            CallGroups = new[] { call?.RingGroupExtension, call?.RingGroupName }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .ToList(),
            SourceCallId = (call?.CallId ?? fallbackCallId) is { } callId && !string.IsNullOrWhiteSpace(callId)
                ? callId
                : null,
            CallAtMs = call?.StartedAtMs ?? nowMs,
            LocationId = locationId,
            Live = true,
        };

    /// <summary>
    /// Unlike FromLive, the group keys come from the logged steps through TaskForm.CallGroupKeys,
    /// Live stays false and LocationId stays null.
    /// </summary>
    public static TaskPrefill FromCall(PhonePbxLogEntry e, string? phone, string? name) => new()
    {
        Phone = phone,
        Name = name,
        CallLine = e.LineLabel,
        CallLineId = e.LineId,
        CallGroups = TaskForm.CallGroupKeys(e.Steps),
        SourceCallId = string.IsNullOrWhiteSpace(e.CallId) ? null : e.CallId,
        CallAtMs = e.StartedAtMs,
    };
}
