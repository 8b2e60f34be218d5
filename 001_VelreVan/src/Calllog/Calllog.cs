/*
 * Enums for call history: the list tail, recording state and location, transcription errors and
 * reasons, access denials and outcome kinds.
 */
using System.Diagnostics.CodeAnalysis;
using VelreVan;
using VelreVan.Api;
using VelreVan.Calls;

namespace VelreVan.Calllog;

public enum HistoryTail
{
    None,
    CloudMore,
    Offline,
}

public enum RecState
{
    None,

    Loading,

    Ready,

    Unavailable,

    Offline,

    Failed,

    OwnOff,
}

public enum RecWhere
{
    None,

    OnPbx,

    OnPbxUntil,

    InArchive,

    ArchiveOffline,
}

/// <summary>
/// With a single member, the default value is OwnTranscript, so an unset field reads as it.
/// </summary>
public enum NoStartReason
{
    OwnTranscript,
}

public enum TranscribeError
{
    Forbidden,

    NoAudio,

    Offline,

    Failed,
}

public enum NoAccessReason
{
    ShareWithoutTranscript,

    Denied,

    Server,
}

public enum CallOutcomeKind
{
    Special,

    YouAnswered,

    Colleague,

    PhoneOffline,

    CallerHungUp,

    BusyNotOffered,

    NotReached,

    Status,
}

