/*
 * Drives the single monitor session by wrapping a MonitorSessionBook that decides state and
 * returns effects, while this class performs those effects against the API and the phone engine.
 * Each public action calls the book, runs any effects it returns without awaiting them, and
 * publishes. Effects that report results feed them back into the book and publish again. Engine
 * call events, board changes and a one-second tick keep the book in step with the outside world.
 * The tick and a hold on the board are kept only while a session or orphan exists.
 */
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.SelfServe;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui.SelfServe;

/// <summary>
/// The one in-call monitor. Owns the pure session fold and the
/// engine round trips around it; the UI reads <see cref="Session"/> and
/// publishes <see cref="Changed"/> after its own state moves.
/// </summary>
internal sealed class MonitorHub
{
    /// <summary>
    /// Fallback context for Offer when the hub has no monitor context.
    /// </summary>
    private static readonly PhoneSsContext Empty = PhoneSsContext.Of(null, null, null, null, null, null);

    private readonly PbxHub _hub;
    private readonly MonitorSessionBook _book = new(SsText.T);
    /// <summary>
    /// Ticks once a second and drives Observe; it runs only while UpdateTimer finds a session or
    /// orphan.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    private PhoneEngine? _engine;
    /// <summary>
    /// The board hold token; set while a session is live or an orphan exists, disposed once neither
    /// holds.
    /// </summary>
    private IDisposable? _hold;

    public MonitorHub(PbxHub hub)
    {
        _hub = hub;
        _tick.Tick += (_, _) => Observe();
        // Board updates are observed the same way as the tick, so the book sees new board views
        // promptly.
        hub.Board.Changed += Observe;
    }

    /// <summary>The current monitor, for its bar and the board's glyphs.</summary>
    public event Action? Changed;

    public MonitorSessionState? Session => _book.Session;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// The whole-agent account this user's line rides, as a monitor
    /// target. Null while the account or its extension is unknown.
    /// </summary>
    public MonitorTarget? Target
    {
        get
        {
            var account = _hub.Host.Connector.Account;
            // Needs both an account and a string extension; missing either yields null, and Begin
            // then does nothing.
            return account?.Extension is string extension
                ? new(account.OwnerId, account.LocationId, account.ConnectionId, extension)
                : null;
        }
    }

    /// <summary>
    /// Null when no engine exists, as distinct from false when the line is unregistered.
    /// </summary>
    public bool? TargetOnline => _hub.Host.Engine?.Line.Registered;

    /// <summary>A personal call of ours holds the line up.</summary>
    public bool OwnCallActive => _hub.Host.Engine?.Calls
        .Any(c => c.IsActive && c.Id != _book.Session?.SipCallId && !MonitorText.IsMonitorName(c.Name, SsText.T))
        ?? false;

    public MonitorOffer Offer(BoardView view, string callId) => MonitorGate.Offer(
        view, callId,
        PhoneSsEntry.ConsoleMonitor.Visible(_hub.MonitorCtx ?? Empty),
        Target, TargetOnline, OwnCallActive, _book.Session);

    /// <summary>
    /// Binds to the engine before starting so the monitor call's ringing and answer events reach
    /// OnEngine; each start gets a new 32-hex-digit id from Guid format "N".
    /// </summary>
    public void Begin(string callId, PhoneSsMonitorMode mode)
    {
        var target = Target;
        if (target is null)
        {
            return;
        }
        BindEngine();
        var effect = _book.Begin(callId, mode, target, _hub.Board.View, Guid.NewGuid().ToString("N"), Now);
        if (effect is not null)
        {
            Run([effect]);
        }
        Publish();
    }

    public void Retry()
    {
        var effect = _book.BeginRetry(Now);
        if (effect is not null)
        {
            Run([effect]);
        }
        Publish();
    }

    public void SwitchMode(PhoneSsMonitorMode mode)
    {
        var effect = _book.SwitchMode(mode, Now);
        if (effect is not null)
        {
            Run([effect]);
        }
        Publish();
    }

    public void Stop()
    {
        // Stop and Terminate already return effect lists, so they run as given.
        Run(_book.Stop(Now));
        Publish();
    }

    public void Dismiss()
    {
        _book.Dismiss();
        Publish();
    }

    public void Terminate()
    {
        Run(_book.Terminate(Now));
        Publish();
    }

    // ---- Events ---------------------------------------------------

    private void BindEngine()
    {
        var engine = _hub.Host.Engine;
        // Rebinds only when the engine instance changes, unsubscribing the old one so one engine's
        // events are never handled twice.
        if (ReferenceEquals(engine, _engine))
        {
            return;
        }
        if (_engine is not null)
        {
            _engine.Changed -= OnEngine;
        }
        _engine = engine;
        if (engine is not null)
        {
            engine.Changed += OnEngine;
        }
    }

