namespace VelreVan.Calllog;

/// <summary>
/// Seam to a backend that stores PBX call history per place.
/// </summary>
public interface IPbxCalllogStore
{
    /// <summary>
    /// Returns null when nothing is stored for the place.
    /// </summary>
    string? Load(PbxCalllogPlace place);
    void Save(PbxCalllogPlace place, string json);
    void DeleteAll();
}
