// Stand-in for the maker's view personalization library (Garvora.UiPersonalization): the local
// store of feature flags, each identity's sync opt-in and last synced view, and this device's id,
// in one JSON file.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.UiPersonalization;

public sealed class PersonalizationStore
{
    private readonly string _path;
    private readonly object _lock = new();
    private JsonObject _doc;

    public PersonalizationStore(string path)
    {
        _path = path;
        _doc = Load(path);
    }

    /// <summary>A feature flag stored under "flags"; false when absent.</summary>
    public bool Flag(string name)
    {
        lock (_lock) return _doc["flags"]?[name]?.GetValue<bool>() ?? false;
    }

    public bool OptedIn(string identityKey)
    {
        lock (_lock) return _doc["optIn"]?[identityKey]?.GetValue<bool>() ?? false;
    }

    public void SetOptIn(string identityKey, bool on) => Edit(d => Section(d, "optIn")[identityKey] = on);

    /// <summary>This device's id, made once and kept.</summary>
    public string DeviceId()
    {
        lock (_lock)
        {
            if (_doc["deviceId"]?.GetValue<string>() is { Length: > 0 } id) return id;
        }
        var made = Guid.NewGuid().ToString("N");
        Edit(d => d["deviceId"] = made);
        return made;
    }

    /// <summary>The view last synced for the identity, or null.</summary>
    public string? SyncedView(string identityKey)
    {
        lock (_lock) return _doc["synced"]?[identityKey]?.GetValue<string>();
    }

    public void SetSyncedView(string identityKey, string view) => Edit(d => Section(d, "synced")[identityKey] = view);

    /// <summary>Forgets everything kept for one person of a brand in an app; returns how many keys went.</summary>
    public int ForgetActor(string brand, string sub, string app)
    {
        var removed = 0;
        Edit(d =>
        {
            foreach (var name in new[] { "optIn", "synced" })
            {
                if (d[name] is not JsonObject section) continue;
                foreach (var key in section.Select(kv => kv.Key).ToList())
                {
                    if (PrefKeys.Parse(key) is { } k && k.Brand == brand && k.Sub == sub && k.App == app)
                    {
                        section.Remove(key);
                        removed++;
                    }
                }
            }
        });
        return removed;
    }

    private static JsonObject Section(JsonObject d, string name)
    {
        if (d[name] is JsonObject s) return s;
        var made = new JsonObject();
        d[name] = made;
        return made;
    }

    private void Edit(Action<JsonObject> change)
    {
        lock (_lock)
        {
            change(_doc);
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, _doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _path, true);
        }
    }

    private static JsonObject Load(string path)
    {
        try
        {
            return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o ? o : new JsonObject();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return new JsonObject();
        }
    }
}

/// <summary>Keys of the sync documents: brand, owner, subject and app.</summary>
public static class PrefKeys
{
    /// <summary>Whether the text can be a subject or owner id (non-empty, no spaces or slashes).</summary>
    public static bool IsSubject(string? s) =>
        !string.IsNullOrWhiteSpace(s) && !s.Any(c => char.IsWhiteSpace(c) || c == '/');

    public static string IdentityKey(string brand, string owner, string sub, string app) =>
        string.Join('/', brand, owner, sub, app);

    internal static (string Brand, string Owner, string Sub, string App)? Parse(string key)
    {
        var p = key.Split('/');
        return p.Length == 4 ? (p[0], p[1], p[2], p[3]) : null;
    }
}

/// <summary>Whose view is synced: the brand, the owner account, the person, the app and this device.</summary>
public sealed record PrefIdentity(string Brand, string Owner, string Sub, string App, string DeviceId)
{
    public string Key => PrefKeys.IdentityKey(Brand, Owner, Sub, App);
}
