/*
 * Wall display tones, in order: neutral, ok, warn, then alert.
 */
namespace VelreVan.Board;

public enum WallTone
{
    Neutral,
    Ok,
    Warn,
    Alert,
}
