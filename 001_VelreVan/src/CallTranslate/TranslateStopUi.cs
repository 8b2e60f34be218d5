namespace VelreVan.CallTranslate;

/// <summary>
/// View of a translate stop for the phone UI: the stop reason, keys for the
/// short label, the explanation and the guidance, and an optional fix.
/// </summary>
public sealed record TranslateStopUi(
    string Reason,
    string TextKey,
    string WhyKey,
    string FixKey,
    TranslateFix? Fix);
