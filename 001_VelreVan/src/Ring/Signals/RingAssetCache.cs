/*
 * Keeps downloaded ring assets in one directory, each stored as a file named by its SHA-256 plus
 * ".wav". File is a lookup that never touches the network. EnsureAsync falls back to the injected
 * fetch delegate, checks the size and hash, writes a temporary ".part" file and moves it to the
 * final name. Prune removes leftover ".part" files and any ".wav" whose hash is not in the keep
 * set.
 */
namespace VelreVan.Ring.Signals;

using System.Security.Cryptography;

public sealed class RingFileHttpException : IOException
{
    public RingFileHttpException(int status) : base("HTTP " + status) => Status = status;

    public int Status { get; }
}

public sealed class RingAssetCache
{
    private const long DefaultMaxBytes = 2 * 1024 * 1024;
    public const long MaxBytes = DefaultMaxBytes;

    private const string DefaultExt = ".wav";

    public RingAssetCache(string dir, Func<string, CancellationToken, Task<byte[]>> fetch, long maxBytes = DefaultMaxBytes)
    {
        _dir = dir;
        _fetch = fetch;
        _maxBytes = maxBytes;
    }

    public const string Ext = DefaultExt;

    public string Dir => _dir;

    /// <summary>
    /// Файл ассета, если уже лежит в кеше.
    /// </summary>
    /// <param name="sha256">Sha256 ассета.</param>
    /// <returns>Null — нету.</returns>
    public string? File(string sha256)
    {
        if (!RingAssetsJson.IsSha(sha256))
        {
            return null;
        }

        var f = Path.Combine(_dir, sha256 + Ext);

        var info = new FileInfo(f);

        // A zero-length file counts as a miss, so EnsureAsync downloads the asset again rather
        // than returning an empty file.
        return info.Exists && info.Length > 0 ? f : null;
    }

    /// <summary>
    /// Путь к локальному файлу ассета, качая и кладя атомарно при нужде.
    /// </summary>
    /// <param name="asset">Ассет.</param>
    /// <param name="ct">Отмена.</param>
    public async Task<string> EnsureAsync(RingAsset asset, CancellationToken ct = default)
    {
        var hit = File(asset.Sha256);
        if (hit != null)
        {
            return hit;
        }

        var url = asset.Url ?? throw new IOException($"нет ссылки на {asset.Id}");

        // The hash is checked here as well because File also returns null for an invalid hash, and
        // the hash becomes part of the file path below.
        if (!RingAssetsJson.IsSha(asset.Sha256))
        {
            throw new IOException($"sha {asset.Id}");
        }

        var data = await _fetch(url, ct).ConfigureAwait(false);

        if (data.Length > _maxBytes)
        {
            throw new IOException($"{asset.Id}: больше {_maxBytes} байт");
        }

        // The comparison is ordinal against lowercase hex, so asset.Sha256 only matches if it is
        // lowercase.
        var got = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        if (got != asset.Sha256)
        {
            throw new IOException($"{asset.Id}: sha не совпал");
        }

        Directory.CreateDirectory(_dir);

        var file = Path.Combine(_dir, asset.Sha256 + Ext);

        // The ".part" suffix lets Prune find and remove leftovers from interrupted writes.
        var tmp = Path.Combine(_dir, "ring-" + Guid.NewGuid().ToString("N")[..12] + ".part");
        try
        {
            await System.IO.File.WriteAllBytesAsync(tmp, data, ct).ConfigureAwait(false);

            try
            {
                // With overwrite off, a file already placed by another call makes Move throw. The
                // filter then keeps that file, since the same name means the same verified hash.
                System.IO.File.Move(tmp, file, false);
            }
            catch (IOException)
            when (System.IO.File.Exists(file))
            {
                // Параллельно скачали то же самое — берём то, что уже на месте.
            }

            return file;
        }
        finally
        {
            try
            {
                // This runs on every path. After a successful Move, tmp is gone, and File.Delete
                // does not throw for a missing file.
                System.IO.File.Delete(tmp);
            }
            catch (IOException)
            {
                // Не удалось убрать временный файл — не страшно.
            }
        }
    }

    /// <summary>
    /// Удаляет недокачанные файлы и ассеты, которых нет в keep.
    /// </summary>
    /// <param name="keep">Sha256 ассетов, которые надо оставить.</param>
    public void Prune(IReadOnlySet<string> keep)
    {
        if (!Directory.Exists(_dir))
        {
            return;
        }
        foreach (var f in Directory.EnumerateFiles(_dir))
        {
            var name = Path.GetFileName(f);
            // && binds tighter than ||, so every ".part" file is deleted. A ".wav" is deleted only
            // when its stem is missing from keep: "abc.wav" stays only if keep contains "abc".
            if (name.EndsWith(".part", StringComparison.Ordinal)
                || name.EndsWith(Ext, StringComparison.Ordinal) && !keep.Contains(name[..^Ext.Length]))
            {
                try
                {
                    // Locked or protected files are skipped, so one failure does not stop the
                    // sweep.
                    System.IO.File.Delete(f);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {

                }
            }
        }
    }

    private string _dir;

    private Func<string, CancellationToken, Task<byte[]>> _fetch;

    private long _maxBytes;
}
