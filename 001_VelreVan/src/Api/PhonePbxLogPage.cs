namespace VelreVan.Api;

/// <summary>
/// One page of PBX call-history entries.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="NextBefore"/> is the watermark for fetching the next,
/// older page. <see cref="Scope"/>, <see cref="AtCap"/> and
/// <see cref="AtMs"/> describe the range the page was read over.
/// </para>
/// <para>
/// <see cref="Extensions"/> names the extensions whose history
/// <c>Items</c> holds. <see cref="NoExtension"/> flags entries that
/// belong to no extension.
/// </para>
/// </remarks>
public sealed record PhonePbxLogPage(IReadOnlyList<PhonePbxLogEntry> Items,
                                     string? NextBefore = null,
                                     string? Scope = null,
                                     IReadOnlyList<string>? Extensions = null,
                                     bool NoExtension = false,
                                     bool AtCap = false,
                                     long? AtMs = null);
