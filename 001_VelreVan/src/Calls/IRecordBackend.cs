using VelreVan.Api;

namespace VelreVan.Calls;

/// <summary>How a notice reaches the other party.</summary>
public enum RecordNotice { Screen, Voice, Beep, Consent }

/// <summary>What the record sheet shows for the user's own recording.</summary>
public enum RecordPhase { Idle, Starting, Consent, Recording, Stopping }

/// <summary>The phone's recording seam.</summary>
public interface IRecordBackend
{
    /// <summary>
    /// The lookup is by command id rather than call id, so it follows the command that SetAsync
    /// started.
    /// </summary>
    Task<PhoneMyRecord> MyRecordAsync(string commandId, CancellationToken ct);
    /// <summary>
    /// One call both starts and stops a recording; the start flag picks which.
    /// </summary>
    Task<PhoneRecordCommand> SetAsync(string callId, bool start, CancellationToken ct);
}
