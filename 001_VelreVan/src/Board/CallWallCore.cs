/*
 * Enums for operator status, history metrics and their value kinds, and tones on a call wall.
 */
using VelreVan;
using VelreVan.Api;

namespace VelreVan.Board;

public enum WallOperatorStatus
{
    Idle,

    Talking,

    Ringing,

    Paused,

    Wrapup,

    Offline,
}

public enum WallHistoryKind
{
    Count,
    Pct,
    Sec,
    Score,
}

/// <summary>
/// Values are pinned from 0 to 5, so reordering the members keeps each metric's number.
/// </summary>
public enum WallHistoryMetric
{
    Answered = 0,

    Missed = 1,

    Abandoned = 2,

    SlaPct = 3,

    AsaSec = 4,

    CsatAvg = 5,
}

public enum WallTone
{
    Neutral,
    Ok,
    Warn,
    Alert,
}
