using VelreVan.Offline;

namespace VelreVan.Api;

/// <summary>One coherent PA directory view: the snapshot for a (sub,owner,location) scope.</summary>
public sealed record PaDirectoryView(
    string Key, string LocationId, PaDirectoryModel.Snapshot Snapshot, bool FromCache);
