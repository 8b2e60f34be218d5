/*
 * Holds the fields of a monitor start command and turns them into the JSON object sent as its
 * body; ToJson adds the constant command kind, which the record itself does not store.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>
/// The body of a monitor.start command:
/// <c>locationId/ownerId/kind/callId/supervisorExt/supervisorConnectionId/
/// mode/idempotencyKey</c>.
/// </summary>
public sealed record MonitorStartRequest(
    string OwnerId,
    string LocationId,
    string CallId,
    string SupervisorExt,
    string SupervisorConnectionId,
    PhoneSsMonitorMode Mode,
    string IdempotencyKey)
{
    /// <summary>
    /// Keys are written locationId first, then ownerId, unlike the constructor's OwnerId-first
    /// order. Kind is always the literal "monitor.start", and the mode is written as the value of
    /// MonitorModes.Id rather than as the enum itself.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["locationId"] = LocationId,
        ["ownerId"] = OwnerId,
        ["kind"] = "monitor.start",
        ["callId"] = CallId,
        ["supervisorExt"] = SupervisorExt,
        ["supervisorConnectionId"] = SupervisorConnectionId,
        ["mode"] = MonitorModes.Id(Mode),
        ["idempotencyKey"] = IdempotencyKey
    };
}
