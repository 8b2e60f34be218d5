/*
 * Drives the intercom block shown under the active phone call. When the followed call changes, it
 * resolves the local post and asks the server whether this call can be bridged to it, then
 * publishes a CallIntercomUi record and raises Changed. A press either joins a server link in the
 * stand or staff role, with polling until the link is paired, or opens a radio talk session, and a
 * stalled wait turns into Failed. Once connected, the call is hung up after a delay and the host
 * shows the matching screen. All state belongs to the current call id, and Set and Patch drop
 * updates aimed at any other call.
 */
using VelreVan.Api;
using VelreVan.Calls;
using Garvora.Voip.Intercom;

namespace VelreVan.Intercom;

/// <summary>
/// Интерком из звонка. В карточку звонка встроен вызов на пост: вход, ожидание второго
/// плеча и переход в громкую связь на посту или в рацию у сотрудника.
/// </summary>
public sealed class CallIntercomHub : IDisposable {

    /// <summary>Что сейчас показать под звонком; null — блок скрыт.</summary>
    public CallIntercomUi? Ui { get; private set; }

    /// <summary>
    /// Raised outside the lock after Ui changes, often from thread-pool continuations, so handlers
    /// must not assume the thread that called Follow or Press.
    /// </summary>
    public event Action? Changed;

    private readonly PhoneApi _api;
    /// <summary>
    /// Resolves the post for this device; a null result hides the block for the call.
    /// </summary>
    private readonly Func<CancellationToken, Task<IntercomPlace?>> _placeOf;
    private readonly IntercomHub _intercom;
    private readonly TalkHub _talk;
    private readonly ICallIntercomHost _host;
    private readonly TimeProvider _time;
    private readonly Action<string> _log;
    /// <summary>
    /// Guards the followed call, Ui, the cancellation sources and the stand secret while they are
    /// replaced together.
    /// </summary>
    private readonly Lock _lock = new();

    private PhoneCallView? _call;
    private IntercomPlace? _place;
    /// <summary>
    /// Lives for one followed call and is the parent of the poll source, so resetting the call also
    /// stops polling.
    /// </summary>
    private CancellationTokenSource? _callCts;
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Times out a talk wait; it is replaced on each Watchdog call and is not linked to the call
    /// source.
    /// </summary>
    private CancellationTokenSource? _flowCts;
    /// <summary>
    /// Start of the current wait, compared against CallIntercomLogic.Wait by the poll loop.
    /// </summary>
    private DateTimeOffset _waitSince;
    /// <summary>
    /// Created by JoinAsync for the stand role; only its hash goes to the server. OnLink consumes
    /// it once, and a null value there means this hub has no pending stand join.
    /// </summary>
    private string? _standSecret;
    /// <summary>
    /// Talk session whose Changed event is subscribed; Unwatch detaches it without ending the
    /// session.
    /// </summary>
    private TalkSession? _watched;
    private bool _disposed;

    public CallIntercomHub( PhoneApi api,
                            Func<CancellationToken, Task<IntercomPlace?>> placeOf,
                            IntercomHub intercom,
                            TalkHub talk,
                            ICallIntercomHost host,
                            TimeProvider? time = null,
                            Action<string>? log = null ) {
        _api = api;
        _placeOf = placeOf;
        _intercom = intercom;
        _talk = talk;
        _host = host;
        _time = time ?? TimeProvider.System;
        _log = log ?? ( static _ => { } );
        // Invites are followed for the hub's whole lifetime and detached in Dispose.
        if( _talk is not null )
            _talk.InviteArrived += OnInvite;
    }

    /// <summary>Состояние блока для данного звонка; для другого — null.</summary>
    public CallIntercomUi? For( string callId ) =>
        Ui is { } u && u.CallId == callId ? u : null;

    /// <summary>Активный звонок сменился: тот же id — только обновить, новый — заново
    /// проверить пост.</summary>
    public void Follow( PhoneCallView? c ) {
        // A call that is not active is handled exactly like no call.
        var active = c is { IsActive: true } ? c : null;
        CancellationToken token = default;
        using( _lock.EnterScope() ) {
            if( _disposed )
                return;
            // Same id: only the snapshot is refreshed, and the running check and poll keep going.
            if( active is not null && _call?.Id == active.Id ) {
                _call = active;
                return;
            }
            // Nothing was followed and nothing is to be followed, so no reset and no event.
            if( active is null && _call is null )
                return;
            // Any other change tears down everything tied to the previous call before the new one
            // starts.
            ResetLocked();
            _call = active;
            if( active is null )
                Ui = null;
            else {
                _callCts = new CancellationTokenSource();
                // The token is captured inside the lock, so CheckAsync keeps this call's token
                // even if Follow runs again right away.
                token = _callCts.Token;
            }
        }
        // For a new call, nothing is announced here; CheckAsync publishes through Set once it has
        // an answer.
        if( active is null )
            Changed?.Invoke();
        else
            _ = CheckAsync( active, token );
    }

