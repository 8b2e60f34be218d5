namespace VelreVan.Calls;

/// <summary>An opened PBX file stream, or the reason it did not open.</summary>
public sealed record PaMediaOpen(PaFileStream? Stream, string? Reason);
