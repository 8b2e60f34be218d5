/*
 * Persists the whole list of push records at once: load all, save all.
 */
namespace VelreVan.Push;

public interface IPhonePushStore
{
    IReadOnlyList<PhonePushRecord> LoadAll();
    void SaveAll(IReadOnlyList<PhonePushRecord> records);
}