    public void Ended( string callId ) {
        // Ending a call other than the followed one leaves the block untouched.
        if( _call?.Id == callId )
            Follow( null );
    }

    private void ResetLocked() {
        // Cancelled before disposal, so awaits running on this token and on the linked poll token
        // stop rather than continue.
        _callCts?.Cancel();
        _callCts?.Dispose();
        _callCts = null;
        CancelPollLocked();
        CancelFlowLocked();
        _standSecret = null;
        _place = null;
        Unwatch();
    }

    private async Task CheckAsync( PhoneCallView c, CancellationToken ct ) {
        IntercomPlace? place;
        try {
            place = await _placeOf( ct ).ConfigureAwait( false );
        } catch( OperationCanceledException ) {
            return;
        }
        // Follow may have moved to another call during the await; its reset would already have
        // cancelled this token.
        if( ct.IsCancellationRequested )
            return;

        // Поста нет — блока нет.
        if( place is null ) {
            Set( c.Id, null );
            return;
        }
        // Written outside the lock and later read by Press, Cancel and the stand join.
        _place = place;

        CallIntercomRef r = CallIntercomLogic.RefOf( c );
        string? local = CallIntercomLogic.LocalReason( r );
        // A reason found from the call itself disables the block with no server round-trip.
        if( local is not null ) {
            Set( c.Id, new CallIntercomUi( c.Id ) { Checking = false, Available = false, Reason = local } );
            return;
        }

        // A fresh record for this call is published before the server check; the Patch below fills
        // in the result.
        Set( c.Id, new CallIntercomUi( c.Id ) );
        try {
            FromCallCheck check = await _api.IntercomFromCallCheckAsync(
                place.OwnerId,
                place.LocationId,
                r,
                ct ).ConfigureAwait( false );
            if( ct.IsCancellationRequested )
                return;

            Patch(
                c.Id,
                u => u with {
                         Checking = false,
                         Available = check.Available,
                         Reason = check.Reason,
                         Owner = check.Owner,
                         Mode = check.Mode,
                         PeerExt = check.PeerExt,
                         PeerName = check.PeerLabel ?? check.PeerExt
                     }
            );
            if( !check.Available )
                return;

            // In stand mode polling starts at once with auto set, so a waiting other side is
            // joined without a press.
            if( check.Mode == "stand" ) {
                StartPoll( c, place, auto: true );
                return;
            }
            // An invite that arrived before the check found the block disabled was ignored, so
            // pending invites are replayed now.
            if( check.Mode == "talk" && _talk is { } talk ) {
                // Приглашение могло прийти раньше проверки — оно уже висит в списке.
                await talk.LoadRosterAsync( ct ).ConfigureAwait( false );
                foreach( TalkInvite inv in talk.Invites )
                    OnInvite( inv );
            }
        } catch( OperationCanceledException ) {
        } catch( PhoneApiException e ) {
            // Only API errors become an unavailable block with a reason; other exceptions end up
            // in the discarded task.
            _log( $"интерком из звонка: check — {e.Status} {e.Code}" );
            Patch( c.Id,
                   u => u with {
                            Checking = false,
                            Available = false,
                            Reason = CallIntercomLogic.ReasonOf( e )
                        } );
        }
    }

    // ── тапы ───────────────────────────────────────────────────────

    public void Press() {
        PhoneCallView? c = _call;
        if( c is null || For( c.Id ) is not { } u )
            return;
        // When disabled, or already waiting or connected, a press only reopens the dialog.
        if( !u.Enabled || u.Phase is CallIntercomPhase.Waiting or CallIntercomPhase.Connected ) {
            Patch( c.Id, x => x with { Dialog = true } );
            return;
        }
        // Waiting is entered first, so the failures below show Failed inside the open dialog.
        StartWaiting( c.Id );
        if( _place is not { } place ) {
            Fail( c.Id );
            return;
        }
        if( u.Mode == "talk" ) {
            if( u.PeerExt is not { } ext || _talk is null ) {
                Fail( c.Id );
                return;
            }
            // Talk mode has no poll loop, so the watchdog alone bounds the wait.
            Watchdog( c.Id );
            _ = StartTalkAsync( c, ext );
            return;
        }
        _ = JoinAsync( c, place );
        // A no-op if the automatic poll from the check is already running; that loop keeps its
        // auto flag.
        StartPoll( c, place, auto: false );
    }

