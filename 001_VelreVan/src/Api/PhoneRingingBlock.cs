/*
 * Immutable snapshot of one ringing call: group, who is ringing, answer, plan, wait and queue
 * figures, hand-off, familiar phase and transfer details.
 */
namespace VelreVan.Api;

public sealed record PhoneRingingBlock(
    string Key,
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
    string? HandedAt = null,
    PhoneRingFamiliar? Familiar = null,
    string? TransferredBy = null,
    PhoneTransferNote? TransferNote = null)
{
    /// <summary>
    /// Never null: gives an empty list when Ringing is null, otherwise Ringing itself.
    /// </summary>
    public IReadOnlyList<string> RingingList => Ringing ?? [];
}
