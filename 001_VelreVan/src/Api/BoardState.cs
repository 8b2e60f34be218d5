/*
 * Immutable records holding a board's state: a snapshot with ownership, rights, per-mode verdicts,
 * operators, features, presence switches and pause reasons; they hold no logic.
 */
using System.Collections.Generic;

namespace VelreVan.Api;

public sealed record BoardPresenceControl(
    bool Pause,
    bool Dnd,
    bool DndTimer,
    bool Reasons,
    bool Login,
    bool Wrapup);

public sealed record BoardPauseReason(string Id, string Label, string Code);

/// <summary>
/// BoardState.Modes maps each string key to one of these verdicts.
/// </summary>
public sealed record BoardModeVerdict(bool Allowed, string Reason);

/// <summary>
/// The nullable longs let null stand for an absent value, distinct from zero.
/// </summary>
public sealed record BoardState(
    BoardSnapshot Snapshot,
    long? ReceivedAtMs,
    bool IsOwner,
    BoardRights Rights,
    IReadOnlyDictionary<string, BoardModeVerdict> Modes,
    string MyExtension,
    IReadOnlyList<BoardOperator> Operators,
    IReadOnlyList<string> Features,
    BoardPresenceControl PresenceControl,
    bool Provisioned,
    string LocationId,
    long? Generation,
    long? Sequence,
    long? ProducedAtMs,
    IReadOnlyList<BoardPauseReason> PauseReasons,
    bool PauseReasonRequired);
