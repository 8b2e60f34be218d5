/*
 * Holds the call detail page's state as an immutable CallDetailState that is replaced through Set,
 * with Changed raised after each replacement. LoadAsync fetches the recording first and only then
 * its transcript and summary texts. TranscribeAsync starts a job, then a single background poller
 * checks its status and reloads the recording and texts once the job reports done. Every API call
 * and poll delay uses the _life token, so Close cancels pending requests and ends the poller. The
 * clock and the delay can be injected and default to UTC Unix milliseconds and Task.Delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;

namespace VelreVan.Calllog
{
    /// <summary>
    /// Zustand der Anruf-Detailseite samt Aufnahme, Transkript, Zusammenfassung
    /// und Transkriptionsauftrag.
    /// </summary>
    public sealed class CallDetailModel
    {
        /// <summary>Abstand zwischen Polling-Versuchen.</summary>
        public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(10);

        /// <summary>So viele Versuche, bis es loslässt — bei 10 s sind es fünf Minuten.</summary>
        public const int PollMax = 30;

        private readonly PhoneApi _api;
        private readonly string _ownerId;
        private readonly string _locationId;
        /// <summary>
        /// Returns epoch milliseconds; used for job timestamps and for TranscriptLogic.IsAlive
        /// checks.
        /// </summary>
        private readonly Func<long> _now;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        /// <summary>
        /// Only Close cancels this source.
        /// </summary>
        private readonly CancellationTokenSource _life = new();

        /// <summary>
        /// The current poll loop; StartPolling replaces it only after it has completed.
        /// </summary>
        private Task? _poller;

        public CallDetailModel(PhoneApi api, PhonePbxLogEntry entry, string ownerId,
            string locationId, bool isOwner,
            Func<long>? now = null,
            Func<TimeSpan, CancellationToken, Task>? delay = null)
        {
            _api = api;
            _ownerId = ownerId;
            _locationId = locationId;
            _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
            // Forgetting needs both ownership and an external number from LogPeer.ExternalNumber.
            State = new CallDetailState(entry, IsOwner: isOwner,
                CanForget: isOwner && LogPeer.ExternalNumber(entry) != null);
        }

        /// <summary>Der aktuelle Stand.</summary>
        public CallDetailState State { get; private set; }

        /// <summary>Feuert nach jeder Änderung des <see cref="State"/>; die Seite rendert dort.</summary>
        public event Action<CallDetailState>? Changed;

        /// <summary>Der Poller dieses Besuchs, falls einer läuft; sonst ein erledigter Task.</summary>
        public Task Polling => _poller ?? Task.CompletedTask;

        /// <summary>
        /// Each change builds a new record from the current one, so a Changed subscriber receives a
        /// snapshot that later changes do not alter.
        /// </summary>
        private void Set(Func<CallDetailState, CallDetailState> f)
        {
            State = f(State);
            Changed?.Invoke(State);
        }

        public async Task LoadAsync()
        {
            // Texts are only loaded when a recording came back; on failure FetchRecordingAsync has
            // already set RecState to the cause.
            var rec = await FetchRecordingAsync();
            if (rec != null) await LoadTextsAsync(rec);
        }

        /// <summary>
        /// Reruns the whole load, so a successful retry also loads the texts.
        /// </summary>
        public Task RetryRecordingAsync() => LoadAsync();

        public Task RetryTextsAsync()
        {
            var rec = State.Recording;
            // Texts can only be retried once a recording is in the state.
            return rec == null ? Task.CompletedTask : LoadTextsAsync(rec);
        }

        /// <summary>Holt die Aufnahme neu und liefert deren Audio-URL.</summary>
        public async Task<string?> RefreshAudioUrlAsync() => (await FetchRecordingAsync())?.AudioUrl;

        // ---- Aufnahme --------------------------------------------------

        private async Task<PhoneRecording?> FetchRecordingAsync()
        {
            var en = State.Entry;
            // Without a RecId no request is made; RecState changes to OwnOff only if
            // OwnTranscriptsOff is set, and otherwise keeps its value.
            if (en.RecId == null)
            {
                if (en.OwnTranscriptsOff) Set(s => s with { RecState = RecState.OwnOff });
                return null;
            }
            Set(s => s with { RecState = RecState.Loading });
            try
            {
                var rec = await _api.RecordingAsync(en.RecId, _life.Token);
                Set(s => s with { Recording = rec, RecState = RecState.Ready });
                return rec;
            }
            catch (PhoneApiException e)
            {
                // Offline takes precedence; 403 and 404 both mean NoAccess; any other status, such
                // as 500, becomes Error.
                var st = e.Offline ? RecState.Offline
                    : (e.Status == 403 || e.Status == 404 ? RecState.NoAccess : RecState.Error);
                Set(s => s with { RecState = st });
                return null;
            }
        }

        private async Task LoadTextsAsync(PhoneRecording r)
        {
            // A non-null reason from TranscriptLogic.NoAccess skips both transcript and summary.
            if (TranscriptLogic.NoAccess(r, State.IsOwner) != null) return;

            var tr = TranscriptLogic.TranscriptEntry(r);
            // Expired entries are not fetched. With no transcript entry but a job on the recording
            // that is still alive now, polling resumes so that job is followed.
            if (tr != null && tr.Status != "expired")
            {
                Set(s => s with { TranscriptBody = TextLoad.LoadingValue });
                var text = await TextAsync(r.RecId!, tr.TextId!);
                Set(s => s with { TranscriptBody = text });
            }
            else if (tr == null && TranscriptLogic.IsAlive(r.Stt, _now()))
                StartPolling();

            // The summary is handled after the transcript branch, whatever that branch did.
            var sm = TranscriptLogic.SummaryEntry(r);
            if (sm != null && sm.Status != "expired")
            {
                Set(s => s with { SummaryBody = TextLoad.LoadingValue });
                var text = await TextAsync(r.RecId!, sm.TextId!);
                Set(s => s with { SummaryBody = text });
            }
        }

        private async Task<TextLoad> TextAsync(string recId, string textId)
        {
            try
            {
                return new TextLoad.Loaded(await _api.RecordingTextAsync(recId, textId, _life.Token));
            }
            catch (PhoneApiException e)
            {
                // Failures become a TextLoad value instead of propagating, so the body shows the
                // error.
                return TextLoad.Of(e);
            }
        }

        // ---- Transkription ---------------------------------------------

        /// <summary>Startet eine Transkription.</summary>
        public async Task TranscribeAsync()
        {
            var r = State.Recording;
            // The Transcribing flag blocks a second start while one is in flight.
            if (r is null || State.Transcribing) return;
            Set(s => s with { Transcribing = true, TranscribeError = null });
            PhoneSttSettings? settings = null;
            // If the settings cannot be read, engine and language go out as null.
            try { settings = await _api.SttSettingsAsync(_life.Token); }
            catch (PhoneApiException) { }

            PhoneSttJob? job = null;
            PhoneApiException? err = null;
            try
            {
                // Only an unsupported_engine rejection with an engine set leads to a second
                // attempt, which keeps the language but sends a null engine. Every other API error
                // is kept in err.
                job = await _api.TranscribeAsync(r.RecId!, settings?.Engine, settings?.Lang, _life.Token);
            }
            catch (PhoneApiException e) when (e.Code == "unsupported_engine" && settings?.Engine != null)
            {
                // Engine nicht unterstützt: erneut mit der Standard-Engine.
                try { job = await _api.TranscribeAsync(r.RecId!, null, settings.Lang, _life.Token); }
                catch (PhoneApiException e2) { err = e2; }
            }
            catch (PhoneApiException e) { err = e; }

            var now = _now();
            // A job without a positive UpdatedAtMs gets now as its start and update time, so the
            // liveness check has timestamps to compare.
            if (job != null && job.UpdatedAtMs <= 0)
                job = job with { StartedAtMs = now, UpdatedAtMs = now };
            // job_in_progress gilt als laufender Auftrag.
            if (job == null && err?.Code == "job_in_progress")
                job = new PhoneSttJob("processing", null, null, null, null, now, now);

            // Precedence: a job means no error; otherwise offline, then 403 as NoAccess, then a
            // code in NoAudioCodes as NoAudio, and anything else is Error.
            TranscribeError? error = job != null ? null
                : err?.Offline == true ? TranscribeError.Offline
                : err?.Status == 403 ? TranscribeError.NoAccess
                : (err != null && PhoneApi.NoAudioCodes.Contains(err.Code) ? TranscribeError.NoAudio
                    : TranscribeError.Error);
            // Without a new job the previous SttJob is kept.
            Set(s => s with { Transcribing = false, SttJob = job ?? s.SttJob, TranscribeError = error });
            if (job != null) StartPolling();
        }

        /// <summary>Fragt den Stand einzeln ab und pollt weiter, solange der Auftrag lebt.</summary>
        public async Task RefreshTranscriptionAsync()
        {
            if (await CheckTranscriptionAsync()) StartPolling();
        }

        private void StartPolling()
        {
            // Only one poll loop runs at a time; a call while it is running does nothing.
            if (_poller is { IsCompleted: false }) return;
            _poller = PollAsync();
        }

        private async Task PollAsync()
        {
            // The delay comes before each check, so the first check is 10 s after the start, and
            // 30 checks span about five minutes.
            for (var attempt = 0; attempt < PollMax; attempt++)
            {
                // Cancellation from Close ends the loop quietly.
                try { await _delay(PollEvery, _life.Token); }
                catch (OperationCanceledException) { break; }
                // Stops as soon as a check reports that polling is no longer needed.
                if (!await CheckTranscriptionAsync()) return;
            }
        }

        /// <summary>Fragt den Stand eines Transkriptionsauftrags. Liefert, ob er noch zu pollen ist.</summary>
        private async Task<bool> CheckTranscriptionAsync()
        {
            var r = State.Recording;
            if (r is null) return false;
            PhoneSttJob? job;
            // API errors and cancellation end polling without touching the state.
            try { job = await _api.TranscribeStatusAsync(r.RecId!, _life.Token); }
            catch (PhoneApiException) { return false; }
            catch (OperationCanceledException) { return false; }
            // A null status keeps the previously known job.
            Set(s => s with { SttJob = job ?? s.SttJob });
            if (TranscriptLogic.IsAlive(job, _now())) return true;
            // On done, the recording is fetched again so its new text entries become visible,
            // SttJob is cleared and the texts are loaded. Any other status that is not alive
            // simply ends polling.
            if (job?.Status == "done")
            {
                try
                {
                    var fresh = await _api.RecordingAsync(r.RecId!, _life.Token);
                    Set(s => s with { Recording = fresh, SttJob = null });
                    await LoadTextsAsync(fresh);
                }
                catch (PhoneApiException) { }
            }
            return false;
        }

        public async Task ForgetAsync()
        {
            // Does nothing without permission or without a peer number.
            if (!State.CanForget || State.Entry.PeerNumber is not { } number) return;
            try
            {
                var known = await _api.FamiliarForgetAsync(_ownerId, _locationId, number, _life.Token);
                // A success clears any earlier ForgetFailed.
                Set(s => s with { Forgot = known, ForgetFailed = null });
            }
            catch (PhoneApiException e)
            {
                Set(s => s with { ForgetFailed = e });
            }
        }

        /// <summary>Die Seite verlassen: einen laufenden Poller beenden.</summary>
        public void Close() => _life.Cancel();
    }
}
