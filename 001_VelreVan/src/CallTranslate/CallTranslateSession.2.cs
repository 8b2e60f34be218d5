/*
 * Holds the translation UI state for one call as an immutable TranslateUi snapshot and replaces it
 * only through Put, which raises Changed when the new snapshot differs. PollAsync loads status
 * from the backend, and OnFrame folds pushed frames into that status. Tick times Starting and
 * Stopping transitions, and WaitSec turns the current snapshot into a poll interval. The toggle
 * and language-pick methods all go through SendAsync, which marks the UI Busy, calls SetAsync,
 * merges the reply onto whatever status is current by then, and raises Kick at the end.
 */
using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

public sealed class CallTranslateSession
{
    private string _callId;
    private ITranslateBackend _api;
    private ITranslateMemory _memory;
    private Func<string> _uiTag;
    private readonly Func<long> _now;
    /// <summary>
    /// Set on the first PollAsync and never reset; WaitSec measures its 20-second window for
    /// expected auto-start from this moment.
    /// </summary>
    private long? _firstPollMs;

    public CallTranslateSession(string callId, ITranslateBackend api,
        ITranslateMemory memory, Func<string> uiTag, Func<long>? nowMs = null)
    {
        _callId = callId; _api = api; _memory = memory; _uiTag = uiTag;
        // The clock can be injected; by default it is UTC Unix milliseconds.
        _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Ui = new TranslateUi(_callId,
            DefaultMy: CallTranslateLogic.DefaultMyLang(_memory.MyLang, _uiTag(), null));
    }

    public event Action? Changed;
    public event Action? Kick;

    public string CallId => _callId;
    public bool AutoExpected { get; set; }
    public TranslateUi Ui { get; private set; }

    public async Task PollAsync(Func<string?> fallbackCallRef, CancellationToken ct = default)
    {
        _firstPollMs ??= _now();
        var known = Ui.Status?.CallRef;
        var tag = _uiTag();
        TranslateStatus? got = null;
        PhoneApiException? fail = null;
        try
        {
            got = await _api.GetAsync(known, tag, ct);
            // With no known call ref and a NoCall reply, it retries once with the caller's
            // fallback ref; a null fallback keeps the first reply.
            if (known == null && got.Reason == PhoneTranslateReason.NoCall)
                if (fallbackCallRef() is { } fb) got = await _api.GetAsync(fb, tag, ct);
        }
        catch (PhoneApiException e) { fail = e; }

        var mine = _memory.MyLang;
        // A failure marked Offline keeps the last status, while any other API failure clears
        // Status.
        if (got != null)
        {
            // While a send is in flight, the poll result is dropped so it cannot overwrite the
            // Busy snapshot; SendAsync merges its own reply instead.
            if (Ui.Busy) return;
            var s = got;
            var defaultMy = CallTranslateLogic.DefaultMyLang(mine, tag, s.StaffLang);
            // Switching survives a poll only while the backend still reports Starting.
            var switching = Ui.Switching && s.State == PhoneTranslateState.Starting;
            Put(Ui with { Status = s, DefaultMy = defaultMy, Switching = switching });
        }
        else if (fail is { Offline: false }) Put(Ui with { Status = null });
    }

    public bool OnFrame(TranslateFrame f)
    {
        var before = Ui.Status;
        // With no status yet, nothing is applied; the return value still reports whether the frame
        // was a StateChanged.
        if (before == null)
            return f is TranslateFrame.StateChanged;
        // Frames for another call are dropped, but a status without a CallRef accepts frames of
        // any ref.
        if (before.CallRef != null && before.CallRef != f.CallRef) return false;
        var s = CallTranslateLogic.Reduce(before, f);
        Put(Ui with
        {
            Status = s,
            LastPhrase = CallTranslateLogic.LastPhrase(Ui.LastPhrase, f),
            Switching = Ui.Switching && s.State != PhoneTranslateState.Live,
        });
        return f is TranslateFrame.StateChanged;
    }

    public void Tick()
    {
        var now = _now();
        var u = Ui;
        // Example: Starting first seen at 1000 sets TransitionSinceMs to 1000; a tick at 21001 is
        // more than 20000 later and sets Stuck, while one at exactly 21000 does not.
        if (u.State is PhoneTranslateState.Starting or PhoneTranslateState.Stopping)
        {
            if (u.TransitionSinceMs == null) Put(u with { TransitionSinceMs = now });
            else if (!u.Stuck && now - u.TransitionSinceMs > 20_000) Put(u with { Stuck = true });
        }
        else if (u.TransitionSinceMs != null || u.Stuck)
            Put(u with { TransitionSinceMs = null, Stuck = false });
    }

    /// <summary>
    /// Checks run in order and the first match wins: not talking 1, no status or NoCall 3, expected
    /// auto-start still Off within 20 s of the first poll 2, hidden entry 60, transition or switch
    /// 2, pending preroll while active 2, Live 15, else 10.
    /// </summary>
    public int WaitSec(bool talking)
    {
        if (!talking) return 1;
        var u = Ui;
        if (u.Status is null or { Reason: PhoneTranslateReason.NoCall }) return 3;
        if (AutoExpected && u.Status.State == PhoneTranslateState.Off &&
            _firstPollMs is { } t && _now() - t < 20_000) return 2;
        if (u.Entry == TranslateEntry.Hidden) return 60;
        if (u.State is PhoneTranslateState.Starting or PhoneTranslateState.Stopping || u.Switching) return 2;
        if (u.Status.Preroll is { State: PhoneTranslatePrerollState.Pending } &&
            PhoneTranslateStates.IsActive(u.Status.State)) return 2;
        return u.State == PhoneTranslateState.Live ? 15 : 10;
    }

