/*
 * Lists the operator statuses shown on the wall, from idle to offline.
 */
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
