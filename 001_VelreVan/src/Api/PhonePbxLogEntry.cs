using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace VelreVan.Api;

/// <summary>
/// A single call record from the device's point of view, as reported by the PBX
/// call list.
/// </summary>
public sealed record PhonePbxLogEntry(
    /// <summary>Identifier of the call.</summary>
    string CallId,
    /// <summary>Ms Unix epoch when the call was created. Null for legacy entries.</summary>
    long? StartedAtMs,
    /// <summary>"inbound" | "outbound".</summary>
    string Direction,
    /// <summary>Terminal status of the call, e.g. "answered", "missed", "cancelled", "busy".</summary>
    string Status,
    /// <summary>Who initiated the call.</summary>
    PhonePbxParty From,
    /// <summary>Who was supposed to receive the call.</summary>
    PhonePbxParty To,
    /// <summary>Ms when the call was answered. Null if never answered.</summary>
    long? AnsweredAtMs = null,
    /// <summary>Ms when the call ended.</summary>
    long? EndedAtMs = null,
    /// <summary>The other party's number.</summary>
    string? PeerNumber = null,
    /// <summary>Display name of the other party.</summary>
    string? PeerName = null,
    /// <summary>Party that answered the call. Null if not answered.</summary>
    PhonePbxParty? AnsweredBy = null,
    /// <summary>Target of a transfer.</summary>
    PhonePbxParty? TransferredTo = null,
    /// <summary>Optional UI label for the line used for the call.</summary>
    string? LineLabel = null,
    /// <summary>Seconds of ringing.</summary>
    int RingSec = 0,
    /// <summary>Seconds of talk.</summary>
    int TalkSec = 0,
    /// <summary>Total duration in seconds.</summary>
    int DurationSec = 0,
    /// <summary>Which side hung up; null if the call never connected.</summary>
    string? HangupBy = null,
    /// <summary>True if the PBX recorded this call.</summary>
    bool Recorded = false,
    /// <summary>Recording id on the PBX.</summary>
    string? RecId = null,
    /// <summary>Marker for special (system) entries; null for ordinary calls.</summary>
    string? Special = null,
    /// <summary>My role(s) in this call, e.g. "caller". Null if the PBX didn't send any.</summary>
    IReadOnlyList<string>? MyRoles = null,
    /// <summary>The colleague that answered the call.</summary>
    PhonePbxColleague? AnsweredByColleague = null,
    /// <summary>Unique reference of the call. Null if the PBX didn't send it.</summary>
    string? CallRef = null,
    /// <summary>Most specific end reason of the call.</summary>
    string? EndReason = null,
    /// <summary>Ordered routing steps of the call as reported by the PBX.</summary>
    IReadOnlyList<PhonePbxTraceStep>? Trace = null,
    /// <summary>Who triggered the forward.</summary>
    PhonePbxParty? TransferredBy = null,
    /// <summary>Kind of forward.</summary>
    string? TransferOf = null,
    /// <summary>Name of the trunk used for the call.</summary>
    string? TrunkName = null,
    /// <summary>True if the record is known to contain only one leg of the call.</summary>
    bool Incomplete = false,
    /// <summary>True if no trace is available for this entry.</summary>
    bool TraceOmitted = false,
    /// <summary>The device's own transcript setting; "off" when transcripts were disabled.
    /// Use <see cref="OwnTranscriptsOff"/> instead of comparing this to "off".</summary>
    string? OwnTranscripts = null,
    /// <summary>The caller-facing outcome of this leg.</summary>
    string? MyResult = null,
    /// <summary>Identifier of the line used for the call.</summary>
    string? LineId = null,
    /// <summary>Number of the line used for the call.</summary>
    string? LineNumber = null,
    string? PaRef = null,
    VelreVan.Calllog.PaRecLocal? RecLocal = null)
{
    public string? FromNumber { get; init; }
    public string? FromName { get; init; }
    public string? LocalExt { get; init; }

    /// <summary>True if the call was not answered by a colleague, has a missed status,
    /// was not outbound and I was not the caller.</summary>
    public bool IsMissed => Special is null
        && AnsweredByColleague is null && MissedStatuses.Contains(Status)
        && Direction != "outbound"
        && !Roles.Contains("caller");

    /// <summary>All roles the device has in this call.</summary>
    public IReadOnlyList<string> Roles => MyRoles ?? [];

    /// <summary>Trace steps in order. Empty list if the PBX sent no trace.</summary>
    public IReadOnlyList<PhonePbxTraceStep> Steps => Trace ?? [];

    /// <summary>True when the call was recorded, has no recording id and
    /// <see cref="OwnTranscripts"/> is <see cref="OwnTranscriptsOffValue"/>.</summary>
    public bool OwnTranscriptsOff => Recorded && RecId == null && OwnTranscripts == OwnTranscriptsOffValue;

    /// <summary>Raw token of the disabled transcripts setting.</summary>
    public const string OwnTranscriptsOffValue = "off";

    /// <summary>Terminal statuses that count as "missed".</summary>
    public static readonly IReadOnlySet<string> MissedStatuses = new HashSet<string>
        { "missed", "cancelled", "busy" };
}
