using System.Runtime.CompilerServices;

namespace VelreVan.Board;

/// <summary>
/// The outcome of a monitor.start.
/// </summary>
public abstract record MonitorStartResult
{
    /// <summary>The command was accepted.</summary>
    public sealed record Accepted(string CommandId) : MonitorStartResult;

    /// <summary>The command failed.</summary>
    public sealed record Failed(MonitorFailure Failure) : MonitorStartResult;
}
