/*
 * Carries a held call id, a consult purpose and an optional name.
 */
namespace VelreVan.Calls;

public sealed record ConsultInfo(string HeldId, ConsultPurpose Purpose, string? Name);
