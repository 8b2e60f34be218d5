using Garvora.Core.Interop;

namespace VelreVan.Api;

/// <summary>
/// A call's capture (recording) state, exactly as the device reported it.
/// </summary>
public sealed record MyCoachCapture(string? State = null, string? By = null, string? Catchup = null)
{
    /// <summary>The capture is currently on.</summary>
    public bool IsOn => State == "on";
}

/// <summary>One of the coach's recent calls.</summary>
public sealed record MyCoachCall(string CallId, string Direction, MyCoachCapture Capture);

/// <summary>The last remote command the user started, and the state the coordinator reported back.</summary>
public sealed record MyCoachCommand(string Id, string State, string Error);

/// <summary>
/// What the coordinator reports this domain's phones can drive: whether they are
/// <see cref="Available"/>, the <paramref name="Reason"/> it gave, the recent calls and
/// the last remote command.
/// </summary>
public sealed record MyCoach(
    bool Available,
    string Reason,
    IReadOnlyList<MyCoachCall> Calls,
    MyCoachCommand? Command = null);
