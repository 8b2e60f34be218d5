/*
 * Immutable call-log settings: push flag, 14-day window, 500-row cap by default.
 */
namespace VelreVan.Api;

public sealed record PhoneCalllogFeature(
    bool Push,
    int WindowDays = 14,
    int MaxRows = 500);
