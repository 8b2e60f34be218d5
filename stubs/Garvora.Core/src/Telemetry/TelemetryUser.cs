// Stand-in for the maker's Garvora.Core library (not in the tree): checking the support code a server gave.
namespace Garvora.Core.Telemetry;

public static class TelemetryUser
{
    /// <summary>
    /// The support code, trimmed, when it is 4 to 64 letters, digits, '-' or '_'; else null (a code is never made up).
    /// </summary>
    public static string? ValidCode(string? supportCode)
    {
        var s = supportCode?.Trim();
        if (s is not { Length: >= 4 and <= 64 }) return null;
        return s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? s : null;
    }
}
