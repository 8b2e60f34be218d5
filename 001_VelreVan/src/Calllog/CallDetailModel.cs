using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Calllog;

/// <summary>A call's detail view: the row's record, its owner's stored
/// recording, its transcript and summary texts, the transcription job and
/// "forget". Every outcome is a rendered state, every await is guarded, and
/// one cancellation covers the whole dialog. <see cref="Changed"/> fires per
/// state change.</summary>
public sealed class CallDetailModel
{
    /// <summary>The gap between two transcription status checks while a job
    /// is alive; a done/failed status ends polling at once.</summary>
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(10);

    /// <summary>
    /// With a 10 s PollEvery, 30 checks cap one polling run at about 300 s. After that polling
    /// stops even if the job still looks alive.
    /// </summary>
    public const int PollMax = 30; // ~5 minutes

    private readonly PhoneApi _api;
    private readonly string _ownerId;
    private readonly string _locationId;
    private readonly Func<long> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    // The journal read is optional: without it the row stays as stored.
    private readonly IPaJournalPort? _pa;
    private readonly string? _paRef;
    private readonly Func<bool> _filesEquipped;
    private readonly Func<bool> _cloudOnline;
    private readonly string _scope;   // the scope the row came from, passed to the pbx-log lookup

    public CallDetailModel(PhoneApi api, PhonePbxLogEntry entry, string ownerId,
        string locationId, bool isOwner, Func<long>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        IPaJournalPort? pa = null, string? paRef = null,
        Func<bool>? filesEquipped = null, Func<bool>? cloudOnline = null,
        string scope = "mine")
    {
        _api = api; _ownerId = ownerId; _locationId = locationId;
        // An explicit paRef wins; otherwise the row's own journal reference is used.
        _pa = pa; _paRef = paRef ?? entry.PaRef;
        // Without a probe, the model assumes no files equipment and an online cloud.
        _filesEquipped = filesEquipped ?? (() => false);
        _cloudOnline = cloudOnline ?? (() => true);
        _scope = scope;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        // Forget is offered only to the owner, and only on a call with an external number.
        State = new CallDetailState(entry, null, RecState.Loading, null, null,
            isOwner, null, false, null, isOwner && LogPeer.ExternalNumber(entry) != null,
            null, null, null, RecWhere.None, null, false, false);
    }

    public CallDetailState State { get; private set; }
    public event Action<CallDetailState>? Changed;

    private readonly CancellationTokenSource _life = new();
    private Task? _poller;

    /// <summary>The in-flight poller, or a completed task when none runs.</summary>
    public Task Polling => _poller ?? Task.CompletedTask;

    /// <summary>
    /// Each update applies f to the state current at that moment, so changes made during earlier
    /// awaits survive. Changed sees every intermediate state.
    /// </summary>
    private void Set(Func<CallDetailState, CallDetailState> f)
    {
        State = f(State);
        Changed?.Invoke(State);
    }

    /// <summary>Dialog open: the trace record first (a failure keeps the
    /// stored entry), then the owner's recording, then its texts.</summary>
    public async Task LoadAsync()
    {
        // The trace read may replace the Entry whose RecId and RecLocal the recording route reads,
        // so it must finish first.
        await LoadTraceAsync();
        PhoneRecording? rec = await FetchRecordingAsync();
        if (rec != null) await LoadTextsAsync(rec);
    }

    /// <summary>The retry button: re-run the recording fetch; the texts
    /// follow when the record lands.</summary>
    public async Task RetryRecordingAsync()
    {
        PhoneRecording? rec = await FetchRecordingAsync();
        if (rec != null) await LoadTextsAsync(rec);
    }

