using System.Collections.Generic;

namespace VelreVan.Api;

/// <summary>
/// A board history timeline: its time zone, today, the start date, the days,
/// the periods by number and the queue names.
/// </summary>
public sealed record BoardHistory(
    string Tz,
    string Today,
    string Since,
    IReadOnlyList<BoardHistoryDay> Days,
    IReadOnlyDictionary<int, BoardHistoryPeriod> Periods,
    IReadOnlyDictionary<string, string> QueueNames);

/// <summary>
/// A user's self-pause and DND state.
/// </summary>
public sealed record BoardPresenceResult(
    PhoneSelfPause SelfPause,
    PhoneDndControl DndControl);

/// <summary>
/// One phone line: its via, kind and label, an optional number, whether it is
/// the default line, whether it is inbound only, and an optional list of vias.
/// </summary>
public sealed record PhoneLine(
    string Via,
    string Kind,
    string Label,
    string? Number = null,
    bool IsDefault = false,
    bool InboundOnly = false,
    IReadOnlyList<string>? Vias = null);

/// <summary>
/// Parking: whether it is enabled, and how many slots it has.
/// </summary>
public sealed record PhonePark(
    bool Enabled,
    int Slots = 0
);
