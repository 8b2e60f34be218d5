// Stand-in for the maker's Garvora.Core library (not in the tree): the core log contract.
namespace Garvora.Core.Support;

public enum CoreLogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}

/// <summary>The core log: one entry per call, with a category such as "call" or "media".</summary>
public interface ICoreLog
{
    void Write(CoreLogLevel level, string category, string message, Exception? error = null);
}

/// <summary>The short forms the program calls.</summary>
public static class CoreLogExtensions
{
    public static void Info(this ICoreLog log, string category, string message) =>
        log.Write(CoreLogLevel.Info, category, message);

    public static void Warn(this ICoreLog log, string category, string message, Exception? error = null) =>
        log.Write(CoreLogLevel.Warning, category, message, error);

    public static void Error(this ICoreLog log, string category, string message, Exception? error = null) =>
        log.Write(CoreLogLevel.Error, category, message, error);
}
