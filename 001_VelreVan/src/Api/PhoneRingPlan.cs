/*
 * Nullable Group and Direct keep "not given" distinct from false.
 */
namespace VelreVan.Api;

public sealed record PhoneRingPlan(bool Included, bool? Group = null, bool? Direct = null);
