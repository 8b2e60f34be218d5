// Stand-in for the maker's Garvora.Core library (not in the tree): error telemetry, recorded locally.
using System.Text.Json;

namespace Garvora.Core.Telemetry;

/// <summary>
/// Records captured errors and failed HTTP calls as JSON lines in a local file (no upload). Each line holds the
/// time, kind, level, tags and the error's type and message.
/// </summary>
public sealed class ErrorTelemetry
{
    private readonly string _path;
    private readonly object _lock = new();

    public ErrorTelemetry(string path)
    {
        _path = path;
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir) Directory.CreateDirectory(dir);
    }

    public void Capture(Exception error, string mechanism, bool handled, string level, Dictionary<string, string> tags) =>
        Append(new Dictionary<string, object?>
        {
            ["kind"] = "error",
            ["level"] = level,
            ["mechanism"] = mechanism,
            ["handled"] = handled,
            ["type"] = error.GetType().FullName,
            ["message"] = error.Message,
            ["tags"] = tags,
        });

    public void CaptureHttp(string method, string path, int status, string? code, int durationMs, Dictionary<string, string> tags) =>
        Append(new Dictionary<string, object?>
        {
            ["kind"] = "http",
            ["level"] = "error",
            ["method"] = method,
            ["path"] = TelemetryScrub.NormalizeUrl(path),
            ["status"] = status,
            ["code"] = code,
            ["durationMs"] = durationMs,
            ["tags"] = tags,
        });

    private void Append(Dictionary<string, object?> ev)
    {
        ev["at"] = DateTimeOffset.UtcNow.ToString("O");
        if (TelemetryBuildInfo.Current?.Sha is { } sha) ev["release"] = sha;
        var line = JsonSerializer.Serialize(ev);
        // Recording is best effort: a file that can't be written must not replace the error being reported.
        lock (_lock)
        {
            try { File.AppendAllText(_path, line + Environment.NewLine); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
