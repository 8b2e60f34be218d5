/*
 * Value-equal struct pairing a phase with slowness and elapsed milliseconds.
 */
namespace VelreVan.Home;

public readonly record struct PresencePhaseInfo(PresencePhase Phase, bool Slow, long ElapsedMs);
