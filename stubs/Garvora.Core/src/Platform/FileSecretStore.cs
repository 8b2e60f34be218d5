// Stand-in for the maker's Garvora.Core library (not in the tree): a file-backed ISecretStore.
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Core.Platform;

/// <summary>
/// One file per secret in a folder. The file name is a hash of the secret's name, so any name is safe as a key.
/// On Unix the files are made readable by the owner only. Read and write failures read as "no secret".
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    private readonly string _dir;
    private readonly object _lock = new();

    public FileSecretStore(string directory) => _dir = directory;

    public string? Read(string name)
    {
        lock (_lock)
        {
            try
            {
                var p = PathOf(name);
                return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }
    }

    public void Write(string name, string? value)
    {
        if (value == null) { Delete(name); return; }
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                var p = PathOf(name);
                var tmp = p + ".tmp";
                File.WriteAllText(tmp, value, new UTF8Encoding(false));
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.Move(tmp, p, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Delete(string name)
    {
        lock (_lock)
        {
            try { File.Delete(PathOf(name)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private string PathOf(string name) =>
        Path.Combine(_dir, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name))) + ".secret");
}
