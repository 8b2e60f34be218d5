/*
 * Declares the board's load states: idle, loading, ready or denied.
 */
namespace VelreVan.Board;

public enum BoardStatus
{
    Idle,
    Loading,
    Ready,
    Denied,
}
