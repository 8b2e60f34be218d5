namespace VelreVan.Manage.Pbx;

/// <summary>
/// A log line translated for telephonists: <paramref name="Key"/> is the
/// translation key of the hint, <paramref name="WhyKey"/> the key of the
/// underlying reason.
/// </summary>
public sealed record PbxTranslateLine(string Key, string? WhyKey = null);
