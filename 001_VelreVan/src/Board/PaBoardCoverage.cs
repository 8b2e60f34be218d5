/*
 * Immutable record describing a coverage source, its start time and completeness.
 */
namespace VelreVan.Board;

public sealed record PaBoardCoverage(
    string Source,
    long? FromMs,
    bool Complete,
    string? Settings,
    string? Tz,
    string? Reason);