    /// <summary>Отменить дожидание: у поста — снять заявку, у рации — закрыть сессию.</summary>
    public void Cancel() {
        PhoneCallView? c = _call;
        if( Ui is not { } u )
            return;
        // Poll and watchdog stop first, so neither can mark the wait Failed while it is being
        // withdrawn.
        using( _lock.EnterScope() ) {
            CancelPollLocked();
            CancelFlowLocked();
        }
        // Only a pending wait is withdrawn on the other side: talk mode ends the watched session,
        // while other modes cancel the link for this device.
        if( u.Phase == CallIntercomPhase.Waiting && c is not null && _place is { } place ) {
            if( u.Mode == "talk" ) {
                if( _watched is { } s ) {
                    Unwatch();
                    _ = s.EndAsync();
                }
            }
            else
                _ = CancelLinkAsync( place, MyDeviceId( c, place ) );
        }
        // Waiting returns to Idle; Failed or Connected stay, and only the dialog closes.
        Patch( u.CallId,
               x => x with {
                        Dialog = false,
                        Phase = x.Phase == CallIntercomPhase.Waiting ? CallIntercomPhase.Idle : x.Phase
                    } );
    }

    /// <summary>Закрыть вопрос: само дожидание не трогается.</summary>
    public void Dismiss() {
        if( Ui is { } u )
            Patch( u.CallId, x => x with { Dialog = false } );
    }

    private async Task CancelLinkAsync( IntercomPlace place, string deviceId ) {
        try {
            await _api.IntercomFromCallCancelAsync( place.OwnerId, place.LocationId, deviceId )
                      .ConfigureAwait( false );
        } catch( PhoneApiException e ) {
            _log( $"интерком из звонка: cancel — {e.Status} {e.Code}" );
        }
    }

    // ── заочный разговор из звонка ─────────────────────────────────

    private async Task JoinAsync( PhoneCallView c, IntercomPlace place ) {
        // The role comes from the call direction; only the stand role carries a secret hash and
        // device label.
        string role = CallIntercomLogic.RoleOf( c.Outgoing );
        string? hash = null;
        if( role == "stand" ) {
            string secret;
            using( _lock.EnterScope() )
                secret = _standSecret ??= CallIntercomLogic.NewSecret();
            hash = CallIntercomLogic.Sha256Hex( secret );
        }
        try {
            FromCallLink? link = await _api.IntercomFromCallJoinAsync(
                place.OwnerId,
                place.LocationId,
                CallIntercomLogic.RefOf( c ),
                role,
                MyDeviceId( c, place ),
                hash,
                role == "stand"
                    ? _host.DeviceLabel
                    : null ).ConfigureAwait( false );
            // The join answer may already be paired; OnLink ignores it otherwise, and polling
            // picks up the pairing later.
            if( link is not null )
                OnLink( c, place, link );
        } catch( PhoneApiException e ) {
            _log( $"интерком из звонка: join — {e.Status} {CallIntercomLogic.ReasonOf( e )}" );
            Fail( c.Id );
        }
    }

    /// <summary>
    /// Join, poll and cancel must all use the same id so the server matches them. The stand prefers
    /// the intercom's existing point binding over the id derived from the install.
    /// </summary>
    private string MyDeviceId( PhoneCallView c, IntercomPlace p ) =>
        CallIntercomLogic.RoleOf( c.Outgoing ) == "stand"
            ? _intercom.PointBinding( p ) ?? IntercomSession.PointDeviceId( p.InstallId )
            : IcomConfig.SocketDeviceId( p.InstallId );

    private void StartPoll( PhoneCallView c, IntercomPlace place, bool auto ) {
        CancellationToken ct;
        using( _lock.EnterScope() ) {
            // At most one poll per call, and none after a reset has cleared the call source.
            if( _pollCts is not null || _callCts is null )
                return;
            _pollCts = CancellationTokenSource.CreateLinkedTokenSource( _callCts.Token );
            ct = _pollCts.Token;
        }
        _ = PollLoopAsync( c, place, auto, ct );
    }

