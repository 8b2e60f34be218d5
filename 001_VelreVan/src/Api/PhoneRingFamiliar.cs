/*
 * Record of a ring phase, with optional candidate extension and deadline.
 */
namespace VelreVan.Api;

public sealed record PhoneRingFamiliar(
    string Phase,
    string? CandidateExtension = null,
    string? DeadlineAt = null);