    // The trace record from the journal, error-blind: on any failure the row
    // stays as stored.
    private async Task LoadTraceAsync()
    {
        if (_pa == null || !PaJournalRoutes.WantsCallsGet(State.Entry, _paRef, _pa.Live())) return;
        Set(s => s with { TraceLoading = true });
        PhonePbxLogEntry? got = null;
        try { got = await _pa.CallGetAsync(_paRef!); }
        catch (Exception e) when (e is not OutOfMemoryException) { /* the row as stored */ }
        // After Close, a late result must not touch the state.
        if (_life.IsCancellationRequested) return;
        Set(s =>
        {
            // A read that belongs to another call id is discarded; only the loading flag clears.
            if (got == null || got.CallId != s.Entry.CallId) return s with { TraceLoading = false };
            // Without a trace the stored row stands and only takes the local
            // recording flag; with one, the read replaces the row.
            PhonePbxLogEntry e = got.TraceOmitted
                ? s.Entry with { RecLocal = got.RecLocal ?? s.Entry.RecLocal }
                : got with { PaRef = got.PaRef ?? _paRef, FromNumber = s.Entry.FromNumber,
                             FromName = s.Entry.FromName, LocalExt = s.Entry.LocalExt };
            return s with
            {
                Entry = e, TraceLoading = false,
                TraceFromPbx = !got.TraceOmitted,
            };
        });
    }

    /// <summary>The transcript retry button: the recording's two texts, re-run.</summary>
    public Task RetryTextsAsync()
        => State.Recording == null ? Task.CompletedTask : LoadTextsAsync(State.Recording);

    /// <summary>Re-fetches the recording for a fresh audio URL; null when the
    /// call has no recording id or the fetch fails.</summary>
    public async Task<string?> RefreshAudioUrlAsync()
    {
        string? recId = State.Entry.RecId;
        return recId == null
            ? null
            : (await FetchCloudRecordingAsync(recId, State.PbxFile != null))?.AudioUrl;
    }

    // ── recording route ─────────────────────────────────────────────────────
    private async Task<PhoneRecording?> FetchRecordingAsync()
    {
        PhonePbxLogEntry e = State.Entry;
        bool online = _cloudOnline();
        RecRoute route = PaJournalRoutes.Recording(e, _filesEquipped(), online);
        RecWhere where = PaJournalRoutes.Where(e.RecLocal, online);
        // PbxFile is set only on the Pbx route and cleared on every other route.
        Set(s => s with { Route = route, Where = where, PbxFile = (route as RecRoute.Pbx)?.File });
        string? recId;
        switch (route)
        {
            case RecRoute.Pbx: // the state stays as set; a failed fetch claims nothing
                // keepState skips the Loading state, so a failed fetch leaves the route's state as
                // set.
                return e.RecId is { } pbxName
                    ? await FetchCloudRecordingAsync(pbxName, keepState: true) : null;
            case RecRoute.Live:
                return null;
            case RecRoute.NeedCloud:
                Set(s => s with { RecState = RecState.Offline });
                return null;
            case RecRoute.CloudLookup: // the row lacks its recording id — look it up
                recId = await LookupRecIdAsync(e);
                if (recId == null) return null;
                break;
            case RecRoute.Cloud c:
                recId = c.RecId;
                break;
            default:
                if (e.OwnTranscriptsOff) Set(s => s with { RecState = RecState.OwnOff });
                return null;
        }
        // Both cases that fall through here have set recId.
        return await FetchCloudRecordingAsync(recId!, false);
    }

    /// <summary>Resolves the call's recording id through the per-call
    /// /v1/pbx-log detail.</summary>
    private async Task<string?> LookupRecIdAsync(PhonePbxLogEntry entry)
    {
        Set(s => s with { RecState = RecState.Loading });
        try
        {
            PhonePbxLogEntry cloud = await _api.PbxLogGetAsync(_ownerId, _locationId,
                entry.CallId, entry.StartedAtMs, scope: _scope, ct: _life.Token);
            if (cloud.RecId != null)
            {
                string id = cloud.RecId;
                // The looked-up id is written into the entry, so RefreshAudioUrlAsync can use it
                // later.
                Set(s => s with { Entry = s.Entry with { RecId = id, Recorded = true } });
                return id;
            }
            Set(s => s with { RecState = cloud.OwnTranscriptsOff
                ? RecState.OwnOff : RecState.Unavailable });
        }
        catch (PhoneApiException e)
        {
            // In this lookup, 401 and 403 mean Unavailable; any other HTTP failure means Failed.
            Set(s => s with { RecState = e.Offline
                ? RecState.Offline
                : (e.Status is 401 or 403 ? RecState.Unavailable : RecState.Failed) });
        }
        return null;
    }

