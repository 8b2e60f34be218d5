/*
 * Keeps, per user, the keys of notes already shown, read lazily from a JSON file on first use and
 * cached in memory afterwards. Each change that actually alters the journal rewrites the whole
 * file. Read and write errors are swallowed, so a missing or broken file acts as an empty journal.
 */
using System.IO;
using System.Text.Json;

namespace VelreVan.Ui.Tasks;

/// <summary>Журнал уже показанных заметок ИИ, по пользователю.</summary>
internal sealed class TaskNotesStore
{
    private const int MaxNotes = 200;

    private readonly string _path;
    private Dictionary<string, List<string>>? _all;

    public TaskNotesStore(string path)
    {
        _path = path;
    }

    /// <summary>Ключи заметок, уже показанных этому пользователю.</summary>
    public IReadOnlySet<string> Seen(string sub)
    {
        // A fresh set is built, so later Add calls don't change a set a caller already holds.
        return Load().TryGetValue(sub, out var l) ? l.ToHashSet() : [];
    }

    /// <summary>Записать ключ; журнал хранит последние <see cref="MaxNotes" />.</summary>
    public void Add(string sub, string key)
    {
        var all = Load();
        if (!all.TryGetValue(sub, out var l))
        {
            all[sub] = l = [];
        }

        // A repeated key is ignored and nothing is written.
        if (l.Contains(key))
        {
            return;
        }

        l.Add(key);
        // Oldest keys sit at the front: with 200 stored, adding a 201st drops the first.
        while (l.Count > MaxNotes)
        {
            l.RemoveAt(0);
        }

        Save();
    }

    /// <summary>Выход из аккаунта: журнал пользователя удаляется.</summary>
    public void Forget(string sub)
    {
        if (Load().Remove(sub))
        {
            Save();
        }
    }

    private void Save()
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(_all));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private Dictionary<string, List<string>> Load()
    {
        if (_all is not null)
        {
            return _all;
        }

        try
        {
            _all = File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(_path))
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _all = null;
        }

        // A failed read, or a file holding JSON null, caches an empty dictionary, so the file
        // isn't read again.
        return _all ?? (_all = []);
    }
}