    public Task SetOnAsync(bool on)
    {
        var u = Ui;
        // Turning on needs CanToggle; turning off needs an active state and no send in flight.
        if (on && !u.CanToggle) return Task.CompletedTask;
        if (!on && (!PhoneTranslateStates.IsActive(u.State) || u.Busy)) return Task.CompletedTask;
        return SendAsync(on, u.MyLang, u.GuestLang);
    }

    public Task ChipOnAsync()
    {
        var u = Ui;
        if (!u.CanToggle || PhoneTranslateStates.IsActive(u.State)) return Task.CompletedTask;
        // Sends no languages and arm false, so CloseArmed stays false.
        return SendAsync(true, null, null, arm: false);
    }

    public Task PickSuggestedAsync(string code) => PickGuestAsync(code);

    public Task PickMineAsync(string code)
    {
        // Unknown codes are ignored; the stored value is the lookup's canonical Code, not the raw
        // input.
        if (CallTranslateLanguages.ByCode(code)?.Code is not { } lang) return Task.CompletedTask;
        _memory.MyLang = lang;
        _memory.Recent = CallTranslateLogic.PushRecent(_memory.Recent, lang);
        var u = Ui;
        Put(u with { DefaultMy = lang });
        // u was captured before Put, so u.MyLang is still the language in use; a resend happens
        // only while active and only when the language really changes.
        if (!PhoneTranslateStates.IsActive(u.State) || u.MyLang == lang) return Task.CompletedTask;
        return SendAsync(true, lang, u.GuestLang, switching: true);
    }

    public Task PickGuestAsync(string code)
    {
        // "auto" is accepted as-is and never pushed into recents.
        var pick = code == "auto" ? code : CallTranslateLanguages.ByCode(code)?.Code;
        if (pick == null) return Task.CompletedTask;
        if (pick != "auto") _memory.Recent = CallTranslateLogic.PushRecent(_memory.Recent, pick);
        var u = Ui;
        // While active and idle, GuestLang is the backend's guest, so the comparison is against
        // what is currently in effect.
        var was = u.GuestLang;
        Put(u with { PickedGuest = pick });
        if (!PhoneTranslateStates.IsActive(u.State) || was == pick) return Task.CompletedTask;
        return SendAsync(true, u.MyLang, pick, switching: true);
    }

    private async Task SendAsync(bool on, string? staff, string? guest, bool switching = false, bool arm = true)
    {
        var u0 = Ui;
        // For switches, Sending is null and CloseArmed is left unchanged; otherwise CloseArmed is
        // set only when turning on with arm.
        Put(u0 with
        {
            Busy = true,
            Sending = switching ? null : on,
            Failed = null,
            CloseArmed = switching ? u0.CloseArmed : on && arm,
            Switching = switching,
            MessageKey = null,
            PickedGuest = guest ?? u0.PickedGuest,
        });
        try
        {
            // Uses the call ref from before the send.
            var st = await _api.SetAsync(u0.Status?.CallRef, on, staff, guest, _uiTag());
            // Ui is read again because frames may have changed it during the await.
            var u1 = Ui;
            // The response state always wins, and nullable fields fall back to the current status;
            // TrunkId comes from the response only when it carries a SourceId, which keeps source
            // and trunk paired.
            var merged = (u1.Status ?? st) with
            {
                State = st.State,
                CallRef = st.CallRef ?? u1.Status?.CallRef,
                StaffLang = st.StaffLang ?? u1.Status?.StaffLang,
                SourceId = st.SourceId ?? u1.Status?.SourceId,
                TrunkId = st.SourceId != null ? st.TrunkId : (u1.Status ?? st).TrunkId,
                Preroll = st.Preroll ?? u1.Status?.Preroll,
            };
            merged = merged.Settled();
            // An explicit guest wins, and its detected language is kept only for "auto"; with no
            // guest, as from ChipOnAsync, the backend's values are used.
            if (on && PhoneTranslateStates.IsActive(st.State))
                merged = guest != null ? merged with
                {
                    GuestLang = guest,
                    DetectedGuestLang = guest == "auto" ? st.DetectedGuestLang : null,
                } : merged with
                {
                    GuestLang = st.GuestLang,
                    DetectedGuestLang = st.DetectedGuestLang,
                };
            // Clearing TransitionSinceMs makes Tick restart its timing from scratch.
            Put(u1 with
            {
                Status = merged,
                Busy = false,
                Sending = null,
                Stuck = false,
                TransitionSinceMs = null,
            });
        }
        catch (PhoneApiException e)
        {
            // Failed records the on/off direction only for non-switch sends.
            Put(Ui with
            {
                Busy = false,
                Sending = null,
                Failed = switching ? Ui.Failed : on,
                CloseArmed = false,
                Switching = false,
                MessageKey = CallTranslateLogic.MessageKey(e),
            });
        }
        // Kick fires after both success and a PhoneApiException; any other exception propagates
        // and skips it.
        Kick?.Invoke();
    }

    public void Disarm() => Put(Ui with { CloseArmed = false });

    private void Put(TranslateUi next)
    {
        // Uses record value equality, so an identical snapshot raises no Changed.
        if (next == Ui) return;
        Ui = next;
        Changed?.Invoke();
    }
}
