using System.Collections.Generic;

namespace VelreVan.Calls;

/// <summary>
/// Snapshot of the voicemail mailbox state. <see cref="Empty"/> is the idle
/// state with no items.
/// </summary>
public sealed record PaVoicemailState(
    bool Equipped,
    bool Loading,
    IReadOnlyList<PaVoicemailItem> Items,
    int New,
    int Old,
    int Total,
    bool More,
    string Reason,
    long? FetchedAtMs)
{
    /// <summary>
    /// Shared single instance; record equality and "with" copies keep it unchanged. Items is an
    /// empty array rather than null, so callers can enumerate without checks.
    /// </summary>
    public static readonly PaVoicemailState Empty = new(
        Equipped: false,
        Loading: false,
        Items: System.Array.Empty<PaVoicemailItem>(),
        New: 0,
        Old: 0,
        Total: 0,
        More: false,
        Reason: "idle",
        FetchedAtMs: null);
}
