using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.CallTranslate;

/// <summary>
/// One call&apos;s translation state + its commands — renderer-free, no
/// dispatcher: events fire on whatever thread the caller is on.
/// <see cref="PollAsync"/> posts nothing (status carries no kick), the
/// button commands kick.
///
/// One instance per call; <see cref="Ui"/> is the whole observable state.
/// </summary>
public sealed class CallTranslateSession
{
    private string _callId;
    private ITranslateBackend _api;
    private ITranslateMemory _memory;
    private Func<string> _uiTag;
    private readonly Func<long> _now;
    private long? _firstPollMs;

    public CallTranslateSession(string callId, ITranslateBackend api, ITranslateMemory memory,
        Func<string> uiTag, Func<long>? nowMs = null)
    {
        _callId = callId;
        _api = api;
        _memory = memory;
        _uiTag = uiTag;
        _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Ui = new TranslateUi(
            CallId: _callId,
            Status: null,
            DefaultMy: CallTranslateLogic.DefaultMyLang(_memory.MyLang, _uiTag(), null),
            Busy: false,
            Switching: false,
            MessageKey: null,
            PickedGuest: "auto",
            CloseArmed: false);
    }

    /// <summary>Raised whenever <see cref="Ui"/> changes.</summary>
    public event Action? Changed;
    public event Action? Kick;

    public string CallId => _callId;

    /// <summary>While set, an offering call keeps the fast cadence for its
    /// first 20 seconds of polling.</summary>
    public bool AutoExpected { get; set; }

    public TranslateUi Ui { get; private set; }

    /// <summary>
    /// Polls the backend for the call&apos;s status, falling back to the
    /// bridged call reference when no call is known yet.
    /// </summary>
    public async Task PollAsync(Func<string?> fallbackCallRef, CancellationToken ct = default)
    {
        // Stamped once, on the first poll only; WaitSec measures the 20-second fast window for an
        // expected offer from this moment, not from when the offer appeared.
        _firstPollMs ??= _now();

        var callRef = Ui.Status?.CallRef;
        var tag = _uiTag();
        TranslateStatus? status = null;
        // Phone/network failures are routine in this poll. Treat them as
        // "no fresh status" rather than as an unhandled background-task fault.
        PhoneApiException? failure = null;
        try
        {
            status = await _api.GetAsync(callRef, tag, ct);
            // Only a missing call reference combined with a NoCall answer falls back, and only one
            // bridged retry is made; a null bridge keeps the NoCall status.
            if (callRef is null && status.Reason == PhoneTranslateReason.NoCall)
            {
                var bridged = fallbackCallRef();
                if (bridged is not null)
                    status = await _api.GetAsync(bridged, tag, ct);
            }
        }
        catch (PhoneApiException e) { failure = e; }

        var staff = _memory.MyLang;
        if (status is not null)
        {
            // While a send is in flight, fresh poll results are dropped so they cannot overwrite
            // the state SendAsync is about to set.
            if (Ui.Busy) return; // an in-flight action's answer owns the state
            var my = CallTranslateLogic.DefaultMyLang(staff, tag, status.StaffLang);
            // Switching holds only while the switch is still starting.
            var switching = Ui.Switching && status.State == PhoneTranslateState.Starting;
            // A fresh offer is merged with the one already held rather than replacing it; a status
            // without an offer replaces the whole status.
            Put(Ui with
            {
                Status = status.Offer is { } fresh
                    ? (status with { Offer = CallTranslateLogic.MergeOffer(Ui.Status?.Offer, fresh) })
                    : status,
                DefaultMy = my,
                Switching = switching,
            });
        }
        else if (failure is not null && !failure.Offline)
        {
            // An app-level failure drops the status; an offline one keeps it.
            Put(Ui with { Status = null });
        }
    }

    /// <summary>
    /// One pushed frame, applied. False when it was a different call&apos;s;
    /// true when it is a <see cref="TranslateFrame.StateChanged"/>, so the
    /// caller can reload.
    /// </summary>
    public bool OnFrame(TranslateFrame f)
    {
        var have = Ui.Status;
        // With no status yet there is nothing to reduce onto, but a state change still asks the
        // caller to reload.
        if (have is null)
            return f is TranslateFrame.StateChanged;
        // A held status without a CallRef accepts frames for any call.
        if (have.CallRef is not null && have.CallRef != f.CallRef)
            return false;
        var next = CallTranslateLogic.Reduce(have, f);
        // A switch counts as finished once the reduced state reaches Live.
        Put(Ui with
        {
            Status = next,
            LastPhrase = CallTranslateLogic.LastPhrase(Ui.LastPhrase, f),
            Switching = Ui.Switching && (next.State != PhoneTranslateState.Live),
        });
        return f is TranslateFrame.StateChanged;
    }

