using System.Collections.Generic;

namespace VelreVan.Api;

/// <summary>Per-leg voice quality.</summary>
public sealed record BoardLinkQuality(
    string Kind, double? LossPct, double? JitterMs, string? Level);

/// <summary>One call as the Line Board shows it.</summary>
public sealed record BoardCall(
    string Id,
    string Direction,
    BoardParty From,
    BoardParty To,
    string LineLabel,
    long? StartedAtMs,
    long? AnsweredAtMs,
    string State,
    string? QueueName,
    BoardLeg? TalkingWith,
    IReadOnlyList<BoardLeg> Legs,
    bool? Recording,
    bool? CoachAttached,
    BoardLinkQuality? QualityFrom,
    BoardLinkQuality? QualityWith);
