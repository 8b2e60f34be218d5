namespace VelreVan.UiModel;

/// <summary>
/// A per-element override: whether it shows, and its mode. <c>null</c> fields mean
/// "follow the preset / element default" — so an empty override is "no change, use the default".
/// </summary>
public sealed record PhoneUiOverride(bool? On = null, PhoneUiMode? Mode = null);
