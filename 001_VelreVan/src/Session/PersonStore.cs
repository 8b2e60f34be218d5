using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Session;

/// <summary>
/// Persistent memory that outlives a restart (person.json).
/// <para>
/// <see cref="Marker"/> is the subject of the person who last held the phone.
/// It is cleared once the wipe of that subject has run.
/// </para>
/// <para>
/// <see cref="Pending"/> is the queue of PBX logout requests that did not get
/// through. Processed ahead of the new session's own line registrations. Each
/// record also carries ownerId so a disconnect never ends the line of someone
/// else who logged in on the same phone in the meantime.
/// </para>
/// </summary>
public sealed class PersonStore
{
    /// <summary>The file name.</summary>
    public const string FileName = "person.json";

    private readonly object _lock = new();
    private string _path;

    public PersonStore(string path) => _path = path;

    public string? Marker
    {
        get
        {
            // Every property access reads the file again; the lock only orders callers within this
            // instance.
            lock (_lock)
            {
                return Read().Marker;
            }
        }
        set
        {
            lock (_lock)
            {
                // Read-modify-write under one lock, so a concurrent Pending update cannot
                // overwrite this marker change.
                var s = Read();
                Write(s with { Marker = value });
            }
        }
    }

    public IReadOnlyList<PendingDisconnect> Pending
    {
        get
        {
            lock (_lock)
            {
                return Read().Pending;
            }
        }
        set
        {
            lock (_lock)
            {
                var s = Read();
                Write(s with { Pending = Dedup(value) });
            }
        }
    }

    public void Enqueue(IEnumerable<PendingDisconnect> items)
    {
        lock (_lock)
        {
            var s = Read();
            Write(s with { Pending = Dedup(s.Pending.Concat(items)) });
        }
    }

    /// <summary>
    /// Distinct relies on record value equality, so only a record matching on all four fields is a
    /// duplicate; the first occurrence keeps its place.
    /// </summary>
    private static List<PendingDisconnect> Dedup(IEnumerable<PendingDisconnect> items) => [.. items.Distinct()];

    private State Read()
    {
        try
        {
            // A missing file, or one whose root is not a JSON object, reads as empty state: no
            // marker and no pending records.
            JsonObject? o = File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path)) as JsonObject : null;
            if (o is null)
            {
                return new State(null, Array.Empty<PendingDisconnect>());
            }

            // An empty marker string counts as absent, so "" is never handed back as a subject.
            string? marker = o["marker"] is JsonValue m && m.TryGetValue(out string? ms) && ms.Length > 0 ? ms : null;
            var pending = new List<PendingDisconnect>();
            if (o["pending"] is JsonArray arr)
            {
                foreach (JsonObject p in arr.OfType<JsonObject>())
                {
                    string? sub = Str(p, "sub");
                    string? ownerId = Str(p, "ownerId");
                    string? locationId = Str(p, "locationId");
                    string? deviceId = Str(p, "deviceId");
                    // A record missing any of its four fields is dropped on read, so a partly
                    // written entry never reaches a disconnect.
                    if (sub is null || ownerId is null || locationId is null || deviceId is null)
                    {
                        continue;
                    }

                    pending.Add(new PendingDisconnect(sub, ownerId, locationId, deviceId));
                }
            }

            return new State(marker, pending);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A corrupt or unreadable file means "no memory".
            return new State(null, Array.Empty<PendingDisconnect>());
        }
    }

    private static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;

    private void Write(State s)
    {
        // The whole state is rewritten on every change; "v" is written but never checked on read.
        var o = new JsonObject { ["v"] = 1 };
        o["pending"] = new JsonArray(s.Pending
            .Select(p => (JsonNode)new JsonObject { ["sub"] = p.Sub, ["ownerId"] = p.OwnerId, ["locationId"] = p.LocationId, ["deviceId"] = p.DeviceId })
            .ToArray());

        // A null marker is left out of the file instead of written as null; Read treats both the
        // same.
        if (s.Marker is { } marker)
        {
            o["marker"] = marker;
        }

        try
        {
            string? dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Writing to a side file and moving it over the target means a reader sees either the
            // old file or the new one, not half of one.
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, o.ToJsonString());
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record State(string? Marker, IReadOnlyList<PendingDisconnect> Pending);
}
