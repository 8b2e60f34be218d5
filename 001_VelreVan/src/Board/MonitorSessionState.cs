/*
 * Holds the client's record of one monitoring command: its phase, mode, identifiers and error
 * codes, which MonitorGate.Offer reads to block new offers while a session is not final.
 */
using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>The client's own state of one monitoring command; the server's own state belongs to the server.</summary>
public sealed record MonitorSessionState(
    string CallId,
    MonitorTarget Target,
    PhoneSsMonitorMode Mode,
    MonitorPhase Phase,
    string IdempotencyKey,
    long Epoch,
    long StartedAtMs,
    long ChangedAtMs,
    PhoneSsMonitorMode? PendingMode = null,
    string? CommandId = null,
    string? MonitorId = null,
    string? SipCallId = null,
    string? ErrorCode = null,
    string? ErrorReason = null,
    string? ModeErrorCode = null,
    IReadOnlySet<string>? IgnoredMonitorIds = null,
    bool StopRequested = false)
{
    /// <summary>
    /// Only Ended and Failed are terminal; every other phase counts as a session still running.
    /// </summary>
    public bool IsFinal => Phase is MonitorPhase.Ended or MonitorPhase.Failed;
    /// <summary>
    /// A null set reads as empty, so callers skip null checks; each read builds a new empty set.
    /// </summary>
    public IReadOnlySet<string> Ignored => IgnoredMonitorIds ?? new HashSet<string>();

    /// <summary>
    /// Active with PendingMode set shows the accepted key instead of the live one; Ended without
    /// ErrorCode is a normal end, while Failed and any unlisted phase take their key from
    /// MonitorText.FailureKey.
    /// </summary>
    public string StatusKey => Phase switch
    {
        MonitorPhase.Requesting => "brdCmdSending",
        MonitorPhase.WaitingCall => "brdMonThisPhone",
        MonitorPhase.Ringing => "brdMonRinging",
        MonitorPhase.Active => PendingMode.HasValue ? "brdCmdAccepted" : "brdMonNow",
        MonitorPhase.Stopping => "brdMonStopping",
        MonitorPhase.Ended => ErrorCode is null ? "brdMonEnded" : MonitorText.FailureKey(ErrorCode, ErrorReason),
        _ => MonitorText.FailureKey(ErrorCode, ErrorReason)
    };
}
