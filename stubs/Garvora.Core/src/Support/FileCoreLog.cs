// Stand-in for the maker's Garvora.Core library (not in the tree): the log the program creates.
namespace Garvora.Core.Support;

/// <summary>
/// Writes each entry as one line ("time level category: message | error") to a file, or to standard error when
/// no file is given.
/// </summary>
public sealed class FileCoreLog : ICoreLog
{
    private readonly string? _path;
    private readonly object _lock = new();

    public FileCoreLog(string? path = null)
    {
        _path = path;
        if (path != null && Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir) Directory.CreateDirectory(dir);
    }

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-7} {category}: {message}"
                   + (error == null ? "" : " | " + error.GetType().Name + ": " + error.Message);
        lock (_lock)
        {
            try
            {
                if (_path == null) Console.Error.WriteLine(line);
                else File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch (IOException) { } // a log that can't be written must not break the caller
            catch (UnauthorizedAccessException) { }
        }
    }
}
