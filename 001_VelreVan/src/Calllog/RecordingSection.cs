namespace VelreVan.Calllog;

/// <summary>Transcribe failure categories.</summary>
public enum TranscribeError
{
    Forbidden,
    NoAudio,
    Offline,
    Failed,
}

/// <summary>The detail row's recording section.</summary>
public enum RecState
{
    /// <summary>The call has no transcript.</summary>
    None,

    /// <summary>
    /// States of the recording section other than None and OwnOff.
    /// </summary>
    Loading,
    Ready,
    Unavailable,
    Offline,
    Failed,

    /// <summary>Own transcript, auto-transcribe off.</summary>
    OwnOff,
}

/// <summary>Why there is no access to a recording.</summary>
public enum NoAccessReason
{
    ShareWithoutTranscript,
    Denied,
    Server,
}

/// <summary>Why this device will never start one.</summary>
public enum NoStartReason
{
    /// <summary>
    /// This device never starts a transcript for the user's own recording.
    /// </summary>
    OwnTranscript,
}
