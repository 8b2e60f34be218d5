namespace VelreVan.Tasks;

/// <summary>
/// One queued case write of <see cref="TaskOutbox"/>: its key and account (<c>sub</c>), the case it
/// writes (<c>Case</c>, a JSON object as text) and when it was queued or rejected. A set
/// <see cref="Code"/> is the server's refusal, and makes the entry rejected.
/// </summary>
public sealed record TaskOutboxEntry(string Key, string Sub, string OwnerId, string ItemId, string Case, long AtMs)
{
    /// <summary>The refusal code; null while the write is pending.</summary>
    public string? Code { get; init; }

    /// <summary>The server declined this write; it is kept for a while and not sent again.</summary>
    public bool Rejected => Code is not null;
}
