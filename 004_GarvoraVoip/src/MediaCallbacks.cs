namespace Garvora.Voip;

/// <summary>Media-layer callbacks (<see cref="MediaCallbacks.OnState" />
/// may ride an RX pump thread — <c>Task.Run</c> to the UI if needed —
/// <see cref="MediaCallbacks.OnRemoteVideo" /> should be cheap and
/// non-blocking).
/// <see cref="MediaCallbacks.OnGather" /> is optional and receives the
/// per-server candidate gathering report.</summary>
public sealed record MediaCallbacks(
    Action<string> OnState,
    Action<bool> OnRemoteVideo,
    Action<GatherReport>? OnGather = null);

/// <summary>
/// Outcome for one configured ICE server during candidate gathering. A server with a null
/// FirstCandidateMs produced no candidate, and ErrorCode and ErrorText may then say why.
/// </summary>
public sealed record IceServerGather(
    string Url,                    // as configured, e.g. "turn:host:3478?transport=udp"
    int? FirstCandidateMs = null,  // ms until the first candidate; null = none reported
    int? ErrorCode = null,         // error reported when no candidate arrived
    string? ErrorText = null);