    /// <summary>
    /// Clock-driven transitions: let an offer&apos;s countdown run out, keep
    /// the live clock, and mark a start or stop that outran the 20s budget
    /// as stuck.
    /// </summary>
    public void Tick()
    {
        var now = _now();
        var old = Ui;
        var live = old.State == PhoneTranslateState.Live;
        // The live clock starts on the first tick seen Live and resets on Starting, so a restart
        // counts from zero; in other states the last value is kept.
        var ticked = old with
        {
            Status = old.Status is { } st ? CallTranslateLogic.TickOffer(st, now) : null,
            LiveSinceMs = live ? (old.LiveSinceMs ?? now) : old.State == PhoneTranslateState.Starting ? null : old.LiveSinceMs,
            LastLiveMs = live ? now : old.LastLiveMs,
        };
        // Record equality keeps an unchanged tick from raising Changed every second.
        if (ticked != old)
            Put(ticked);

        // Reread, because the Put above may have replaced Ui.
        var cur = Ui;
        var transitioning = cur.State is PhoneTranslateState.Starting or PhoneTranslateState.Stopping;
        if (!transitioning)
        {
            if (cur.TransitionSinceMs.HasValue || cur.Stuck)
                Put(cur with { TransitionSinceMs = null, Stuck = false });
            return;
        }
        // The first tick in Starting or Stopping only stamps the time, so Stuck can only be raised
        // on a later tick. Example: stamped at 0, it is stuck from 20001 ms.
        if (cur.TransitionSinceMs is null)
        {
            Put(cur with { TransitionSinceMs = now });
            return;
        }
        // While still transitioning, Stuck is never cleared here; a successful send or leaving the
        // transition clears it.
        if (!cur.Stuck && (now - cur.TransitionSinceMs) > 20_000)
            Put(cur with { Stuck = true });
    }

    /// <summary>
    /// How long the next long-poll may wait, in seconds: 1 when not talking,
    /// 3 with no call, 2 for an expected offer, 60 while hidden, 2 around a
    /// start, stop, switch or pending preroll, else 15 live and 10 otherwise.
    /// </summary>
    public int WaitSec(bool talking)
    {
        // The first match wins, so a hidden entry returns 60 even while starting or switching.
        if (!talking)
            return 1;
        var ui = Ui;
        var st = ui.Status;
        if (st is null || st.Reason == PhoneTranslateReason.NoCall)
            return 3;
        if (AutoExpected && st.State == PhoneTranslateState.Off
            && _firstPollMs is { } firstPollMs
            && (_now() - firstPollMs) < 20_000)
            return 2;
        if (ui.Entry == TranslateEntry.Hidden)
            return 60;
        if (st.State is PhoneTranslateState.Starting or PhoneTranslateState.Stopping || ui.Switching)
            return 2;
        // A pending preroll shortens the wait only while translation is active.
        if (st.Preroll is { State: PhoneTranslatePrerollState.Pending } && st.State.IsActive())
            return 2;
        return st.State == PhoneTranslateState.Live ? 15 : 10;
    }

    /// <summary>
    /// The in-call button: on sends the shown pair, off tears down an
    /// active translation.
    /// </summary>
    public Task SetOnAsync(bool on)
    {
        var v = Ui;
        if (on && !v.CanToggle) return Task.CompletedTask;
        // Off is ignored while a send is already in flight.
        if (!on && !(v.State.IsActive() && !v.Busy)) return Task.CompletedTask;
        return SendAsync(on, v.MyLang, v.GuestLang, switching: false);
    }

    /// <summary>
    /// The language row&apos;s own OFF state: turn on without naming a pair
    /// and without arming the close.
    /// </summary>
    public Task ChipOnAsync()
    {
        var v = Ui;
        if (!v.CanToggle || v.State.IsActive())
            return Task.CompletedTask;
        // A null pair leaves the backend to choose the languages; without arm, the close is not
        // armed.
        return SendAsync(true, null, null, switching: false, arm: false);
    }

    // The pickers: remember the pick among the recents, and resend the
    // pair while translation is active.
    public Task PickSuggestedAsync(string code) => PickGuestAsync(code);

    public Task PickMineAsync(string code)
    {
        // Unknown codes are ignored completely, and memory is left as it was.
        var canonical = CallTranslateLanguages.ByCode(code)?.Code;
        if (canonical is null) return Task.CompletedTask;
        // The pick is remembered even when idle, so later defaults use it.
        _memory.MyLang = canonical;
        _memory.Recent = CallTranslateLogic.PushRecent(_memory.Recent, canonical);
        var ui = Ui;
        Put(ui with { DefaultMy = canonical });
        // Nothing is sent while inactive or when the language is unchanged.
        if (!ui.State.IsActive() || ui.MyLang == canonical)
            return Task.CompletedTask;
        return SendAsync(true, canonical, CallTranslateLogic.KeepGuest(ui.Status), switching: true);
    }

    public Task PickGuestAsync(string code)
    {
        // "auto" stays as is; anything else must be a listed language.
        var canonical = code == "auto" ? code : CallTranslateLanguages.ByCode(code)?.Code;
        if (canonical is null) return Task.CompletedTask;
        // "auto" is never added to the recent list.
        if (canonical != "auto")
            _memory.Recent = CallTranslateLogic.PushRecent(_memory.Recent, canonical);
        var ui = Ui;
        var oldGuest = ui.GuestLang;
        Put(ui with { PickedGuest = canonical });
        if (!ui.State.IsActive() || oldGuest == canonical)
            return Task.CompletedTask;
        return SendAsync(true, ui.MyLang, canonical, switching: true);
    }

