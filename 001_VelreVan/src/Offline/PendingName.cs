namespace VelreVan.Offline;

/// <summary>
/// A name typed offline for a number, together with the id of the queued
/// action that writes it.
/// </summary>
public sealed record PendingName(string Phone, string Name, long ActionId);
