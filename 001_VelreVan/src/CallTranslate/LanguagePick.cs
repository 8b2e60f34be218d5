namespace VelreVan.CallTranslate;

/// <summary>Side-detail language chip pick.</summary>
public sealed record LanguagePick(
    IReadOnlyList<CallTranslateLanguages.Language> Recent,
    IReadOnlyList<CallTranslateLanguages.Language> All
);
