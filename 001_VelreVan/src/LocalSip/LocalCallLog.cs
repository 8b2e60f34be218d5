/*
 * Keeps one call history per directory in a single JSON file, capped at Limit entries with the
 * newest first. Every public operation takes the lock, re-reads the whole file, edits the list in
 * memory and rewrites the file before letting go of the lock. Changed is raised only after the
 * lock is released, so handlers never run while it is held.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip.Local;

namespace VelreVan.LocalSip;

// ---------------- 通话记录 ----------------

/// <summary>一条通话记录，持久化为 JSON。
/// <para><c>Missed</c> ＝ 未接（非呼出且未接听）。</para></summary>
public sealed record LocalCallEntry(
    string Id,
    string LineId,
    string Number,
    string Name,
    bool Outgoing,
    bool Answered,
    DateTimeOffset At,
    int DurationSec = 0,
    int? EndCode = null)
{
    /// <summary>
    /// Worked out from Outgoing and Answered whenever it is read, so it is left out of the JSON and
    /// never stored.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Missed => !Outgoing && !Answered;
}

/// <summary>本地 SIP 账号的通话记录：最多 <see cref="Limit"/> 条，新记录置顶，持久化到
/// <c>{localLinesDir}/calllog.json</c>。<see cref="Changed"/> 在每次改动后触发。</summary>
public sealed class LocalCallLog
{
    public const int Limit = 500;
    public const string FileName = "calllog.json";

    private readonly string _path;
    /// <summary>
    /// Serialises the read-modify-write cycle for this instance only; another LocalCallLog on the
    /// same path has its own lock.
    /// </summary>
    private readonly object _lock = new();

    public LocalCallLog(string localLinesDir)
    {
        _path = Path.Combine(localLinesDir, FileName);
    }

    /// <summary>记录发生变更（新增/删除/清空）后触发。</summary>
    public event Action? Changed;

    public IReadOnlyList<LocalCallEntry> Entries()
    {
        lock (_lock) return Read();
    }

    public void Add(LocalCallEntry e)
    {
        lock (_lock)
        {
            // Any stored entry with the same Id is dropped first, so Add also replaces. The list
            // is then sorted by At descending and cut to 500. For example, with 500 entries
            // already stored, a new entry older than all of them is cut off again.
            var all = Read().Where(x => x.Id != e.Id).Prepend(e)
                .OrderByDescending(x => x.At).Take(Limit).ToList();
            Write(all);
        }
        Changed?.Invoke();
    }

    /// <summary>按 Id 删除一条记录；返回被删的那一条（找不到则 null）。</summary>
    public LocalCallEntry? Delete(string id)
    {
        LocalCallEntry? removed;
        lock (_lock)
        {
            var all = Read();
            removed = all.FirstOrDefault(x => x.Id == id);
            // When nothing matches, the file is left untouched and Changed is not raised.
            if (removed is null) return null;
            Write(all.Where(x => x.Id != id).ToList());
        }
        Changed?.Invoke();
        return removed;
    }

    /// <summary>撤销删除：把一条记录按原时间插回（置顶排序，带上限）。</summary>
    public void Restore(LocalCallEntry e) => Add(e);

    /// <summary>清空：<paramref name="lineId"/> 为 null 时清全部，否则只清该账号的记录。</summary>
    public void Clear(string? lineId = null)
    {
        lock (_lock)
        {
            if (lineId is null)
            {
                // Clearing every line deletes the file, and the next Read finds no file and
                // returns an empty list.
                if (File.Exists(_path)) File.Delete(_path);
            }
            else
            {
                Write(Read().Where(x => x.LineId != lineId).ToList());
            }
        }
        // Raised even when no entry matched lineId.
        Changed?.Invoke();
    }

    private List<LocalCallEntry> Read()
    {
        try
        {
            if (!File.Exists(_path)) return new();
            var arr = JsonSerializer.Deserialize<List<LocalCallEntry>>(
                File.ReadAllText(_path), Json);
            // A file holding JSON null deserialises to null, which is treated as empty.
            return arr ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return new(); // 文件损坏或不可读时按空记录处理
        }
    }

    private void Write(List<LocalCallEntry> list)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The list is written to a sibling temp file, which is then moved over the target. The
        // target is replaced in one move instead of being truncated and rewritten in place.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, Json));
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>
    /// Web defaults give camelCase keys and case-insensitive reading. A null EndCode is left out
    /// when writing and reads back as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
