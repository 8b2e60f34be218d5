using System.Text.Json;
using Garvora.Voip.Blf;
using Garvora.Voip.Local;

namespace VelreVan.LocalSip;

/// Ziel, Anzeigename, Zeile. Geteilt über alle Geräte, ohne Puffer: eine schreibende
/// Lampe ist ein Abo, und eines im Puffer verfiele irgendwann, ohne dass es abgelaufen ist.
public sealed record LocalLamp(string LineId, string Target, string Name = "");

/// Liegt neben den Zeilen, nicht unter jedem Gerät, denn eine
/// Registrierung ist von SIP-Seite ein User-Agent, und das Board würde je nach
/// angemeldetem Gerät ein anderes zeigen.
public sealed class LocalLampStore
{
    public LocalLampStore(string localLinesDir) => _path = Path.Combine(localLinesDir, FileName);

    public const string FileName = "lamps.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static, so every store in the process shares one lock whatever its directory.
    /// </summary>
    private static readonly object Lock = new();
    private readonly string _path;

    public IReadOnlyList<LocalLamp> All()
    {
        lock (Lock) return Read();
    }

    public IReadOnlyList<LocalLamp> OfLine(string lineId) =>
        All().Where(l => l.LineId == lineId).ToList();

    /// Gleiches Limit wie PresenceState.MaxTargets, denn getaktet wird am
    /// gemeinsamen Abo, und berechnet es anders als es bedient, läuft die Uhr unruhig.
    public bool Put(LocalLamp lamp, int maxTargets = 60)
    {
        // Normalizing first makes different spellings of one target hit the same entry; a target
        // that fails to normalize is rejected.
        var target = BlfTargets.Normalize(lamp.Target, false);
        if (target == null) return false;
        lamp = lamp with { Target = target, Name = lamp.Name.Trim() };
        lock (Lock)
        {
            var list = Read();
            var i = list.FindIndex(x => x.LineId == lamp.LineId && x.Target == target);
            // Replacing an existing entry skips the cap, so renaming still works on a full line.
            if (i >= 0) list[i] = lamp;
            else
            {
                // The cap is per line and never above 60: maxTargets 100 still stops at 60, and
                // maxTargets 0 rejects every new lamp.
                if (list.Count(x => x.LineId == lamp.LineId) >= Math.Min(maxTargets, 60))
                    return false;
                list.Add(lamp);
            }
            Write(list);
        }
        return true;
    }

    public void Remove(string lineId, string target)
    {
        lock (Lock) Write(Read().Where(x => x.LineId != lineId || x.Target != target).ToList());
    }

    public void RemoveLine(string lineId)
    {
        lock (Lock)
        {
            if (!File.Exists(_path)) return; // ohne Abo nichts nachzuladen, fremdes File nie anfassen
            Write(Read().Where(x => x.LineId != lineId).ToList());
        }
    }

    private List<LocalLamp> Read()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<LocalLamp>>(File.ReadAllText(_path), Json) ?? []
                : [];
        }
        // Halb geschrieben, weil parallele Writer das File tauschen wollen: ein
        // Fehler ohne Lampen ist nützlicher als einer ohne Telefon.
        catch (Exception e) when (e is JsonException or IOException) { return []; }
    }

    private void Write(List<LocalLamp> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing a temporary file and moving it over the old one means a reader sees either the
        // whole old list or the whole new one.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json));
        File.Move(tmp, _path, true);
    }
}
