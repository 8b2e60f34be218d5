using System.IO;
using VelreVan.Tasks;

namespace VelreVan.Ui.Tasks;

/// <summary>
/// The task outbox's file on this computer: the whole outbox as one JSON text. Declared nowhere in
/// the tree; written from its caller, TaskHub, over TaskOutbox's store interface.
/// </summary>
internal sealed class JsonFileTaskOutboxStore : ITaskOutboxStore
{
    private readonly string _path;

    public JsonFileTaskOutboxStore(string path)
    {
        _path = path;
    }

    /// <summary>A missing or unreadable file reads as an empty outbox.</summary>
    public string Load()
    {
        try
        {
            return File.Exists(_path) ? File.ReadAllText(_path) : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    /// <summary>A failed write reaches TaskOutbox, which counts the outbox as unsaved.</summary>
    public void Save(string json) => File.WriteAllText(_path, json);
}
