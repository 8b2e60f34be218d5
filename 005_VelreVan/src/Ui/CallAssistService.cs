/*
 * Follows the engine's active call and keeps at most one coach-assist session, tied to that call.
 * Start subscribes to engine and consent changes. OnEngine compares the active call's id with the
 * stored one, tears the old session down and starts BeginAsync for the new call. BeginAsync checks
 * consent, resolves the line and extension, publishes the session and then feeds it frames from
 * the PA channel and the live coach client. Every frame is marshalled onto the UI dispatcher and
 * dropped once Session no longer points at the session it was meant for.
 */
using System.Linq;
using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.Coach;
using Garvora.Voip;

namespace VelreVan.Ui;

internal sealed class CallAssistService
{
    private readonly PhoneShell _shell;
    private readonly AiConsentStore _consent;
    /// <summary>
    /// Id of the call the current session belongs to, or null when no call is active; BeginAsync
    /// rechecks it after awaiting to notice that the call changed.
    /// </summary>
    private string? _callId;
    private System.Threading.CancellationTokenSource? _cts;
    private Board.PaCoachFeed? _pa;

    public CallAssistService(PhoneShell shell, AiConsentStore consent)
    {
        _shell = shell;
        _consent = consent;
    }

    public event System.Action? Changed;

    public CallAssistSession? Session { get; private set; }

    public string? CallId => _callId;

    public void Start()
    {
        // Without an engine nothing is subscribed and the service stays idle.
        if (_shell.Host.Engine is not { } e) return;
        e.Changed += OnEngine;
        _consent.Changed += () =>
        {
            // Отзыв согласия во время сеанса выключает ассистирование сразу.
            Session?.OnConsentChanged();
            AiConsentUi.PromptIfNeeded(_shell);
        };
        // Run once right away so that a call already in progress at startup gets a session.
        OnEngine();
    }

    private void OnEngine()
    {
        var active = _shell.Host.Engine?.Calls.FirstOrDefault(c => c.IsActive);
        // Идёт разговор — открытый запрос согласия закрыть.
        if (active is not null && _consent.Open is not null)
            _shell.Dispatcher.BeginInvoke(_consent.CloseForCall);
        // Repeated engine notifications for the same call, or for still no call, must not restart
        // the session.
        if (active?.Id == _callId) return;
        // True only when a tracked call ends with no other active call; switching from call A
        // straight to call B does not prompt.
        var ended = _callId is not null && active is null;
        Stop();
        _callId = active?.Id;
        // Not awaited; cancellation and early exits are handled inside BeginAsync.
        if (active is not null) _ = BeginAsync(active);
        else if (ended) AiConsentUi.PromptIfNeeded(_shell); // звонок закончился
    }

    private void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _pa?.Stop();
        // Changed fires only when a session actually existed, so idle Stop calls stay silent.
        if (Session is null) return;
        Session = null;
        Changed?.Invoke();
    }

    private async System.Threading.Tasks.Task BeginAsync(PhoneCallView call)
    {
        var host = _shell.Host;

        // Согласие могло быть ещё не загружено.
        if (!_consent.CoachAllowed)
            await _consent.RefreshAsync();
        // Re-checked after the await: consent may still be missing, or another call may have
        // become active while refreshing.
        if (!_consent.CoachAllowed || _callId != call.Id) return;

        var account = host.Connector.Account;
        if (account is null) return;
        // Сеанс суфлёра — на линии этого звонка, не на активной.
        var line = (host.Engine?.PlaceOf(call.Id) is { } p
            ? host.Connector.LineOf(p) : null) ?? account;
        // Only for the account's own line is the extension taken from shell data first; other
        // lines use their own extension, and an empty result means no session.
        var ext = Device.PhoneDeviceConnector.LineKey(line) == Device.PhoneDeviceConnector.LineKey(account)
            ? _shell.Data.Extension?.Extension ?? line.Extension
            : line.Extension;
        if (string.IsNullOrEmpty(ext)) return;

        var session = new CallAssistSession(host.Api, line.OwnerId, line.LocationId,
            ext, () => _consent.State);
        session.InitWishes(host.Sub is { } u && host.Prefs.LiveTranscriptOn(u),
            Coach.LiveAssistLogic.CoachWish(_shell.View));
        session.Changed += () => Changed?.Invoke();
        Session = session;
        Changed?.Invoke();
        session.LoadBasesAsync(); // кеш базы до первого показа

        var cts = new System.Threading.CancellationTokenSource();
        _cts = cts;
        var sessions = host.Auth.Sessions;
        var client = new CoachLiveClient(new Coach.ClientWebSocketCoachTransport(),
            () => sessions.WsUrl,
            ct => sessions.CurrentIdTokenAsync(ct),
            () => sessions.Brand.AdminWebBase);
        var token = cts.Token;
        var merge = new Board.CoachMerge();
        // The PA feed is created once and reused across calls; each call restarts it with
        // callbacks bound to the new session.
        _pa ??= new Board.PaCoachFeed(host.PaChannel);
        _pa.Start(f => _shell.Dispatcher.BeginInvoke(() =>
        {
            // Frames from both the PA feed and the live client go through the same merge, and the
            // identity check discards frames that arrive after the session was replaced.
            if (Session == session && merge.Accept(f)) session.OnFrame(f);
        }), null, () => _shell.Dispatcher.BeginInvoke(() =>
        {
            if (Session == session) session.OnAuthRejected();
        }));
        try
        {
            var ownerParam = host.ForeignOwner(line.OwnerId);
            // RunAsync runs on the thread pool; a true result is treated as the channel being
            // closed for lack of rights, handled only if this session is still current.
            if (await System.Threading.Tasks.Task.Run(() => client.RunAsync(line.LocationId,
                    f =>
                    {
                        // Сигнал задачи уходит в хаб задач, не в сеанс.
                        if (f is CoachFrame.TaskSignal sig)
                        {
                            _shell.Dispatcher.BeginInvoke(() =>
                                Tasks.TaskHub.Of(_shell).OnFrame(sig.Raw));
                            return;
                        }
                        // Перевод собеседника — свой хаб, вне сеанса.
                        if (f is CoachFrame.TranslateSignal tr)
                        {
                            _shell.Dispatcher.BeginInvoke(() =>
                                CallTranslateHub.Of(_shell).OnSignal(tr.Raw));
                            return;
                        }
                        _shell.Dispatcher.BeginInvoke(() =>
                        {
                            if (Session == session && merge.Accept(f)) session.OnFrame(f);
                        });
                    }, token, ownerParam), token)
                && Session == session)
            {
                host.Log.Info("coach", "канал суфлёра закрыт по правам");
                session.OnAuthRejected();
            }
        }
        catch (System.OperationCanceledException) { }
    }
}
