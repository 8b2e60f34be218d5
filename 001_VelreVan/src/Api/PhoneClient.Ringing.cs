namespace VelreVan.Api;

/// <summary>
/// One ringing block as served by the phone app.
/// </summary>
public sealed record PhoneRingingBlock(string Key,
    PhoneRingGroup? Group = null,
    string? StartedAt = null,
    IReadOnlyList<string>? Ringing = null,
    string? AnsweredBy = null,
    string? AnsweredAt = null,
    bool Answered = false,
    PhoneRingingPlan? Plan = null,
    int? WaitSec = null,
    int? QueuePosition = null,
    int? QueueWaitSec = null,
    string? HandedTo = null,
    string? HandedAt = null)
{
    /// <summary>The extensions this block is ringing (empty when none).</summary>
    public IReadOnlyList<string> RingingList =>
        Ringing ?? Array.Empty<string>();
}
