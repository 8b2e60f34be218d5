/*
 * Immutable state for one call-log entry's detail view; its computed members pass the recording,
 * ownership, transcript load and speech-to-text job to TranscriptLogic to pick the transcript view
 * and decide whether transcription may start.
 */
using System.Diagnostics.CodeAnalysis;
using VelreVan.Api;

namespace VelreVan.Calllog;

public sealed record CallDetailState(
    PhonePbxLogEntry Entry,
    PhoneRecording? Recording = null,
    RecState RecState = RecState.None,
    TextLoad? TranscriptBody = null,
    TextLoad? SummaryBody = null,
    bool IsOwner = false,
    PhoneSttJob? SttJob = null,
    bool Transcribing = false,
    TranscribeError? TranscribeError = null,
    bool CanForget = false,
    bool? Forgot = null,
    PhoneApiException? ForgetFailed = null,
    RecRoute? Route = null,
    RecWhere Where = RecWhere.None,
    string? PbxFile = null,
    bool TraceFromPbx = false,
    bool TraceLoading = false)
{
    /// <summary>
    /// A missing body reads as TextLoad.IdleValue, so callers never see null.
    /// </summary>
    public TextLoad Transcript => TranscriptBody ?? TextLoad.IdleValue;
    public TextLoad Summary => SummaryBody ?? TextLoad.IdleValue;

    /// <summary>
    /// Any RecState other than Ready yields Hidden without consulting TranscriptLogic.
    /// </summary>
    public TranscriptView View(long nowMs) => RecState == RecState.Ready
        ? TranscriptLogic.View(Recording, IsOwner, Transcript, SttJob, nowMs)
        : new TranscriptView.Hidden();

    public NoStartReason? NoStart => TranscriptLogic.NoStart(Recording);

    /// <summary>
    /// The audio flag is false when Recording is null or has no AudioUrl.
    /// </summary>
    public bool CanStart(long nowMs) => TranscriptLogic.CanStart(
        View(nowMs), Recording?.AudioUrl is not null, NoStart);
}
