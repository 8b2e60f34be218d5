using System.Text.Json;

namespace Garvora.Voip;

/// <summary>One entry of a raw <c>RTCStatsReport</c>: its id, its <c>type</c> (e.g. <c>candidate-pair</c>,
/// <c>inbound-rtp</c>, <c>transport</c>), and all of its attributes.</summary>
public sealed record StatEntry(
    string Id,
    string Type,
    IReadOnlyDictionary<string, JsonElement> Attrs);
