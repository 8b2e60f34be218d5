/*
 * Holds banner text, a completion flag and an optional test id.
 */
namespace VelreVan.Calls;

public sealed record ParkBanner(PhoneText Text, bool CanComplete, string? TestId);
