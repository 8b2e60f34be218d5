/*
 * Fixed operator presence states, each with a kind, a label key and a tone, plus a factory for
 * paused states that carry a reason. ConsoleActionItem pairs an optional self-serve action with a
 * console command, its on and enabled flags, a reason key and its command status.
 */
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Board;

public sealed record ConsoleOperatorStatus(string Kind, string LabelKey, WallTone Tone, string? Reason = null)
{
    public static readonly ConsoleOperatorStatus Free = new("free", "presenceAvailable", WallTone.Ok);
    public static readonly ConsoleOperatorStatus Ringing = new("ringing", "presenceRinging", WallTone.Warn);
    public static readonly ConsoleOperatorStatus Talking = new("talking", "presenceInCall", WallTone.Warn);
    public static readonly ConsoleOperatorStatus Offline = new("offline", "presenceOffline", WallTone.Neutral);
    public static readonly ConsoleOperatorStatus DndOn = new("dnd", "dnd", WallTone.Alert);
    public static readonly ConsoleOperatorStatus Wrapup = new("wrapup", "brdOpWrapup", WallTone.Alert);
    public static ConsoleOperatorStatus Paused(string? reason) => new("paused", "presenceAway", WallTone.Alert, reason);

    /// <summary>
    /// Compares only Kind, so any record whose kind is "paused" counts, not just those made by
    /// Paused.
    /// </summary>
    public bool IsPaused => Kind == "paused";
}

public sealed record ConsoleActionItem(
    PhoneSsOperatorAction? Action,
    ConsoleCommand Command,
    bool IsOn,
    bool Enabled,
    string ReasonKey,
    ConsoleCommandStatus Status)
{
    /// <summary>
    /// The item takes its identity from the command's key.
    /// </summary>
    public string Id => Command.Key;
}
