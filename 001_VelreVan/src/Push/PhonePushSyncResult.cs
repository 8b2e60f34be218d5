namespace VelreVan.Push;

/// What one channel could and could not do with this snapshot.
public enum PhonePushSyncResult
{
    /// <summary>
    /// Unchanged means the token matched the stored record, so nothing was sent.
    /// </summary>
    Registered,
    Unchanged,
    Removed,
    /// <summary>
    /// NoChannel and Idle end without contacting the server, unlike Rejected and Failed.
    /// </summary>
    NoChannel,
    Idle,
    Rejected,
    Failed,
}