    private async Task PollLoopAsync( PhoneCallView c,
                                      IntercomPlace place,
                                      bool auto,
                                      CancellationToken ct ) {
        try {
            // Also ends when the followed call changes, even if no cancellation has arrived yet.
            while( !ct.IsCancellationRequested && _call?.Id == c.Id ) {
                // The timeout only applies while Waiting, so an automatic poll sitting in Idle
                // never fails the block.
                if( Ui is { Phase: CallIntercomPhase.Waiting }
                    && _time.GetUtcNow() - _waitSince > CallIntercomLogic.Wait ) {
                    Fail( c.Id );
                    return;
                }
                try {
                    FromCallLink? link = await _api.IntercomFromCallPollAsync(
                        place.OwnerId,
                        place.LocationId,
                        MyDeviceId( c, place ),
                        ct ).ConfigureAwait( false );
                    if( ct.IsCancellationRequested )
                        return;
                    if( link is not null ) {
                        // Вторая сторона уже ждёт — сразу заход по номеру звонка.
                        if( auto
                            && link.State == "waiting"
                            && link.Mine is null
                            && link.Need == CallIntercomLogic.RoleOf( c.Outgoing ) ) {
                            if( Ui?.Phase != CallIntercomPhase.Waiting )
                                StartWaiting( c.Id );
                            await JoinAsync( c, place ).ConfigureAwait( false );
                        }
                        else
                            OnLink( c, place, link );
                    }
                } catch( PhoneApiException e ) {
                    // Poll errors are logged, and the loop retries after the usual delay.
                    _log( $"интерком из звонка: poll — {e.Status} {e.Code}" );
                }
                if( Ui?.Phase == CallIntercomPhase.Connected )
                    return;
                // Delay uses the injected TimeProvider, and cancellation surfaces as the exception
                // caught below.
                await Task.Delay( CallIntercomLogic.Poll, _time, ct ).ConfigureAwait( false );
            }
        } catch( OperationCanceledException ) {
        }
    }

    private void OnLink( PhoneCallView c, IntercomPlace place, FromCallLink link ) {
        // Unpaired links, links without a stand device, or a block that is already connected are
        // skipped, so the join answer and a poll answer cannot both connect.
        if( !link.Paired
            || link.StandDeviceId is not { } dev
            || Ui?.Phase == CallIntercomPhase.Connected )
            return;
        switch( link.Mine ) {
            case "stand":
                string? secret;
                // Taking and clearing the secret under the lock lets only one concurrent caller
                // bind; the other sees null and returns.
                using( _lock.EnterScope() ) {
                    secret = _standSecret;
                    _standSecret = null;
                }
                if( secret is null )
                    return;
                _intercom.BindFromCall( place, dev, secret, link.Disclose );
                Connected( c.Id, _host.ShowStand );
                break;
            case "staff":
                // Staff side opens the staff screen for the paired stand device.
                Connected( c.Id, () => _host.ShowStaff( dev ) );
                break;
        }
    }

    private async Task StartTalkAsync( PhoneCallView c, string ext ) {
        try {
            // Both a result without a session and the listed exceptions end the wait as Failed.
            TalkStartResult r = await _talk!.StartAsync( ext, null ).ConfigureAwait( false );
            if( r.Session is { } s )
                Watch( c.Id, s );
            else {
                _log( $"интерком из звонка: рация — {r.ErrorKey}" );
                Fail( c.Id );
            }
        } catch( Exception e ) when( e is PhoneApiException or InvalidOperationException ) {
            _log( $"интерком из звонка: рация — {e.Message}" );
            Fail( c.Id );
        }
    }

    private void OnInvite( TalkInvite inv ) {
        PhoneCallView? c = _call;
        // Only answers while the block is enabled in talk mode and not yet connected.
        if( c is null ||
            For( c.Id ) is not { Enabled: true, Mode: "talk" } u ||
            u.Phase == CallIntercomPhase.Connected )
            return;
        // An already watched session, or an invite that ShouldAnswer rejects for the call number's
        // extension, is left alone.
        if( _watched is not null
            || !CallIntercomLogic.ShouldAnswer( inv.FromExt, CallIntercomLogic.ExtOf( c.Number ) ) )
            return;
        // An accepted invite puts the block into Waiting without any press.
        StartWaiting( c.Id );
        Watchdog( c.Id );
        _ = AnswerAsync( c, inv );
    }

    private async Task AnswerAsync( PhoneCallView c, TalkInvite inv ) {
        // Exceptions from AcceptAsync are not caught here and stay in the discarded task.
        TalkStartResult r = await _talk!.AcceptAsync( inv ).ConfigureAwait( false );
        if( r.Session is { } s )
            Watch( c.Id, s );
        else {
            _log( $"интерком из звонка: ответ рации — {r.ErrorKey}" );
            Fail( c.Id );
        }
    }

