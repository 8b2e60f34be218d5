namespace VelreVan.Push;

/// Persistence for every registration this app has made.
public interface IPhonePushStore
{
    /// <summary>
    /// SaveAll writes the full list, so a record left out of it is removed.
    /// </summary>
    IReadOnlyList<PhonePushRecord> LoadAll();
    void SaveAll(IReadOnlyList<PhonePushRecord> records);
}
