namespace VelreVan.Board;

/// <summary>
/// The owner and the location this device's console commits as.
/// </summary>
public sealed record ConsolePlace(string OwnerId, string LocationId);
