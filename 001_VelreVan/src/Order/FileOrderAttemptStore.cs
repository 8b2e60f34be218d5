/*
 * Keeps at most one order attempt as JSON in one file; one lock serialises Load and Save so they
 * never interleave.
 */
namespace VelreVan.Order;

/// <summary>Single JSON file, atomic write, swallows I/O so a single write failure costs the attempt rather than the screen.</summary>
public sealed class FileOrderAttemptStore(string path) : IOrderAttemptStore
{
    private readonly Lock _lock = new();
    public OrderAttempt? Load()
    {
        using var scope = _lock.EnterScope();
        try
        {
            return File.Exists(path) ? OrderAttempt.FromJson(File.ReadAllText(path)) : null;
        }
        catch (IOException)
        {
            // A read I/O error reports no attempt, the same as a missing file.
            return null;
        }
    }

    public void Save(OrderAttempt? attempt)
    {
        using var scope = _lock.EnterScope();
        try
        {
            if (attempt is null)
            {
                File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write a sibling temp file, then move it over the target, so the file holds either
            // the old text or the whole new text.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, attempt.ToJson());
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
