/*
 * Records for phone-number book entries, shown names and pages of number history.
 */
namespace VelreVan.Api;

public sealed record PhoneNumberBook(string ContactId, string Name, string? Description = null, string? Company = null, string? Group = null, int Phones = 1, long? UpdatedAtMs = null, string? UpdatedByName = null);

public sealed record PhoneShownName(string Name, string Src);

public sealed record PhoneNumberHistory(IReadOnlyList<PhonePbxLogEntry>? Items = null, string? NextBefore = null, string? Scope = null, bool AtCap = false, long? AtMs = null, bool RecordedPartial = false)
{
    /// <summary>
    /// Returns an empty list when Items is null, so callers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<PhonePbxLogEntry> List => Items ?? [];
}