    private async Task<PhoneRecording?> FetchCloudRecordingAsync(string recId, bool keepState)
    {
        if (keepState) // the state stays
        {
            try
            {
                PhoneRecording rec = await _api.RecordingAsync(recId, _life.Token);
                Set(s => s with { Recording = rec, RecState = RecState.Ready });
                return rec;
            }
            catch (PhoneApiException) { return null; } // the standing state — nothing claimed blind
        }
        Set(s => s with { RecState = RecState.Loading });
        try
        {
            PhoneRecording rec = await _api.RecordingAsync(recId, _life.Token);
            Set(s => s with { Recording = rec, RecState = RecState.Ready });
            return rec;
        }
        catch (PhoneApiException e)
        {
            // In this fetch, 403 and 404 mean Unavailable.
            RecState st = e.Offline ? RecState.Offline
                : (e.Status is 403 or 404 ? RecState.Unavailable : RecState.Failed);
            Set(s => s with { RecState = st });
            return null;
        }
    }

    // ── transcripts ─────────────────────────────────────────────────────────
    private async Task LoadTextsAsync(PhoneRecording r)
    {
        if (TranscriptLogic.NoAccess(r, State.IsOwner) != null) return; // no access → no texts
        PhoneTextEntry? t = TranscriptLogic.TranscriptEntry(r);
        // An expired transcript is neither fetched nor polled.
        if (t is { Status: not "expired" })
        {
            Set(s => s with { TranscriptBody = TextLoad.LoadingValue });
            TextLoad body = await TextAsync(r.RecId, t.TextId);
            Set(s => s with { TranscriptBody = body });
        }
        else if (t == null && TranscriptLogic.IsAlive(r.Stt, _now()))
            StartPolling(); // no text, job alive → poll the status
        // The summary loads whatever happened to the transcript.
        PhoneTextEntry? sm = TranscriptLogic.SummaryEntry(r);
        if (sm is { Status: not "expired" })
        {
            Set(s => s with { SummaryBody = TextLoad.LoadingValue });
            TextLoad body = await TextAsync(r.RecId, sm.TextId);
            Set(s => s with { SummaryBody = body });
        }
    }

    private async Task<TextLoad> TextAsync(string recId, string textId)
    {
        try { return new TextLoad.Loaded(await _api.RecordingTextAsync(recId, textId, _life.Token)); }
        catch (PhoneApiException e) { return TextLoad.Of(e); }
    }

