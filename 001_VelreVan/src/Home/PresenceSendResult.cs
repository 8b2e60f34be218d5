namespace VelreVan.Home;

/// <summary>
/// The outcome of sending a presence batch: how it was dispositioned, plus an optional request id,
/// a retryable flag and an operator-facing reason.
/// </summary>
/// <param name="Outcome">How the batch was dispositioned.</param>
/// <param name="RequestId">The matched per-batch <c>requestId</c>, if any.</param>
/// <param name="Retryable">Whether re-sending the same batch may succeed.</param>
/// <param name="Reason">An operator-facing reason.</param>
public sealed record PresenceSendResult(
        PresenceSendOutcome Outcome,
        string?             RequestId = null,
        bool                Retryable = false,
        string?             Reason    = null)
{
}
