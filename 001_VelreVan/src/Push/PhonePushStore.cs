namespace VelreVan.Push;

/// <summary>
/// Store for phone-push pairings.
/// </summary>
public interface IPhonePushStore
{
    /// <summary>Snapshot of all currently recorded pairings.</summary>
    IReadOnlyList<PhonePushRecord> LoadAll();

    /// <summary>Replace the full set of recorded pairings.</summary>
    void SaveAll(IReadOnlyList<PhonePushRecord> records);
}

/// <summary>Store conveniences over the snapshot primitives — the single pairing this
/// install holds (the first).</summary>
public static class PhonePushStoreExtensions
{
    /// <summary>The recorded pairing, or null if none.</summary>
    public static PhonePushRecord? Load(this IPhonePushStore store) =>
        store.LoadAll().FirstOrDefault();

    /// <summary>Replace the recorded set with this single pairing, or (with null) clear
    /// it.</summary>
    public static void Save(this IPhonePushStore store, PhonePushRecord? record)
    {
        // A null record clears the store; with the file store that deletes the file.
        store.SaveAll(record is null ? Array.Empty<PhonePushRecord>() : [record]);
    }
}

/// <summary>
/// In-memory store: ephemeral and test-friendly.
/// </summary>
public sealed class MemoryPhonePushStore : IPhonePushStore
{
    /// <summary>The recorded pairings, in order.</summary>
    public List<PhonePushRecord> Records { get; } = [];

    public PhonePushRecord? Record => Records.FirstOrDefault();

    /// <summary>
    /// Returns a copy, so callers holding the snapshot are unaffected by a later SaveAll.
    /// </summary>
    public IReadOnlyList<PhonePushRecord> LoadAll() => Records.ToList();

    public void SaveAll(IReadOnlyList<PhonePushRecord> records)
    {
        Records.Clear();
        Records.AddRange(records);
    }
}

/// <summary>
/// Plain-JSON-file store — one file holding the whole set (a bare PhonePushRecord object
/// is also read). An unreadable or corrupt file reads as empty.
/// </summary>
public sealed class JsonFilePhonePushStore : IPhonePushStore
{
    private string path;

    public JsonFilePhonePushStore(string path)
    {
        this.path = path;
    }

    public IReadOnlyList<PhonePushRecord> LoadAll()
    {
        try
        {
            var text = File.ReadAllText(path);
            // A file not starting with '[' is read as one bare record, so older single-record
            // files still load.
            if (!text.TrimStart().StartsWith('['))
            {
                var single = System.Text.Json.JsonSerializer.Deserialize<PhonePushRecord>(text);
                return single is null ? new List<PhonePushRecord>() : new List<PhonePushRecord> { single };
            }

            // A JSON null list or null entries are dropped, so callers never see a null record.
            return (System.Text.Json.JsonSerializer
                .Deserialize<List<PhonePushRecord>>(text)
                ?? [])
                .Where(r => r is not null)
                .ToList();
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            // Only IO, access and JSON errors read as empty; a missing file arrives here as an
            // IOException.
            return Array.Empty<PhonePushRecord>();
        }
    }

    public void SaveAll(IReadOnlyList<PhonePushRecord> records)
    {
        // An empty set removes the file instead of writing "[]"; deleting a file that is absent
        // does not throw.
        if (records.Count == 0)
        {
            File.Delete(path);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing to a side file, then moving it over the target, means a crash mid-write leaves
        // the previous file intact.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(records));
        File.Move(temporary, path, overwrite: true);
    }
}