    private void OnEngine()
    {
        var engine = _engine;
        if (engine is null)
        {
            return;
        }
        var now = Now;
        var calls = engine.Calls;

        foreach (var call in calls)
        {
            // Only calls seen from their first ringing — answering a
            // call that appeared already dialing is not our incoming.
            if (call.IsRinging && !call.Outgoing && _seenCalls.Add(call.Id) &&
                _book.Incoming(call.Id, call.Name, now) && _book.ShouldDecline(call.Id))
            {
                engine.Reject(call.Id, false);
            }
            // The monitor's own SIP call moving to talking marks the session answered.
            if (call.IsTalking && _book.Session?.SipCallId == call.Id)
            {
                _book.Answered(call.Id, now);
            }
        }

        // The monitor leg is gone when its call is no longer active.
        var sip = _book.Session?.SipCallId;
        // Also true when the call has vanished from the list entirely, not only when it is
        // inactive.
        if (sip is not null && calls.All(c => c.Id != sip || !c.IsActive))
        {
            Run(_book.CallEnded(sip, now));
        }
        // Drops ids of calls no longer active so the seen set cannot grow without bound.
        _seenCalls.IntersectWith(calls.Where(c => c.IsActive).Select(c => c.Id));

        Publish();
    }

    // ---- Observation and IO ---------------------------------------

    private void Observe()
    {
        var before = _book.Session;
        // Publishes only when the session changed; otherwise the timer and hold are still brought
        // in line with any orphan change.
        Run(_book.Observe(WallModel.Aged(_hub.Board.View, 0), Now));
        if (!Equals(before, _book.Session))
        {
            Publish();
        }
        else
        {
            UpdateTimer();
        }
    }

    private void Publish()
    {
        // Timer and hold are settled before listeners run, so they see consistent state.
        UpdateTimer();
        Changed?.Invoke();
    }

    private void UpdateTimer()
    {
        var active = _book.Session is not null || _book.Orphan is not null;
        if (active && !_tick.IsEnabled)
        {
            _tick.Start();
        }
        else if (!active && _tick.IsEnabled)
        {
            _tick.Stop();
        }

        // A final session keeps the tick running but releases the board hold; an orphan keeps
        // both.
        var hold = _book.Session is { IsFinal: false } || _book.Orphan is not null;
        if (hold && _hold is null)
        {
            _hold = _hub.Board.Hold();
        }
        else if (!hold && _hold is not null)
        {
            _hold.Dispose();
            _hold = null;
        }
    }

    private void Run(IReadOnlyList<MonitorEffect> effects)
    {
        foreach (var effect in effects)
        {
            // Effects are started in order but not awaited, so their results can come back in any
            // order.
            _ = RunAsync(effect);
        }
    }

    private async Task RunAsync(MonitorEffect effect)
    {
        var api = _hub.Host.Api;
        switch (effect)
        {
            case MonitorEffect.SendStart start:
                var result = await api.BoardMonitorStartAsync(start.Request);
                // The idempotency key lets the book match this answer to the start it sent.
                _book.StartResult(result, start.Request.IdempotencyKey, Now);
                // A revoked answer makes the board fetch itself again.
                if (result is MonitorStartResult.Failed { Failure.Revoked: true })
                {
                    _hub.Board.Retry();
                }
                Publish();
                break;
            case MonitorEffect.SendMode modeControl:
                // The session may have ended while this effect waited; then there is nothing to
                // control.
                var target = _book.Session?.Target;
                if (target is null)
                {
                    break;
                }
                var result2 = await api.BoardMonitorControlAsync(
                    target.OwnerId, target.LocationId, modeControl.MonitorId, modeControl.Mode);
                _book.ModeResult(modeControl.Mode, result2);
                Publish();
                break;
            case MonitorEffect.SendStop stop:
                // Falls back to the account target when the session has already been cleared; a
                // null mode asks the API to stop.
                var stopTarget = _book.Session?.Target ?? Target;
                if (stopTarget is not null)
                {
                    await api.BoardMonitorControlAsync(
                        stopTarget.OwnerId, stopTarget.LocationId, stop.MonitorId, null);
                }
                break;
            case MonitorEffect.HangUp hangup:
                _hub.Host.Engine?.Hangup(hangup.SipCallId);
                break;
            case MonitorEffect.Relabel relabel:
                _hub.Host.Engine?.RelabelMonitor(relabel.SipCallId, relabel.Mode);
                Publish();
                break;
        }
    }

    /// <summary>Calls we already ran the incoming decision for.</summary>
    private readonly HashSet<string> _seenCalls = new(StringComparer.Ordinal);
}
