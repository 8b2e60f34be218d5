/*
 * Declares the console phases: idle, no data, denied and ready.
 */
namespace VelreVan.Board;

public enum ConsolePhase
{
    Idle,
    NoData,
    Denied,
    Ready,
}
