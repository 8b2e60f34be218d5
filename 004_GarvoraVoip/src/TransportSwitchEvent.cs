namespace Garvora.Voip;

/// <summary>
/// Audit record of one path switch, side by side with Garvora.Call.EvidenceRecord:
/// Evidence = what HAPPENED ON THE CALL PATH, Transport = how reconnects/switches appear.
/// </summary>
public sealed record TransportSwitchEvent(
    string PolicyId,
    string Layer,
    string? From,                  // null = start of a layer's path sequence
    string To,
    string Reason,
    int NetworkGeneration,
    int Attempt,
    string Result,
    int? RecoveryMs,
    bool CallAffected,
    string? RelayClose,
    long At)
{
    /// <summary>policyId (≤48), layer/to/reason/result from closed sets,
    /// from ∈ layer, recoveryMs ≥ 0, relayClose — if present — from the set.</summary>
    public bool IsValid
    {
        get
        {
            var paths = Layer == "media" ? TransportContract.MediaPaths
                      : Layer == "signaling" ? TransportContract.SignalingPathNames
                      : Array.Empty<string>();
            // An unknown layer yields an empty set and fails here; a null From is allowed as the
            // start of a layer's sequence, but To must always belong to the layer.
            if (paths.Length == 0 || (From != null && !paths.Contains(From)) || !paths.Contains(To))
                return false;
            if (!TransportContract.SwitchReasons.Contains(Reason) ||
                !TransportContract.SwitchResults.Contains(Result))
                return false;
            // A null RecoveryMs compares as false under lifted comparison, so a missing recovery
            // time passes; only a negative value fails.
            if (NetworkGeneration < 0 || Attempt < 0 || At < 0 || RecoveryMs < 0)
                return false;
            if (RelayClose != null && !TransportContract.RelayCloseReasons.Contains(RelayClose))
                return false;
            // PolicyId is assumed non-null; a null value would throw here rather than return
            // false.
            return PolicyId.Length <= 48;
        }
    }

    /// <summary>One line for UI/log.</summary>
    public string Summary => $"{Reason}: {From ?? "?"} → {To} · {Result}{(RecoveryMs is { } ms ? $" {ms} ms" : "")} · {PolicyId}";
}
