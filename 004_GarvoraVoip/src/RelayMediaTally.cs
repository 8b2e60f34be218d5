/*
 * Immutable record grouping relay flags, protocol names, counts, integer lists and optional error
 * details.
 */
namespace Garvora.Voip;

public sealed record RelayMediaTally(bool RelayA, bool RelayB, bool Open, bool Failed,
    IReadOnlyList<string> Protocols, int Sent, int AtB, IReadOnlyList<int> Rtts,
    IReadOnlyList<int>? Codes = null, string? Error = null);
