using System.Text.Json;
using VelreVan.Board;

namespace VelreVan.Calls;

/// <summary>
/// One voicemail row as the list presents it. A local copy is ready only when the
/// message is local and has a file reference; otherwise it is heard through the menu.
/// </summary>
public sealed record PaVoicemailItem(
    string Mailbox,
    string Message,
    long AtMs,
    int DurationSec,
    string? Caller,
    bool Heard,
    string? MessageRev,
    PaVoicemailArchive Archive,
    bool Local,
    string? FileRef)
{
    /// <summary>
    /// Both conditions are required: a local message without a file reference still falls back to
    /// the menu.
    /// </summary>
    public bool LocalReady => Local && FileRef != null;

    public bool ArchivePending => Archive == PaVoicemailArchive.Pending;

    public bool ListenViaMenu => !LocalReady;
}
