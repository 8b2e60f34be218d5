using System;
using System.Collections.Generic;

namespace VelreVan.Ring;

// The pre-answer parallel-ring picture: the grid of who is rung for a call and why the others stay silent.

public static class GridReasons
{
    // Maps a wire reason to a GridReason; null or empty means no reason (free or ringing).
    public static GridReason? Of(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        null or "" => null,
        "busy" => GridReason.Busy,
        "dnd" => GridReason.Dnd,
        "paused" => GridReason.Paused,
        "offline" => GridReason.Offline,
        "offtime" => GridReason.Offtime,
        _ => GridReason.Other,
    };
}
/// <summary>
/// Reason, SoonInSec and RunLeftSec are optional, so a row built from only the first four fields is
/// valid.
/// </summary>
public sealed record GridRow(string Extension, string? Name, bool Me, GridRowStatus Status,
    GridReason? Reason = null, int? SoonInSec = null, double? RunLeftSec = null, IReadOnlyList<GridCell>? Cells = null)
{
    /// <summary>
    /// Callers can enumerate without a null check; a missing list reads as empty.
    /// </summary>
    public IReadOnlyList<GridCell> CellList => Cells ?? [];
}
public sealed record GridFallback(string Kind, int AtSec);
// The ring-grid card for one call: its rows and time slots, plus the wait, queue and answer facts.
public sealed record RingGridView(string Key, GridKind Kind, string? GroupName = null, bool Queue = false, int SlotSec = 5,
    int TotalSec = 0, double? CursorSec = null, IReadOnlyList<GridRow>? Rows = null, GridFallback? Fallback = null,
    long? WaitMs = null, long? QueueWaitMs = null, int? QueuePosition = null, string? AnsweredBy = null,
    bool Answered = false, string? HandedTo = null, bool RingingMe = false, int Index = 1)
{
    public IReadOnlyList<GridRow> RowList => Rows ?? [];
    /// <summary>
    /// Partial slots round up, e.g. TotalSec 12 with SlotSec 5 gives 3; zero or negative in either
    /// field gives 0 rather than a division error.
    /// </summary>
    public int Slots => SlotSec > 0 && TotalSec > 0 ? (int)Math.Ceiling((double)TotalSec / SlotSec) : 0;
}
