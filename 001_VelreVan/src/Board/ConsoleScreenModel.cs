using System.Collections.Generic;
using VelreVan.Api;

namespace VelreVan.Board;

/// <summary>
/// Der Konsolen-Screen einer Seite: Phase, Stale-Zustand, Alter in Sekunden, Verbindung,
/// Fehlerschlüssel und die Listen für Rufe, Operatoren, Warteschlangen und Pausengründe.
/// </summary>
public sealed record ConsoleScreenModel(
    ConsolePhase Phase = ConsolePhase.Idle,
    bool Stale = true,
    long? AgeSec = null,
    bool LinkUp = false,
    string? ErrorKey = null,
    bool ReadOnly = false,
    bool ActionsEnabled = false,
    IReadOnlyList<WallTileView>? Summary = null,
    IReadOnlyList<ConsoleCallCard>? Calls = null,
    IReadOnlyList<ConsoleOperatorTile>? Operators = null,
    IReadOnlyList<ConsoleOperatorTile>? MoreOperators = null,
    IReadOnlyList<ConsoleQueueCard>? Queues = null,
    ConsoleActionItem? Reserve = null,
    IReadOnlyList<BoardPauseReason>? PauseReasons = null,
    bool OwnPauseNeedsReason = false)
{
    /// <summary>Die festen Sektionen der Konsole.</summary>
    public IReadOnlyList<VelreVan.SelfServe.PhoneSsConsoleSection> Sections
        => VelreVan.SelfServe.PhoneSsConsoleSection.All;
}

/// <summary>Eine Warteschlangen-Karte mit der eigenen Reservierungs-Aktion.</summary>
public sealed record ConsoleQueueCard(
    WallQueueView Queue,
    ConsoleActionItem Reserve)
{
    /// <summary>
    /// The card's identity is the queue's group extension, so two cards for the same extension
    /// share an Id; the reservation action plays no part in it.
    /// </summary>
    public string Id => Queue.GroupExtension;
}
