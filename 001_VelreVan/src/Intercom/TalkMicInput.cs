/*
 * Immutable record of a clock value, talk mode, push-to-talk flag and optional ids and timestamps.
 */
using Garvora.Voip;
using Garvora.Voip.Intercom;

namespace VelreVan.Intercom;

public sealed record TalkMicInput(
    double Now, TalkMode Mode, string? Me, bool PttDown, double? PttUpAt,
    string? Floor, double? FloorEndAt, double? PlayingUntil);