    private void Watch( string callId, TalkSession s ) {
        // A session that arrives after the call changed is neither watched nor ended here.
        if( _call?.Id != callId )
            return;
        Unwatch();
        _watched = s;
        s.Changed += OnTalkView;
        // The current view is applied at once, since the session may already be connected.
        OnTalkView( s.View );
    }

    private void Unwatch() {
        if( _watched is { } s )
            s.Changed -= OnTalkView;
        _watched = null;
    }

    /// <summary>
    /// Reacts only while Waiting: a connected view opens the talk screen, and an ended one fails
    /// the wait.
    /// </summary>
    private void OnTalkView( TalkView v ) {
        if( _watched is { } s && _call is { } c
                              && For( c.Id ) is { Phase: CallIntercomPhase.Waiting } ) {
            if( CallIntercomLogic.TalkConnected( v ) ) {
                Unwatch();
                Connected( c.Id, () => _host.ShowTalk( s ) );
            }
            else if( v.Ended is not null ) {
                Unwatch();
                Fail( c.Id );
            }
        }
    }

    private void Watchdog( string callId ) {
        CancellationToken ct;
        using( _lock.EnterScope() ) {
            CancelFlowLocked();
            _flowCts = new CancellationTokenSource();
            ct = _flowCts.Token;
        }
        // Runs with CancellationToken.None, so only the flow token, replaced or cancelled by
        // Connected, Fail, Cancel or a reset, can stop it.
        _ = Task.Run( async () => {
            try {
                await Task.Delay( CallIntercomLogic.Wait, _time, ct ).ConfigureAwait( false );
                // If the wait is still pending after Wait, the session is ended and the block
                // fails.
                if( For( callId ) is { Phase: CallIntercomPhase.Waiting } ) {
                    if( _watched is { } s ) {
                        Unwatch();
                        _ = s.EndAsync();
                    }
                    Fail( callId );
                }
            } catch( OperationCanceledException ) {
            }
        }, CancellationToken.None );
    }

    private void StartWaiting( string callId ) {
        // Also restarts the poll loop's timeout clock.
        _waitSince = _time.GetUtcNow();
        Patch( callId, x => x with { Dialog = true, Phase = CallIntercomPhase.Waiting } );
    }

    private void Connected( string callId, Action show ) {
        // Poll and watchdog stop before the phase changes, so neither can later turn Connected
        // into Failed.
        using( _lock.EnterScope() ) {
            CancelPollLocked();
            CancelFlowLocked();
        }
        Patch( callId, x => x with { Dialog = true, Phase = CallIntercomPhase.Connected } );
        // The delay cannot be cancelled. Hangup and show are guarded separately, so a failed
        // hangup still opens the screen.
        _ = Task.Run( async () => {
            await Task.Delay( CallIntercomLogic.HangupDelay, _time ).ConfigureAwait( false );
            try {
                _host.Hangup( callId );
            } catch( Exception e ) when( e is not OutOfMemoryException ) {
                _log( $"интерком из звонка: отбой — {e.Message}" );
            }
            try {
                show();
            } catch( Exception e ) when( e is not OutOfMemoryException ) {
                _log( $"интерком из звонка: экран — {e.Message}" );
            }
        } );
    }

    private void Fail( string callId ) {
        using( _lock.EnterScope() ) {
            CancelPollLocked();
            CancelFlowLocked();
        }
        Patch( callId, x => x with { Dialog = true, Phase = CallIntercomPhase.Failed } );
    }

    private void CancelPollLocked() {
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
    }

    private void CancelFlowLocked() {
        _flowCts?.Cancel();
        _flowCts?.Dispose();
        _flowCts = null;
    }

    /// <summary>
    /// Replaces the whole record, and only while callId is still the followed call.
    /// </summary>
    private void Set( string callId, CallIntercomUi? u ) {
        using( _lock.EnterScope() ) {
            if( _call?.Id != callId )
                return;
            Ui = u;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The record's value equality suppresses Changed when f changes nothing, for example Dismiss
    /// while Dialog is already false.
    /// </summary>
    private void Patch( string callId, Func<CallIntercomUi, CallIntercomUi> f ) {
        using( _lock.EnterScope() ) {
            if( Ui is not { } u || u.CallId != callId )
                return;
            CallIntercomUi n = f( u );
            if( n == u )
                return;
            Ui = n;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Idempotent; afterwards Follow returns early, and invites are no longer received.
    /// </summary>
    public void Dispose() {
        using( _lock.EnterScope() ) {
            if( _disposed )
                return;
            _disposed = true;
            ResetLocked();
            _call = null;
            Ui = null;
        }
        if( _talk is not null )
            _talk.InviteArrived -= OnInvite;
    }
}
