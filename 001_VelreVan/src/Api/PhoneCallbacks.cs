/*
 * Carries a list of phone callbacks with an open count, an optional update time in milliseconds
 * and init-only flags.
 */
using Garvora.Core;
using Garvora.Core.Api;

namespace VelreVan.Api;

/// <summary>
/// Geri arama listesi.
/// </summary>
public sealed record PhoneCallbacks(
    IReadOnlyList<PhoneCallback> Items,
    int Open = 0,
    long? UpdatedAtMs = null,
    string? Me = null)
{
    public IReadOnlyList<PhoneCallback> Items { get; init; } = Items;
    public int Open { get; init; } = Open;
    public long? UpdatedAtMs { get; init; } = UpdatedAtMs;
    public string? Me { get; init; } = Me;

    public int Preparing { get; init; }
    public bool Unchanged { get; init; }
    /// <summary>The list came from the PBX (source "pbx").</summary>
    public bool Pbx { get; init; }

    /// <summary>
    /// A positive Open wins; otherwise items with Open true are counted, so Open 0 with two of
    /// three items open gives 2.
    /// </summary>
    public int OpenCount => Open > 0 ? Open : Items.Count(i => i.Open);
}
