using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Board;

/// <summary>Everything the wall-screen endpoint renders from. Pure data.</summary>
public sealed record WallScreenView(
    BoardStatus Status,                          // bridge status.
    bool Stale,                                  // the figures are stale.
    long? DataAgeSec,                            // age of the newest data, when known.
    string Day,                                  // the day the figures are for.
    string Tz,                                   // time zone the figures follow.
    IReadOnlyList<WallTileView> Tiles,           // primary tiles and secondary tiles.
    IReadOnlyList<WallQueueView> Queues,         // supervised queues.
    string Error)                                // reader error, if any.
{
    /// <summary>
    /// Filters Tiles on each access and returns a new list, so a tile with Tile.Primary true lands
    /// here and nowhere else. Tiles keeps its own order within each group.
    /// </summary>
    public IReadOnlyList<WallTileView> Primary => Tiles.Where(t => t.Tile.Primary).ToList();

    /// <summary>
    /// Complement of Primary: every tile falls in exactly one of the two lists. Both are recomputed
    /// on every read, so a renderer that reads them in a loop should hold the result once.
    /// </summary>
    public IReadOnlyList<WallTileView> Secondary => Tiles.Where(t => !t.Tile.Primary).ToList();
}

/// <summary>One supervised queue's traffic-light row.</summary>
public sealed record WallQueueView(
    string GroupExtension,       // the queue group's extension.
    string Name,                 // group name.
    WallValue Waiting,           // calls waiting.
    WallValue LongestWait,       // longest wait right now.
    WallValue Ready,             // agents ready.
    WallValue Missed,            // missed calls.
    WallValue Answered,          // answered calls.
    WallValue Abandoned,         // abandoned calls.
    WallValue Sl,                // service level.
    WallValue Asa,               // average speed of answer.
    WallValue Csat,              // CSAT for this queue.
    WallTone WaitingTone,        // lamp for Waiting.
    WallTone LongestTone,        // lamp for LongestWait.
    WallTone ReadyTone);         // lamp for Ready.

/// <summary>Live counts for one queue.</summary>
public sealed record WallLive(
    int Waiting,                 // calls waiting.
    int LongestWaitSec,          // longest wait, in seconds.
    int Ready);                  // agents ready.
