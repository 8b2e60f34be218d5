namespace VelreVan.Calls;

/// <summary>The bytes written by a save, and the reason it failed (null when the file arrived whole).</summary>
public sealed record PaMediaSaved(long Bytes, string? Reason);
