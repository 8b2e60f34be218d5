namespace VelreVan.Calls;

/// <summary>What happens to a voicemail once the operator has heard
/// enough.</summary>
public enum PaVoicemailArchive { Pending, Archived }

/// <summary>What the server answered to "archive this voicemail".</summary>
public enum PaVoicemailMark
{
    /// <summary>
    /// Stale, Gone and Unknown are kept apart from Failed so the caller can tell a refused or lost
    /// archive from a transport error.
    /// </summary>
    Applied,
    Stale,
    Gone,
    Unknown,
    Failed,
}
