using System.Text;

namespace VelreVan.Diag;

/// <summary>
/// Reads diagnostics log tails (<c>{name}.log</c> plus rotations <c>.1</c>-<c>.5</c>)
/// while a writer may still hold them open (ReadWrite|Delete sharing).
/// Busy files: never throws, never blocks the writer.
/// </summary>
public static class DiagLogFiles
{
    /// <summary>Last ~<paramref name="perFileChars"/> of each named file (active file plus .1-.5), oldest first, readable while a writer has it open.</summary>
    public static IReadOnlyList<string> Read(string logsDir, IEnumerable<string> names, int perFileChars = 256 * 1024)
    {
        var all = new List<string>();
        foreach (string name in names)
        {
            var files = new List<string>();
            // .5 down to .1 and then the active file, so lines come out oldest first when higher
            // numbers are older rotations.
            for (int i = 5; i >= 1; i--) files.Add(Path.Combine(logsDir, $"{name}.{i}.log"));
            files.Add(Path.Combine(logsDir, name + ".log"));
            var chunk = new List<string>();
            foreach (string path in files.Where(File.Exists))
            {
                try
                {
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    // The seek goes back 2× the char budget in bytes because UTF-8 chars can take
                    // several bytes. The first line read may start mid-line or mid-character.
                    if (fs.Length > perFileChars * 2L) fs.Seek(-perFileChars * 2L, SeekOrigin.End);
                    using var sr = new StreamReader(fs, Encoding.UTF8);
                    // CR is trimmed for CRLF files, and blank lines are dropped before counting.
                    chunk.AddRange(sr.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
                }
                catch (IOException) { /* rotated/locked mid-read: keep what we have */ }
                catch (UnauthorizedAccessException) { }
            }
            // Keep the newest perFileChars of this log set (scan backwards), so a huge
            // read stays bounded before the shared budget.
            int chars = 0, start = chunk.Count;
            for (int i = chunk.Count - 1; i >= 0; i--)
            {
                chars += chunk[i].Length + 1;
                if (chars > perFileChars) break;
                start = i;
            }
            // The header is added only when lines were kept, and it is not counted against
            // perFileChars.
            if (start < chunk.Count) all.Add("── " + name + ".log ──");
            all.AddRange(chunk.Skip(start));
        }
        return all;
    }
}
