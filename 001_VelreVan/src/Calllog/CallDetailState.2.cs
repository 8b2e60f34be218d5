using VelreVan.Api;

namespace VelreVan.Calllog
{
    /// <summary>
    /// Zustand der Anruf-Detailseite: ein <see langword="record"/>, dessen
    /// <see langword="with"/>-Kopien einander nie schreiben.
    /// </summary>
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
        PhoneApiException? ForgetFailed = null)
    {
        /// <summary>
        /// A null body reads as idle, so a fresh state needs no placeholder text objects.
        /// </summary>
        public TextLoad Transcript => TranscriptBody ?? TextLoad.IdleValue;
        public TextLoad Summary => SummaryBody ?? TextLoad.IdleValue;

        /// <summary>Die Transkript-Anzeige; verborgen, solange die Aufnahme nicht bereit ist.</summary>
        public TranscriptView View(long nowMs) => RecState != RecState.Ready
            ? new TranscriptView.Hidden()
            : TranscriptLogic.View(Recording, IsOwner, Transcript, SttJob, nowMs);

        /// <summary>Der Grund, die Transkription nicht zu starten.</summary>
        public NoStartReason? NoStart => TranscriptLogic.NoStart(Recording);

        /// <summary>
        /// Starting needs a visible view, an audio URL and no reason against it; all three go to
        /// the logic together.
        /// </summary>
        public bool CanStart(long nowMs) =>
            TranscriptLogic.CanStart(View(nowMs), Recording?.AudioUrl != null, NoStart);
    }
}