    // ── transcribe action ───────────────────────────────────────────────────
    public async Task TranscribeAsync()
    {
        PhoneRecording? r = State.Recording;
        // A second tap while a request is in flight does nothing.
        if (r == null || State.Transcribing) return;
        Set(s => s with { Transcribing = true, TranscribeError = null });
        PhoneSttSettings? settings = null;
        // Without settings, engine and language go as null, leaving the choice to the server.
        try { settings = await _api.SttSettingsAsync(_life.Token); }
        catch (PhoneApiException) { } // unreachable → defaults
        // One unsupported_engine → one retry on the server default.
        PhoneSttJob? job = null;
        PhoneApiException? err = null;
        try
        {
            job = await _api.TranscribeAsync(r.RecId, settings?.Engine, settings?.Lang, _life.Token);
        }
        catch (PhoneApiException e) when (e.Code == "unsupported_engine" && settings?.Engine != null)
        {
            try { job = await _api.TranscribeAsync(r.RecId, null, settings.Lang, _life.Token); }
            catch (PhoneApiException e2) { err = e2; }
        }
        catch (PhoneApiException e) { err = e; }
        long now = _now();
        // IsAlive judges age from the stamps, so an unstamped job would not count as alive.
        if (job != null && job.UpdatedAtMs <= 0) // unstamped job — stamp it now
            job = job with { StartedAtMs = now, UpdatedAtMs = now };
        // A job already running on the server becomes a local "processing" job, so polling still
        // starts.
        if (job == null && err?.Code is "job_in_progress") // a job already runs
            job = new PhoneSttJob("processing", null, null, null, null, now, now); // the poll takes the spinner
        // Order: offline, then 403, then the no-audio codes, else Other. There is no error
        // whenever a job exists.
        TranscribeError? error = job != null ? null
            : (err?.Offline == true ? TranscribeError.Offline
            : (err?.Status == 403 ? TranscribeError.Forbidden
            : (err != null && PhoneApi.NoAudioCodes.Contains(err.Code) ? TranscribeError.NoAudio
            : TranscribeError.Failed)));
        // A failed start keeps the previous job.
        Set(s => s with { Transcribing = false, SttJob = job ?? s.SttJob, TranscribeError = error });
        if (job != null) StartPolling();
    }

    /// <summary>Panel re-open on a call with a kept job: query the status
    /// first, poll only while alive.</summary>
    public async Task RefreshTranscriptionAsync()
    {
        if (await CheckTranscriptionAsync()) StartPolling();
    }

    private void StartPolling()
    {
        // At most one poller runs at a time.
        if (_poller is { IsCompleted: false }) return;
        _poller = PollAsync();
    }

    private async Task PollAsync()
    {
        for (int i = 0; i < PollMax; i++)
        {
            // The wait comes before each check. Close cancels the wait and ends the loop.
            try { await _delay(PollEvery, _life.Token); }
            catch (OperationCanceledException) { break; }
            if (!await CheckTranscriptionAsync()) return;
        }
    }

    /// <summary>One status check; true = still alive. On "done" the recording
    /// is re-fetched with its new texts and the job dropped. Cancel or a
    /// failed query return false.</summary>
    private async Task<bool> CheckTranscriptionAsync()
    {
        PhoneRecording? r = State.Recording;
        if (r == null) return false;
        PhoneSttJob? job;
        try { job = await _api.TranscribeStatusAsync(r.RecId, _life.Token); }
        catch (PhoneApiException) { return false; } // query failed — keep the state, stop polling
        catch (OperationCanceledException) { return false; }
        // A null status keeps the last known job.
        Set(s => s with { SttJob = job ?? s.SttJob });
        if (TranscriptLogic.IsAlive(job, _now())) return true;
        if (job?.Status == "done")
        {
            try
            {
                PhoneRecording fresh = await _api.RecordingAsync(r.RecId, _life.Token);
                // The job is dropped once the refreshed recording carries the texts.
                Set(s => s with { Recording = fresh, SttJob = null });
                await LoadTextsAsync(fresh);
            }
            catch (PhoneApiException) { /* keep pending — reopen recovers */ }
        }
        return false; // done or failed — both end polling
    }

    /// <summary>The forget button.</summary>
    public async Task ForgetAsync()
    {
        // Nothing happens unless forgetting is allowed and the row has a peer number.
        if (!State.CanForget || State.Entry.PeerNumber is not { } num) return;
        try
        {
            bool known = await _api.FamiliarForgetAsync(_ownerId, _locationId, num, _life.Token);
            // Forgot reflects the server's answer on whether the number was known.
            Set(s => s with { Forgot = known, ForgetFailed = null });
        }
        catch (PhoneApiException e)
        {
            Set(s => s with { ForgetFailed = e });
        }
    }

    /// <summary>
    /// Cancels every pending request and the poll delay of this dialog.
    /// </summary>
    public void Close() => _life.Cancel();
}
