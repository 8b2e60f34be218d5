using System.Threading;

namespace VelreVan.Offline;

/// <summary>The in-memory per-pnum slot map of the durable task store — the null-path fallback
/// the tests prove the logic on; the device slot is the per-device-per-pnum prefs record
/// (intents ONLY, never a command wire).</summary>
public sealed class MemoryPaOpsStore : IPaOpsStore
{
    /// <summary>
    /// Keys are per-pnum slots compared ordinally; values are encoded intent lists that are kept
    /// opaque.
    /// </summary>
    readonly Dictionary<string, string> _m = new(StringComparer.Ordinal);
    readonly Lock _lock = new();

    public string? Load(string key)
    {
        lock (_lock)
            return _m.GetValueOrDefault(key);
    }

    public void Save(string key, string? value)
    {
        lock (_lock)
        {
            // A null value deletes the slot, the same contract as the file store.
            if (value is null)
                _m.Remove(key);
            else
                _m[key] = value;
        }
    }
}
