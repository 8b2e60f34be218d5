using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core;
using Garvora.Peer;
using VelreVan.Api;

namespace VelreVan.Calls;

/// <summary>
/// An unset LocalLineStatus reads as Disabled, its first member.
/// </summary>
public enum LocalLineStatus
{
    Disabled,

    NeedPassword,

    NoRegister,

    Registering,

    Registered,

    Failed,

    AuthFailed,
}

public interface IPaMediaOutput
{
    void Play(Stream source, string mime);

    void Pause();

    void Resume();

    void Stop();
}

public enum PaVoicemailArchive
{
    Pending,

    Archived,
}

/// <summary>
/// An unset PaVoicemailMark reads as Applied, the zero member, not as Unknown.
/// </summary>
public enum PaVoicemailMark
{
    Applied,

    Stale,

    Gone,

    Unknown,

    Failed,
}

public enum PaPlaybackState
{
    Idle,

    Opening,

    Playing,

    Paused,

    Interrupted,

    Ended,

    Closed,
}

public enum RecordNotice
{
    Screen,

    Voice,

    Beep,

    Consent,
}

/// <summary>
/// An unset RecordPhase reads as Idle.
/// </summary>
public enum RecordPhase
{
    Idle,

    Starting,

    Consent,

    Recording,

    Stopping,
}

public interface IRecordBackend
{
    Task<PhoneMyRecord> MyRecordAsync(string commandId, CancellationToken ct);

    Task<PhoneRecordCommand> SetAsync(string callId, bool start, CancellationToken ct);
}
