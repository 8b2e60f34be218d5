/*
 * Immutable records describe operator tiles, call quality levels and call cards, and each tile or
 * card offers a lookup that returns the first attached action of a requested kind.
 */
using System.Linq;

namespace VelreVan.Board;

public sealed record ConsoleOperatorTile(string Extension, string Name, bool IsMe, ConsoleOperatorStatus Status, bool NoAccount, System.Collections.Generic.IReadOnlyList<ConsoleActionItem> Actions)
{
    /// <summary>
    /// Returns the first entry whose Action matches, or null when none does.
    /// </summary>
    public ConsoleActionItem? Action(VelreVan.SelfServe.PhoneSsOperatorAction a) => Actions.FirstOrDefault(x => x.Action == a);
}

public sealed record ConsoleQuality(string Id, string LabelKey, WallTone Tone)
{
    /// <summary>
    /// Fair and Poor use the same label key, so only their tone tells them apart.
    /// </summary>
    public static readonly ConsoleQuality Good = new("good", "brdQualityGood", WallTone.Ok), Fair = new("fair", "brdQualityPoor", WallTone.Warn), Poor = new("poor", "brdQualityPoor", WallTone.Alert);
}

public sealed record ConsoleCallAction(ConsoleCallActionKind Kind, ConsoleCommand Command, bool Enabled, string? ReasonKey, ConsoleCommandStatus Status);

public sealed record ConsoleCallCard(string Id, string State, string Direction, string From, string To, string Line, string QueueName, System.Collections.Generic.IReadOnlyList<string> RingingAt, int? WaitSec, bool Waiting, WallTone WaitTone, int? TalkSec, ConsoleQuality Quality, bool CoachAttached, long? StartedAtMs, System.Collections.Generic.IReadOnlyList<ConsoleCallAction>? CallActions = null)
{
    /// <summary>
    /// A null CallActions becomes an empty array, so callers can enumerate without a null check.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ConsoleCallAction> Actions => CallActions ?? System.Array.Empty<ConsoleCallAction>();

    /// <summary>
    /// Searches Actions rather than CallActions, so a card without actions yields null.
    /// </summary>
    public ConsoleCallAction? Action(ConsoleCallActionKind k) => Actions.FirstOrDefault(a => a.Kind == k);
}
