using System.Text.Json.Nodes;

namespace Garvora.Voip;

/// <summary>
/// Result of one request to the assistant service. Each case tells the caller something different
/// about whether the request took effect, so callers should branch on the concrete case.
/// </summary>
public abstract record PaOutcome
{
    // Cortex accepted rev=N — caller then awaits the twin echo (ack_timeout is
    // an observable desync, not an auto-resubmit, repo control-plane.md §11.3).
    public sealed record Ok(JsonObject Data) : PaOutcome;

    // Definitive rejection of THIS request; Details mirrors §16 shape
    // (derived_unsafe: [missing]) for SafetyGateError.
    public sealed record Failed(
        string Code,
        string? CurrentRev = null,
        long? RetryAfterMs = null,
        JsonObject? Details = null) : PaOutcome;

    // Timeout/channel closed: MAY have applied — read me/capabilities before
    // retrying so a new baseline_rev is resolved.
    public sealed record Unknown(string Reason) : PaOutcome;

    // Build guard refused before any observable change (RequestTooLarge analog:
    // a pre-send refusal, presence byte-identical).
    public sealed record NotSent(string Reason) : PaOutcome;
}
