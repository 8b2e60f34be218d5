using System.Collections.Generic;

namespace VelreVan.Calls;

/// <summary>
/// The whole screen-pop decision for one number — everything the inbound
/// dialog needs to render, with the privacy branch already taken.
/// </summary>
public sealed record DossierContent(
    bool Loaded,
    bool Limited,
    IReadOnlyList<DossierRow> Now,
    IReadOnlyList<DossierRow> Recent,
    IReadOnlyList<DossierRow> History,
    bool ShowRecent,
    bool ShowHistory,
    string? BusinessId,
    IReadOnlyList<MoneyRow>? Money = null)
{
    /// <summary>Placeholder while the content is not loaded yet.</summary>
    public static readonly DossierContent Loading = new(false, false, [], [], [], true, true, null, null);
}
