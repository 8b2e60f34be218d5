/*
 * Runs a monitoring session as a second call to the user's own device, carrying out the effects
 * that MonitorSessionBook returns. Public actions, engine call changes, board changes and a
 * one-second timer all feed the book. Each pass then runs the effects the book hands back and
 * raises Changed for the UI. While a session or orphan exists, the timer keeps ticking. The board
 * stays held while a session is unfinished or an orphan remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using VelreVan.Board;
using VelreVan.Calls;
using VelreVan.SelfServe;

namespace VelreVan.Ui.SelfServe;

/// Monitoring as a second call to the user's own device. Every decision is
/// MonitorSessionBook's; this class runs the book's effects, watches the
/// engine's calls, and holds the board while a session is open.
internal sealed class MonitorHub
{
  /// <summary>
  /// Fallback context for the visibility check when the hub has no monitor context.
  /// </summary>
  static readonly PhoneSsContext Empty = PhoneSsContext.Of(null);
  readonly PbxHub _hub;
  readonly MonitorSessionBook _book = new(SsText.T);
  readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
  PhoneEngine? _engine;
  IDisposable? _hold;

  /// <summary>
  /// Ids of incoming ringing calls already passed to the book, so each one is judged once.
  /// </summary>
  readonly HashSet<string> _seenCalls = new(StringComparer.Ordinal);

  public event Action? Changed;

  public MonitorHub(PbxHub hub)
  {
    _hub = hub;
    _tick.Tick += (_, _) => Observe();
    // Board updates and timer ticks both go through Observe, so the book sees board changes as
    // soon as they arrive.
    hub.Board.Changed += Observe;
  }

  public MonitorSessionState? Session => _book.Session;
  static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

  /// Null when there is no account or the account has no extension.
  public MonitorTarget? Target
  {
    get
    {
      var account = _hub.Host.Connector.Account;
      var extension = account?.Extension;
      return account is null || extension is null
        ? null
        : new MonitorTarget(account.OwnerId, account.LocationId,
          account.ConnectionId, extension);
    }
  }

  public bool? TargetOnline => _hub.Host.Engine?.Line.Registered;
  /// <summary>
  /// True when some other active call is in progress, meaning neither the session's call nor one
  /// named as a monitor call.
  /// </summary>
  public bool OwnCallActive => _hub.Host.Engine is { } e
    && e.Calls.Any(c => c.IsActive && c.Id != _book.Session?.SipCallId
      && !MonitorText.IsMonitorName(c.Name, SsText.T));

  public MonitorOffer Offer(BoardView view, string? callId)
    => MonitorGate.Offer(view, callId, PhoneSsEntry.ConsoleMonitor.Visible(_hub.MonitorCtx ?? Empty),
      Target, TargetOnline, OwnCallActive, _book.Session);

  public void Begin(string callId, PhoneSsMonitorMode mode)
  {
    var target = Target;
    if (target is null) return;
    BindEngine();
    // A new 32-hex-digit key is generated for every Begin, so a second Begin for the same call is
    // a separate start request.
    var effect = _book.Begin(callId, mode, target, _hub.Board.View,
      Guid.NewGuid().ToString("N"), Now);
    if (effect is not null) Run([effect]);
    Publish();
  }

  public void Retry()
  {
    if (_book.BeginRetry(Now) is { } effect) Run([effect]);
    Publish();
  }

  public void SwitchMode(PhoneSsMonitorMode mode)
  {
    if (_book.SwitchMode(mode, Now) is { } effect) Run([effect]);
    Publish();
  }

  public void Stop()
  {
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

  void BindEngine()
  {
    var engine = _hub.Host.Engine;
    // Changes subscriptions only when the engine instance has changed, so OnEngine is never
    // attached twice to one engine.
    if (ReferenceEquals(engine, _engine)) return;
    if (_engine is not null) _engine.Changed -= OnEngine;
    _engine = engine;
    if (engine is not null) engine.Changed += OnEngine;
  }

  /// Rejects a newly ringing incoming call when the book declines it, marks
  /// the monitor call answered once it talks, and reports the monitor call's
  /// end once it is no longer active.
  void OnEngine()
  {
    var engine = _engine;
    if (engine is null) return;
    var now = Now;
    var calls = engine.Calls;
    foreach (var c in calls)
    {
      // Add runs before Incoming, and the checks short-circuit: a call still ringing on later
      // passes is skipped. The book is told of each call only once, and a call is rejected only
      // when the book both accepts it as incoming and declines it.
      if (c.IsRinging && !c.Outgoing && _seenCalls.Add(c.Id)
          && _book.Incoming(c.Id, c.Name, now)
          && _book.ShouldDecline(c.Id))
        engine.Reject(c.Id, false);
      if (c.IsTalking && _book.Session?.SipCallId == c.Id)
        _book.Answered(c.Id, now);
    }
    var sip = _book.Session?.SipCallId;
    // The monitor call counts as ended when no call with its id is active, which also covers the
    // call having vanished from the list.
    if (sip is not null && calls.All(c => c.Id != sip || !c.IsActive))
      Run(_book.CallEnded(sip, now));
    // Drops ids of calls no longer active, so the set only tracks live calls.
    _seenCalls.IntersectWith(calls.Where(c => c.IsActive).Select(c => c.Id));
    Publish();
  }

  void Observe()
  {
    var before = _book.Session;
    // Publishes only when the session value changed; otherwise only the timer and hold are
    // updated.
    Run(_book.Observe(WallModel.Aged(_hub.Board.View, 0), Now));
    if (!Equals(before, _book.Session)) Publish();
    else UpdateTimer();
  }

  void Publish()
  {
    UpdateTimer();
    Changed?.Invoke();
  }

  void UpdateTimer()
  {
    var active = _book.Session is not null || _book.Orphan is not null;
    if (active && !_tick.IsEnabled) _tick.Start();
    else if (!active && _tick.IsEnabled) _tick.Stop();
    // The hold covers unfinished sessions and orphans but not finished ones, so a failed session
    // left on screen no longer holds the board.
    var holds = _book.Session is { IsFinal: false } || _book.Orphan is not null;
    if (holds && _hold is null) _hold = _hub.Board.Hold();
    else if (!holds && _hold is not null) { _hold.Dispose(); _hold = null; }
  }

  void Run(IReadOnlyList<MonitorEffect> effects)
  {
    // Effects start one after another but are not awaited, so their commands can overlap and their
    // results may reach the book in any order.
    foreach (var effect in effects) _ = RunAsync(effect);
  }

  /// Carries out one effect of the book: sends start, mode and stop commands
  /// to the board, hangs up or relabels the local call, and hands the
  /// answers back to the book.
  async Task RunAsync(MonitorEffect effect)
  {
    var api = _hub.Host.Api;
    switch (effect)
    {
      case MonitorEffect.SendStart send:
        var result = await PaBoardCommands.StartAsync(send.Request,
          _hub.PbxBoard(send.Request.OwnerId, send.Request.LocationId),
          () => api.BoardMonitorStartAsync(send.Request));
        _book.StartResult(result, send.Request.IdempotencyKey, Now);
        // A revoked failure asks the board to retry.
        if (result is VelreVan.Board.MonitorStartResult.Failed { Failure.Revoked: true })
          _hub.Board.Retry();
        Publish();
        break;
      case MonitorEffect.SendMode send:
        // A mode command is sent only while the session still knows its target place.
        if (_book.Session?.Target is { } modePlace)
        {
          var modeOutcome = await PaBoardCommands.ControlAsync(send.MonitorId, send.Mode,
            _hub.PbxBoard(modePlace.OwnerId, modePlace.LocationId),
            () => api.BoardMonitorControlAsync(modePlace.OwnerId, modePlace.LocationId,
              send.MonitorId, send.Mode));
          _book.ModeResult(send.Mode, modeOutcome);
          Publish();
        }
        break;
      case MonitorEffect.SendStop send:
        // Falls back to the current account target when the session has already gone, so a stop
        // can still be sent.
        var place = _book.Session?.Target ?? Target;
        if (place is not null)
        {
          await PaBoardCommands.ControlAsync(send.MonitorId, null,
            _hub.PbxBoard(place.OwnerId, place.LocationId),
            () => api.BoardMonitorControlAsync(place.OwnerId, place.LocationId,
              send.MonitorId, null));
        }
        break;
      case MonitorEffect.HangUp send:
        // Hangup and relabel do nothing when no engine is present.
        _hub.Host.Engine?.Hangup(send.SipCallId);
        break;
      case MonitorEffect.Relabel send:
        _hub.Host.Engine?.RelabelMonitor(send.SipCallId, send.Mode);
        Publish();
        break;
    }
  }
}
