/*
 * Enums for check results, relay media and sound-check phases, plus an echo-loop meter port.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace VelreVan.Check;

public enum CheckStatus
{
    Ok,
    Warn,
    Fail,
    Skipped,
}

public enum RelayMediaKind
{
    Ok,

    OneWay,

    Blocked,

    NoRelay,

    NoPath,

    Refused,

    Error,
}

/// <summary>
/// Shares names with RelayMediaKind at other numbers, such as NoRelay 1 versus 3 and Refused 2
/// versus 5, so map by name.
/// </summary>
public enum RelayMediaSetup
{
    Open,

    NoRelay,

    Refused,

    NoPath,
}

public enum SoundCheckPhase
{
    Dialing,
    Measuring,
    Running,
    Ask,
    Done,
}

[ExcludeFromCodeCoverage]
public interface IEchoLoopMeter
{
    Task<bool> ArmAsync(string callId);

    Task<EchoLoopLive> LiveAsync();

    Task StartSignalAsync();

    Task<EchoLoopReport> FinishAsync();

    void Cancel();
}
