/*
 * Builds the recording, summary and transcript cards from one CallDetailState snapshot. Each
 * builder returns null when its card should not appear, and RenderBody adds only non-null results.
 * Each state maps to text, a progress bar or a retry button. Buttons call back into the model
 * through Safe, and the model's Changed event triggers the next render.
 */
using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

// Содержание записи: расшифровка, резюме и сама запись.
public sealed partial class CallDetailView
{
    private FrameworkElement? TranscriptBlock(CallDetailState st)
    {
        // One "now" is read and passed to both View and CanStart, so the shown state and the start
        // button are decided at the same instant.
        var now = CallsHub.Now;
        var view = st.View(now);
        if (view is TranscriptView.Hidden)
        {
            return null;
        }
        var noStart = st.NoStart;
        // A ready transcript uses its own title, and every other state uses the generic heading.
        var block = Block("transcript", (view as TranscriptView.Ready)?.Text.Title ?? PhoneStrings.Transcript, out var inner);
        switch (view)
        {
            case TranscriptView.Loading:
                inner.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 4) });
                break;
            case TranscriptView.Ready ready:
                // searchable: true lets TextBody register timed segments in _timed and add the
                // search box.
                TextBody(inner, ready.Text, searchable: true);
                break;
            case TranscriptView.Running:
                inner.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 4) });
                inner.Children.Add(Kit.Text(PhoneStrings.TrRunning, "Garvora.Text.Body")
                    .TestId("transcript_running"));
                // RenderBody builds these cards only after checking that _model is set, and the
                // shown code never sets it back to null.
                inner.Children.Add(Kit.TextButton(PhoneStrings.TrRefresh, "transcript_refresh",
                    () => Safe(_model!.RefreshTranscriptionAsync)));
                break;
            case TranscriptView.Empty:
                inner.Children.Add(Kit.Text(PhoneStrings.TrEmpty, "Garvora.Text.Body")
                    .TestId("transcript_empty"));
                break;
            case TranscriptView.None:
                // When transcription did not start because the call has its own transcript, a
                // separate explanation is shown.
                inner.Children.Add(Kit.Text(
                    noStart == NoStartReason.OwnTranscript ? PhoneStrings.TrOwnNone : PhoneStrings.TrNone,
                    "Garvora.Text.Body").TestId("transcript_none"));
                break;
            case TranscriptView.Failed f:
                // Красным: это ошибка, а не подсказка.
                var failed = Kit.Text(PhoneStrings.TrFailed, "Garvora.Text.Body").TestId("transcript_failed");
                failed.Foreground = Kit.Red;
                inner.Children.Add(failed);
                // A budget failure replaces the server's reason, and with neither a budget failure
                // nor a reason no caption is added.
                string? why = f.Budget ? PhoneStrings.TrFailedBudget : f.Reason;
                if (why is not null)
                {
                    inner.Children.Add(Kit.Caption(why));
                }
                break;
            case TranscriptView.Expired e:
                // The number of days is shown when the expiry state carries it.
                inner.Children.Add(Kit.Text(e.Days is { } d ? PhoneStrings.TrExpiredDays(d) : PhoneStrings.TrExpired, "Garvora.Text.Body")
                    .TestId("transcript_expired"));
                break;
            case TranscriptView.NoAccess { Reason: var reason }:
                inner.Children.Add(Kit.Text(reason switch
                {
                    NoAccessReason.ShareWithoutTranscript => PhoneStrings.TrNoAccessShare,
                    NoAccessReason.Denied => PhoneStrings.TrNoAccessDenied,
                    _ => PhoneStrings.TrNoAccess,
                }, "Garvora.Text.Body").TestId("transcript_no_access"));
                break;
            case TranscriptView.LoadFailed { Offline: var offline }:
                inner.Children.Add(Kit.Text(offline ? PhoneStrings.TrNeedsInternet : PhoneStrings.TrLoadFailed, "Garvora.Text.Body"));
                inner.Children.Add(Kit.TextButton(PhoneStrings.Retry, "transcript_retry",
                    () => Safe(_model!.RetryTextsAsync)));
                break;
        }

        // The label is "start" for a call with no transcript and "start again" otherwise. While a
        // transcription runs, the button is disabled and a progress bar is added under it.
        if (st.CanStart(now))
        {
            var start = Kit.Button(view is TranscriptView.None ? PhoneStrings.TrStart : PhoneStrings.TrStartAgain,
                false, "transcribe", () => Safe(_model!.TranscribeAsync));
            start.IsEnabled = !st.Transcribing;
            start.Margin = new(0, 8, 0, 0);
            inner.Children.Add(start);
            if (st.Transcribing)
            {
                inner.Children.Add(new ProgressBar
                {
                    IsIndeterminate = true,
                    Height = 4,
                    Margin = new(0, 6, 0, 0),
                });
            }
        }
        // The transcribe error is shown below the transcript state, whatever that state is.
        // Unknown kinds fall back to the generic start-failed text.
        if (st.TranscribeError is { } te)
        {
            var error = Kit.Caption(te switch
            {
                TranscribeError.Forbidden => PhoneStrings.TrNoAccess,
                TranscribeError.NoAudio => PhoneStrings.TrNoAudio,
                TranscribeError.Offline => PhoneStrings.TrNeedsInternet,
                _ => PhoneStrings.TrStartFailed,
            });
            error.Foreground = Kit.Red;
            inner.Children.Add(error.TestId("transcribe_error"));
        }
        return block;
    }

    private FrameworkElement? SummaryBlock(CallDetailState st)
    {
        // The summary exists only for a recording in the Ready state. It is hidden when there is
        // no summary entry or when NoAccess returns any reason for this user.
        if (st.RecState != RecState.Ready || st.Recording is not { } rec)
        {
            return null;
        }
        var entry = TranscriptLogic.SummaryEntry(rec);
        if (entry is null || TranscriptLogic.NoAccess(rec, st.IsOwner) is not null)
        {
            return null;
        }
        var load = st.Summary;
        var block = Block("summary", (load as TextLoad.Loaded)?.Text.Title ?? PhoneStrings.Summary, out var inner);
        // An expired summary shows only the expiry notice, whatever the load state is.
        if (entry.Status == "expired")
        {
            inner.Children.Add(Kit.Text(PhoneStrings.TrSummaryExpired, "Garvora.Text.Body"));
            return block;
        }
        switch (load)
        {
            case TextLoad.Loaded loaded:
                TextBody(inner, loaded.Text, false);
                break;
            case TextLoad.Failed failed:
                inner.Children.Add(Kit.Text(
                    failed.Offline ? PhoneStrings.TrNeedsInternet
                        : failed.Status == 403 ? PhoneStrings.TrNoAccess : PhoneStrings.TrSummaryFailed,
                    "Garvora.Text.Body"));
                // A 403 shows the no-access text without a retry button, and other failures get a
                // retry button.
                if (failed.Status != 403)
                {
                    inner.Children.Add(Kit.TextButton(PhoneStrings.Retry, "summary_retry",
                        () => Safe(_model!.RetryTextsAsync)));
                }
                break;
            // Any other load state, such as not yet loaded, shows an indeterminate progress bar.
            default:
                inner.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 4) });
                break;
        }
        return block;
    }

    private FrameworkElement? RecordingBlock(CallDetailState st)
    {
        // With no recording state the card is hidden entirely.
        if (st.RecState == RecState.None)
        {
            return null;
        }
        var block = Block("recording", PhoneStrings.WorkRecording, out var inner);
        var rec = st.Recording;
        switch (st.RecState)
        {
            case RecState.Loading:
                inner.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 4) });
                break;
            case RecState.Unavailable:
                inner.Children.Add(Kit.Text(PhoneStrings.RecordingUnavailable, "Garvora.Text.Body"));
                break;
            // Offline and failed share one retry button, and only the text differs.
            case RecState.Offline:
            case RecState.Failed:
                inner.Children.Add(Kit.Text(
                    st.RecState == RecState.Offline ? PhoneStrings.RecordingNeedsInternet : PhoneStrings.RecordingLoadFailed,
                    "Garvora.Text.Body"));
                inner.Children.Add(Kit.TextButton(PhoneStrings.Retry, "recording_retry",
                    () => Safe(_model!.RetryRecordingAsync)));
                break;
            case RecState.OwnOff:
                inner.Children.Add(Kit.Text(PhoneStrings.TrOwnOff, "Garvora.Text.Body").TestId("recording_own_off"));
                break;
            default:
                // An own-transcript recording without audio shows a note. Any other recording
                // without an audio URL shows a caption. A recording with audio gets the player.
                if (rec is { OwnTranscript: true, AudioUrl: null })
                {
                    inner.Children.Add(Kit.Text(PhoneStrings.TrOwnTranscript, "Garvora.Text.Body").TestId("recording_own_transcript"));
                }
                else if (rec?.AudioUrl is not { } url)
                {
                    inner.Children.Add(Kit.Caption(PhoneStrings.WorkRecordingNoAudio));
                }
                else
                {
                    Player(inner, rec, url);
                }
                break;
        }
        return block;
    }
}