    private async Task SendAsync(bool on, string? staff, string? guest, bool switching, bool arm = true)
    {
        var old = Ui;
        // Busy holds polls off. On a switch, Sending stays null and CloseArmed keeps its value;
        // only a real on or off changes them.
        Put(old with
        {
            Busy = true,
            Sending = switching ? null : on,
            Failed = null,
            CloseArmed = switching ? old.CloseArmed : (on && arm),
            Switching = switching,
            MessageKey = null,
            // Optimistic: remember which guest language was tapped until
            // the answer says.
            PickedGuest = guest ?? old.PickedGuest,
        });
        try
        {
            var answer = await _api.SetAsync(old.Status?.CallRef, on, staff, guest, _uiTag());
            // Reread after the await; frames may have changed Ui in the meantime.
            var cur = Ui;
            var s = CallTranslateLogic.AfterPost(cur.Status, answer);
            // No guest-language class in the answer: keep the guest that
            // was asked for, else the answer's own.
            if (on && answer.State.IsActive() && answer.GuestLangClass is null)
                s = guest is not null
                    ? s with { GuestLang = guest, DetectedGuestLang = guest == "auto" ? answer.DetectedGuestLang : null }
                    : s with { GuestLang = answer.GuestLang, DetectedGuestLang = answer.DetectedGuestLang };
            Put(cur with
            {
                Status = s,
                Busy = false,
                Sending = null,
                Stuck = false,
                TransitionSinceMs = null,
            });
        }
        catch (PhoneApiException e)
        {
            // A failed switch keeps the previous Failed value; a failed on or off records which of
            // the two it was.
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
        // Runs after both success and a PhoneApiException.
        Kick?.Invoke();
    }

    public async Task AnswerOfferAsync(bool accept)
    {
        var offer = Ui.Offer;
        // Answering blocks a second tap and is shared with ExtendAsync.
        if (offer is null || Ui.Answering) return;
        // The offer is hidden at once; if the call fails with anything other than offer_gone, it
        // comes back unless a newer offer has arrived.
        Put(Ui with
        {
            Answering = true,
            MessageKey = null,
            Status = Ui.Status with { Offer = null },
        });
        try
        {
            var s = await _api.AnswerOfferAsync(Ui.Status?.CallRef, offer.Id, accept);
            Put(Ui with { Answering = false, Status = CallTranslateLogic.AfterPost(Ui.Status, s) });
        }
        catch (PhoneApiException e)
        {
            // offer_gone is not a failure: the offer is already gone, so
            // it stays hidden.
            Put(Ui with
            {
                Answering = false,
                Status = e.Code == "offer_gone"
                    ? Ui.Status
                    : Ui.Status is { } st
                        ? st with
                        {
                            Offer = st.Offer ?? offer,
                        }
                        : null,
                MessageKey = e.Code == "offer_gone" ? Ui.MessageKey : CallTranslateLogic.MessageKey(e),
            });
        }
        Kick?.Invoke();
    }

    public async Task ExtendAsync()
    {
        if (Ui.Warn is null || Ui.Answering) return;
        // The warning is hidden at once; the failure path does not bring it back.
        Put(Ui with
        {
            Answering = true,
            MessageKey = null,
            Status = Ui.Status with { Warn = null },
        });
        try
        {
            var s = await _api.ExtendAsync(Ui.Status?.CallRef);
            Put(Ui with { Answering = false, Status = CallTranslateLogic.AfterPost(Ui.Status, s) });
        }
        catch (PhoneApiException e)
        {
            // no_warn: it lapsed or was extended elsewhere — leave as is.
            Put(Ui with { Answering = false, MessageKey = e.Code == "no_warn" ? Ui.MessageKey : CallTranslateLogic.MessageKey(e) });
        }
        Kick?.Invoke();
    }

    /// <summary>Runs the fix the stop reason offers.</summary>
    public Task StopFixAsync() => Ui.StopReason?.Fix switch
    {
        TranslateFix.TurnOn => SetOnAsync(true),
        TranslateFix.Retry when Ui.State.IsActive() && !Ui.Busy =>
            SendAsync(true, Ui.MyLang, CallTranslateLogic.KeepGuest(Ui.Status), switching: true),
        TranslateFix.Retry => SetOnAsync(true),
        _ => Task.CompletedTask,
    };

    /// <summary>Settle the error card without dismissing the call view.</summary>
    public void DismissStop() =>
        Put(Ui with { StopDismissed = Ui.Status?.StopReasonId ?? Ui.StopDismissed });

    /// <summary>Drops the armed close without touching the call.</summary>
    public void Disarm() =>
        Put(Ui with { CloseArmed = false });

    private void Put(TranslateUi next)
    {
        // Relies on record value equality, so Changed fires only on a real change.
        if (next == Ui) return;
        Ui = next;
        Changed?.Invoke();
    }
}
