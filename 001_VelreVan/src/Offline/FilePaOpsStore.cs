using System.Text.Json;
using System.Threading;

namespace VelreVan.Offline;

/// <summary>The device slot of the durable task store (the ladder's own
/// copy-back needs the slot to survive restart): a tiny per-profile JSON map of per-pnum
/// intent WIRES (the caller encodes; never a command wire). Intents only —
/// each value is one bounded intent; the whole map is a handful of them, written whole on every
/// change (tiny) and never read across runs except at attach.</summary>
public sealed class FilePaOpsStore(string path) : IPaOpsStore
{
    readonly Lock _lock = new();

    public string? Load(string key)
    {
        lock (_lock)
            return Read().GetValueOrDefault(key);
    }

    public void Save(string key, string? value)
    {
        lock (_lock)
        {
            // This is read-modify-write of the whole map under the lock, so two saves in one
            // process cannot lose each other's slot.
            var m = Read();
            if (value is null)
                m.Remove(key);
            else
                m[key] = value;
            try
            {
                // An empty map removes the file, so a missing file and an empty store read the
                // same way.
                if (m.Count == 0)
                    File.Delete(path);
                else
                {
                    // The content is written to a side file and then moved over the target, so a
                    // crash mid-write leaves the old map intact instead of a truncated one.
                    string tmp = path + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(m));
                    File.Move(tmp, path, overwrite: true);
                }
            }
            catch (IOException) { } // an unwritable slot is SpaceInsufficient territory, not a crash
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file reads as an empty map; the next Save then rewrites
    /// it with only the current slot.
    /// </summary>
    Dictionary<string, string> Read()
    {
        try
        {
            return !File.Exists(path)
                ? []
                : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Logout: the slot is wiped with the account.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            // Delete of a missing file does not throw; an access failure other than IOException
            // does propagate.
            try { File.Delete(path); } catch (IOException) { }
        }
    }
}
