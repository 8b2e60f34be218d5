namespace VelreVan.Api;

/// <summary>
/// Локация.
/// </summary>
public sealed record PhoneLocation(string Id, string Name);
