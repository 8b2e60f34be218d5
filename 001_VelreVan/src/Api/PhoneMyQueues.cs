/*
 * Describes the operator's queue memberships as records: each PhoneMyQueue joins a queue's
 * extension, name and mode to the operator's PhoneQueueMember state and optional PhoneQueueStats,
 * and PhoneMyQueues wraps that list with an optional extension and At value. PhoneScheduleWindow
 * stands apart, pairing a list of day numbers with From and To strings.
 */
using Garvora.Core;
using Garvora.Core.Api;

namespace VelreVan.Api;

/// <summary>Operatörün üye olduğu kuyruk.</summary>
public sealed record PhoneMyQueue(
    string Extension,
    string Name,
    string Mode,
    PhoneQueueMember Member,
    PhoneQueueStats? Queue = null)
{
    public string Extension { get; init; } = Extension;
    public string Name { get; init; } = Name;
    public string Mode { get; init; } = Mode;
    public PhoneQueueMember Member { get; init; } = Member;
    /// <summary>
    /// Null by default, so callers must handle a queue that arrives without stats.
    /// </summary>
    public PhoneQueueStats? Queue { get; init; } = Queue;
}

public sealed record PhoneQueueMember(
    bool Enabled,
    bool Paused,
    string? PauseReason = null,
    bool? HoursNow = null)
{
    public bool Enabled { get; init; } = Enabled;
    public bool Paused { get; init; } = Paused;
    public string? PauseReason { get; init; } = PauseReason;
    /// <summary>
    /// Nullable, so it has three states: true, false, or unknown when left out.
    /// </summary>
    public bool? HoursNow { get; init; } = HoursNow;
}

public sealed record PhoneQueueStats(int Waiting, int LongestWaitSec, int Ready, int Staffed)
{
    public int Waiting { get; init; } = Waiting;
    public int LongestWaitSec { get; init; } = LongestWaitSec;
    public int Ready { get; init; } = Ready;
    public int Staffed { get; init; } = Staffed;
}

public sealed record PhoneMyQueues(
    IReadOnlyList<PhoneMyQueue> Items,
    string? Extension = null,
    long? At = null)
{
    public IReadOnlyList<PhoneMyQueue> Items { get; init; } = Items;
    public string? Extension { get; init; } = Extension;
    public long? At { get; init; } = At;
}

public sealed record PhoneScheduleWindow(
    IReadOnlyList<int> Days,
    string From,
    string To)
{
    public IReadOnlyList<int> Days { get; init; } = Days;
    public string From { get; init; } = From;
    public string To { get; init; } = To;
}
