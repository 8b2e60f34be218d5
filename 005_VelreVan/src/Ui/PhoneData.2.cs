using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Cache;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Home;
using VelreVan.Offline;
using VelreVan.Ring;

namespace VelreVan.Ui;

/// <summary>Read-through data for the phone tab: memory copy first, then revalidation; directory, call log and presence all live here. State only; the view renders.</summary>
public sealed class PhoneData
{
  private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
  private readonly PhoneHost _host;
  private readonly DispatcherTimer
    _fast = new() { Interval = TimeSpan.FromSeconds(10) },
    _slow = new() { Interval = TimeSpan.FromSeconds(30) },
    // Runs only while there is something to send.
    _retry = new() { Interval = TimeSpan.FromSeconds(15) },
    // Armed by NextDueAt: wakes when the earliest survived action comes ripe.
    _due = new();
  private bool _busyDir, _busyExt, _extAgain, _flushing;
  private PhoneMyExtension? _extension;
  // Composition cached per (PaData.Directory, cloud, fresh): the merge runs on every render, while its inputs change rarely.
  private (PaDirectoryView? Pa, PhoneDirectory? Cloud, bool Fresh, PhoneDirectory View, string Source) _composed;
  // Last auto-answer state seen, and when it changed.
  private (bool On, bool Armed)? _lastAnswer;
  private long _answerAtMs;
  private PresenceRow? _row;
  private long _rowPollAt;
  private string? _rowPollOp;
  private int _rowPollN;

  public string LogScope { get; private set; } = "mine";
  private List<PhonePbxLogEntry> _older = new();
  private readonly AaAbsentGate _aaGate = new(null);

  public PhoneData(PhoneHost host)
  {
    _host = host;
    _fast.Tick += async (_, _) => await RefreshDirectoryAsync();
    _slow.Tick += async (_, _) => await RefreshExtensionAsync();
    _retry.Tick += async (_, _) => await FlushWaitingAsync();
    _due.Tick += async (_, _) => { _due.Stop(); await FlushWaitingAsync(); };

    // Calllog store changed → repaint «Мои».
    host.Calllog.Changed += () => OnUi(OnCalllogChanged);
    // Book changed (sync merged or purged) → rebuild the view.
    host.PaData.Changed += () => OnUi(() => Changed?.Invoke());
    host.PaData.Purged += () => OnUi(OnDataPurged);
    host.Ops.Changed += v => OnUi(() =>
    {
      if (v.Self?.AaAbsent is { } ev) OnAaAbsent(ev);
      Changed?.Invoke();
    });
    host.Prefs.AutoAnswerChanged += () => OnUi(() => Changed?.Invoke());
    Changed += NotePresence;
    host.Availability.Changed += () => OnUi(OnWaitingChanged);
    host.Availability.Applied += applied => OnUi(() => RefreshExtensionAsync());
    host.Availability.Failed += (i, e) => OnUi(() =>
    {
      var field = i.Kind == AvailabilityKind.Pause ? PresenceField.Pause : PresenceField.Dnd;
      Row.OnQueueFailed(field, ReasonText(e), Retryable(e));
      LastError = $"{e.Status} {e.Code}"; AvailabilityFailed?.Invoke(e); Changed?.Invoke();
    });
    host.Actions.Queue.Changed += () => OnUi(OnWaitingChanged);
    host.Actions.Queue.RejectedRow += a =>
    {
      if (a.Kind is "caller.save" or "phonebook.number") OnUi(() => Attention.Notify(host, a));
    };
    host.Actions.CallbacksArrived += (list, raw) =>
    {
      if (Scope is var (u, l)) host.Cache.Put(PhoneCache.CallbacksKey(u, l), raw);
    };
    // Connectivity returned: surviving actions line up at once, not at the next poll.
    NetworkChange.NetworkAvailabilityChanged += (_, e) => { if (e.IsAvailable) OnUi(() => _ = FlushWaitingAsync(true)); };
    PeekCopies();
  }

  public event Action? Changed;

  public event Action<PhoneApiException>? AvailabilityFailed;
  public PhoneMyExtension? Extension { get => PaSelfProjection.Ext(_extension, _host.Ops.View); private set => _extension = value; }
  /// <summary>Unified directory: the PBX is primary while it is running; without it – the cloud copy kept as fallback.</summary>
  public PhoneDirectory? Directory => Composed().View;

  /// <summary>Where <see cref="Directory"/> comes from.</summary>
  public string? DirectorySource => Composed().Source;

  /// <summary>Фоллбэк телефонной книги: облачная копия.</summary>
  public PhoneDirectory? CloudDirectory { get; private set; }

  private (PhoneDirectory? View, string? Source) Composed()
  {
    var pa = _host.PaData.Directory;
    var cloud = CloudDirectory;
    var fresh = SipPresence.CloudFresh(cloud, DirectoryNote, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    // Reuses the cached merge only when both inputs are the same instances and freshness has not
    // flipped, so a replaced directory object forces a rebuild even if its content is equal.
    if (ReferenceEquals(_composed.Pa, pa) && ReferenceEquals(_composed.Cloud, cloud) && _composed.Fresh == fresh) return (_composed.View, _composed.Source);
    var (view, source) = SipPresence.PbxFirst(pa, cloud, fresh);
    _composed = (pa, cloud, fresh, view, source);
    return (view, source);
  }
  public PhonePbxLogPage? Log { get; private set; }
  public bool Offline { get; private set; }
  public string? LastError { get; private set; }
  // Per-block freshness: does the user see the moment of the last PBX answer or a cache of no known age.
  public FreshnessNote? DirectoryNote { get; private set; }
  public FreshnessNote? LogNote { get; private set; }
  public FreshnessNote? ExtensionNote { get; private set; }
  /// <summary>True while «Мои» shows the local calllog store.</summary>
  public bool LogFromPbx { get; private set; }
  /// <summary>The user's actions that have not reached the PBX yet.</summary>
  public IReadOnlyList<PendingAction> Pending => _host.Actions.Mine;

  /// <summary>Staged availability changes for the current location.</summary>
  public IReadOnlyList<AvailabilityIntent> Waiting
    => Scope is var (_, loc)
      ? _host.Availability.Items.Where(i => i.LocationId == loc).ToList()
      : new List<AvailabilityIntent>();

  private (string, string)? Scope
    => _host.Connector.Account is { } a ? (a.OwnerId, a.LocationId) : null;

  public void Start()
  {
    _host.PaData.SetActive(true);
    _fast.Start();
    _slow.Start();
    FlushWaitingAsync(true);
    RefreshAllAsync();
  }

  public void Stop()
  {
    _host.PaData.SetActive(false);
    _fast.Stop();
    _slow.Stop();
  }

  public async Task RefreshAllAsync()
    => await Task.WhenAll(RefreshExtensionAsync(), RefreshDirectoryAsync(), RefreshLogAsync());

  public event Action<JsonObject>? AnswerChanged;

  public JsonObject? AnswerBlock()
  {
    var p = Presence;
    if (p is null) return null;
    return PresenceButtons.AnswerBlock(p, _answerAtMs > 0 ? _answerAtMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
  }

  /// <summary>Tracks the auto-answer state; every change after the first raises <see cref="AnswerChanged"/>.</summary>
  private void NotePresence()
  {
    var p = Presence;
    if (p is null) return;
    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    var now2 = PresenceButtons.View(p);
    var sig = (On: now2.AutoAnswerActive, Armed: p.AaArmed);
    var last = _lastAnswer;
    // Compares only On and Armed, so presence updates that leave auto-answer unchanged do not move
    // the change time.
    if (last.HasValue && last.Value.On == sig.On && last.Value.Armed == sig.Armed) return;
    // The first observation only records the baseline; raising AnswerChanged then would report a
    // change the user never made.
    var first = last is null;
    _lastAnswer = sig;
    // The change time feeds AnswerBlock, which falls back to the current time only while no change
    // has been seen yet.
    _answerAtMs = now;
    if (!first) { var b = AnswerBlock(); if (b is not null) AnswerChanged?.Invoke(b); }
  }

  /// <summary>The presence row, created on first use.</summary>
  public PresenceRow Row
  {
    get
    {
      if (_row is not null) return _row;
      // Created lazily so the port and the wake timer are wired once; the Tick handler is attached
      // here, so a second creation would double it.
      _row = new PresenceRow(new RowPort(this));
      _row.Changed += () => OnUi(() => Changed?.Invoke());
      _rowWake.Tick += (_, _) => OnRowWake();
      return _row;
    }
  }

  private DispatcherTimer _rowWake = new();
  private const int RowWakeFloorMs = 50;

  /// <summary>The service-code path is requested from the page host.</summary>
  public Action<string>? ServiceDial { get; set; }

  /// <summary>Row input state; none when the account scope or the presence is unknown – the host leaves the row hidden.</summary>
  public PresentationInput? PresenceRowInput()
  {
    if (Scope is not var (u, loc) || Presence is not { } p) return null;
    var e = Extension;
    var pause = e?.SelfPause; var dnd = e?.DndControl;
    bool? onSite = pause is { Supported: true } ? !pause.Paused : null;
    // Unknown extension gives null, not false; the dnd control takes priority over the plain Dnd
    // flag when present.
    bool? viaAr = e is null ? null : dnd is not null ? dnd.On : e.Dnd;
    var watch = _host.Ops.View;
    var facts = new PresenceFacts(
      onSite, viaAr, pause?.Pending == true, dnd?.Pending == true,
      Offline && !watch.Live && e is not null,
      ExtensionNote?.AtMs is { } at ? LocalTime(at) : null, false);
    var cap = new PresenceCapabilities(pause?.Supported ?? true, dnd?.Supported ?? true, true,
      _host.Engine?.Calls.Count > 0 ? PresenceServiceCall.Possible : PresenceServiceCall.NeedsNative);
    var q = Row.Update(
      $"{u}/{loc}", facts, p.AaArmed, PresenceButtons.View(p).AutoAnswerActive, cap,
      ExecOf(AvailabilityKind.Pause, "self:pause", pause?.Pending == true),
      ExecOf(AvailabilityKind.Dnd, "self:dnd", dnd?.Pending == true), p.Allowed);
    ScheduleRowWake();
    return q;
  }

  /// <summary>Waiting changes that the row's current operation does not already show as a waiting step.</summary>
  public IReadOnlyList<AvailabilityIntent> WaitingOutsideRow()
  {
    var op = _row?.Operation;
    // An intent is hidden when a waiting step targets the same field and value; for pause the
    // step's To is inverted, since the step speaks of being on site and the intent speaks of being
    // paused.
    return Waiting.Where(i =>
      op is null || !op.Steps.Any(s =>
        s.State == PresenceStepState.Waiting
        && (s.Field == PresenceField.Pause) == (i.Kind == AvailabilityKind.Pause)
        && (s.Field == PresenceField.Pause ? !s.To : s.To) == i.On))
      .ToList();
  }

  private PresenceExec ExecOf(AvailabilityKind kind, string key, bool legacyPending)
  {
    // The staged switch outranks the operation's map.
    if (Scope is var (_, loc) && _host.Availability.Of(kind, loc) is { } staged)
      return new PresenceExec(staged.NeedsConfirm ? PresenceExecKind.NeedsConfirm : PresenceExecKind.Staged, null, false);
    // The operation map is consulted only when nothing is staged for this location; phases not
    // listed fall through to the legacy flag.
    if (_host.Ops.View.IntentMap.TryGetValue(key, out var it)) switch (it.Phase)
    {
      case PaOpPhase.Queued or PaOpPhase.Sent: return new(PresenceExecKind.Pending, null, false);
      case PaOpPhase.Caveated: return new(PresenceExecKind.MaybeDone, null, false);
      case PaOpPhase.Unknown: return new(PresenceExecKind.Unknown, null, false);
      case PaOpPhase.Failed:
        var r0 = new PaOpResult(PaOpPhase.Failed, it.Path, it.Code);
        return new(PresenceExecKind.Failed, ReasonText(r0), RetryableCode(it.Code));
    }
    return legacyPending ? new(PresenceExecKind.Pending, null, false) : PresenceExec.None;
  }

  private static string LocalTime(long atMs)
    => DateTimeOffset.FromUnixTimeMilliseconds(atMs).ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);

  private void ScheduleRowWake()
  {
    if (_row is null) return;
    // Polling restarts at step zero only when a new operation begins awaiting facts, so repeated
    // renders do not reset the back-off.
    if (_row.AwaitingFacts) { var op = _row.Operation?.Id; if (op != null && op != _rowPollOp) { _rowPollOp = op; _rowPollN = 1; _rowPollAt = _row.NowMs + PresencePath.FactPollDelayMs(0); } }
    var next = _row.NextWakeMs();
    // No live PBX view: poll for the facts as well.
    if (_row.AwaitingFacts && !_host.Ops.View.Live)
      next = Math.Min(next ?? long.MaxValue, Math.Max(500, _rowPollAt - _row.NowMs));
    if (next is not { } nn) { _rowWake.Stop(); return; }
    // The wake delay is kept between 50 ms and 60 s; for example, a 10 ms wake becomes 50 ms and a
    // 90 s wake becomes 60 s.
    var d = TimeSpan.FromMilliseconds(Math.Clamp(nn, RowWakeFloorMs, 60_000));
    // An armed tick earlier than the new point stays — it re-checks and reschedules.
    if (_rowWake.IsEnabled && _rowWake.Interval <= d) return;
    _rowWake.Stop(); _rowWake.Interval = d; _rowWake.Start();
  }

  private void OnRowWake()
  {
    _rowWake.Stop();
    var row = _row;
    if (row is not null && row.AwaitingFacts && !_host.Ops.View.Live && row.NowMs >= _rowPollAt)
    { _rowPollAt = row.NowMs + PresencePath.FactPollDelayMs(_rowPollN++); RefreshExtensionAsync(); }
    Changed?.Invoke();
  }

  private static bool RetryableCode(string? code)
    => code is "rate_limited" or "unavailable" or "deadline_expired" or "lease_expired" or "storage_full";

  private static bool Retryable(PhoneApiException e)
    => e.Status is >= 500 or 0 or 408 or 429;

  private static string ReasonText(PhoneApiException e)
  {
    if (PresenceButtons.IsNotAllowed(e.Code, null)) return Strings.PhoneStrings.AaDisabledByAdminHint;
    if (e.Code == "dnd_unsupported") return Strings.PhoneStrings.DndUnavailable;
    // An empty code falls back to the numeric status so the message always carries some cause.
    return Strings.PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? e.Code : e.Status.ToString());
  }

  private static string ReasonText(PaOpResult r)
    => PresenceButtons.IsNotAllowed(r.Code, r.Detail)
      ? Strings.PhoneStrings.AaDisabledByAdminHint
      : CallFeaturesHub.T(PhoneText.Of(r.StringKey ?? "PaReasonNeedsPbx"));

  private sealed class RowPort(PhoneData d) : IPresenceRowPort
  {
    public async Task<PresenceSendResult> SendAsync(PresenceRequest q)
    {
      try
      {
        if (q.OnSiteSet)
        {
          var pause = await d.SetPauseAsync(!q.To);
          // Null from SetPauseAsync means the change was staged or there was no account, and the
          // row reports it as a network outcome.
          return new(pause is null ? PresenceSendOutcome.Network : pause.Pending ? PresenceSendOutcome.Recorded : PresenceSendOutcome.Applied);
        }
        if (q.ViaServiceCall)
        {
          var dial = d.ServiceDial;
          if (dial is null) return new(PresenceSendOutcome.Rejected, null, false, Strings.PhoneStrings.AaStatusAfterCall);
          // Resetting the poll point makes the next row wake fetch facts at once, because a
          // dialled code gives no direct result.
          dial(q.To ? "*78" : "*79"); d._rowPollAt = 0;
          return new(PresenceSendOutcome.Recorded);
        }
        var dnd = await d.SetDndAsync(q.To);
        return new(dnd is null ? PresenceSendOutcome.Network : dnd.Pending ? PresenceSendOutcome.Recorded : PresenceSendOutcome.Applied);
      }
      catch (PaOpException x)
      {
        return x.Result.Phase == PaOpPhase.Unknown ? new(PresenceSendOutcome.Unknown, x.Result.OpId)
          : x.Result.Phase == PaOpPhase.Caveated ? new(PresenceSendOutcome.MaybeApplied, x.Result.OpId)
          : new(PresenceSendOutcome.Rejected, x.Result.OpId, RetryableCode(x.Result.Code), ReasonText(x.Result));
      }
      catch (PhoneApiException h) when (!h.Offline)
      { return new(PresenceSendOutcome.Rejected, null, Retryable(h), ReasonText(h)); }
    }

    public void Enqueue(PresenceRequest q)
    {
      if (d.Scope is not var (u, loc)) return;
      var ext = d.Extension;
      var kind = q.OnSiteSet ? AvailabilityKind.Pause : AvailabilityKind.Dnd;
      // The row speaks of being on site, while the intent stores paused, hence the negation for
      // pause.
      var to = q.OnSiteSet ? !q.To : q.To;
      var fact = q.OnSiteSet
        ? ext?.SelfPause?.Paused
        : ext?.DndControl?.On ?? ext?.Dnd;
      d._host.Availability.Put(new AvailabilityIntent(kind, to,
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), u, loc), fact);
    }

    public void Dequeue(PresenceRequest q)
    {
      if (d.Scope is not var (_, loc)) return;
      var kind = q.OnSiteSet ? AvailabilityKind.Pause : AvailabilityKind.Dnd;
      if (d._host.Availability.Of(kind, loc) is { } staged
        && staged.On == (q.OnSiteSet ? !q.To : q.To)) d._host.Availability.Cancel(staged);
    }

    public async Task CheckAsync(PresenceRequest q)
    {
      if (q.ViaServiceCall) return;
      var key = q.OnSiteSet ? "self:pause" : "self:dnd";
      // A re-check runs only for a caveated operation with a known id; in any other phase the
      // outcome is already settled.
      if (!d._host.Ops.View.IntentMap.TryGetValue(key, out var it) || it.Phase != PaOpPhase.Caveated || it.Id.Length == 0) return;
      try { await d._host.Ops.RunAsync(q.OnSiteSet ? PaOpRequest.Pause(!q.To) : PaOpRequest.Dnd(q.To)); }
      catch (Exception e) when (e is not OutOfMemoryException)
      { CoreLogExtensions.Warn(d._host.Log, "presence", $"проверка итога: {e.GetType().Name}"); }
    }

    public Task RefreshAsync() => d.RefreshExtensionAsync();

    public void WriteAutoAnswer(bool armed) => d._host.Prefs.AutoAnswer = d._host.Prefs.AutoAnswer with { Mode = armed ? AutoAnswerMode.OnExternal : AutoAnswerMode.Off };
  }
  /// <summary>
  /// A staged change for the current location outranks the reported state; an unknown pause reads
  /// as not paused.
  /// </summary>
  public bool EffectivePaused => Scope is var (_, loc) && _host.Availability.Of(AvailabilityKind.Pause, loc)?.On is { } staged ? staged : Extension?.SelfPause?.Paused == true;
  public bool EffectiveDnd => Scope is var (_, loc) && _host.Availability.Of(AvailabilityKind.Dnd, loc)?.On is { } staged ? staged : Extension?.DndControl?.On ?? Extension?.Dnd == true;

  /// <summary>Returns null when there is no account or the change was staged for later.</summary>
  public async Task<PhoneSelfPause?> SetPauseAsync(bool paused)
  {
    if (Scope is not var (u, loc)) return null;
    var fact = Extension?.SelfPause?.Paused;
    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // A previously recorded unresolved intention collapses to the final choice before waiting for a connection.
    var held = _host.Availability.Of(AvailabilityKind.Pause, loc);
    // While a change is already held, new choices overwrite it instead of reaching the PBX, so
    // only the final choice is sent; confirmation is cleared because the user just chose.
    if (held is not null) { _host.Availability.Put(held with { On = paused, At = now, NeedsConfirm = false }, fact); return null; }

    var r = await _host.Ops.RunAsync(PaOpRequest.Pause(paused));
    if (r.Offline)
    {
      _host.Availability.Put(new AvailabilityIntent(AvailabilityKind.Pause, paused, now, u, loc), fact);
      return null;
    }
    // Failed is final: the cause is raised as an exception.
    if (PaOpException.Of(r) is { } blocked) throw blocked;
    // The reported state wins; otherwise the requested pause is taken as the effect.
    if (r.Cloud?.Body is { ValueKind: JsonValueKind.Object } o && _extension is { } cur)
      _extension = cur with { SelfPause = o.TryGetProperty("selfPause", out var sp)
        ? PhoneJson.SelfPause(sp)
        : new PhoneSelfPause(paused, null, null, 0, true, true) };
    Changed?.Invoke();
    // Without a cached extension the result is synthesised; it counts as pending unless the
    // operation finished as Done.
    return Extension?.SelfPause ?? new(paused, null, null, 0, r.Phase != PaOpPhase.Done, true);
  }

  public async Task<PhoneDndControl?> SetDndAsync(bool on)
  {
    if (Scope is not var (u, loc)) return null;
    var fact = Extension?.DndControl?.On ?? Extension?.Dnd;
    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    var held = _host.Availability.Of(AvailabilityKind.Dnd, loc);
    if (held is not null) { _host.Availability.Put(held with { On = on, At = now, NeedsConfirm = false }, fact); return null; }
    var r = await _host.Ops.RunAsync(PaOpRequest.Dnd(on));
    if (r.Offline)
    { _host.Availability.Put(new AvailabilityIntent(AvailabilityKind.Dnd, on, now, u, loc), fact); return null; }
    if (PaOpException.Of(r) is { } blocked) throw blocked;
    if (r.Cloud?.Body is { ValueKind: JsonValueKind.Object } o && _extension is { } cur)
    {
      // With no dndControl in the reply, the control is built as pending, with the requested state
      // as its target.
      var ctl = o.TryGetProperty("dndControl", out var c) ? PhoneJson.DndControl(c) : new PhoneDndControl(!on, on, null, true, true);
      // The plain Dnd flag follows the control only once the control is no longer pending.
      _extension = cur with { DndControl = ctl, Dnd = ctl.Pending ? cur.Dnd : ctl.On };
    }
    Changed?.Invoke();
    return Extension?.DndControl ?? new(on, null, null, r.Phase != PaOpPhase.Done, true);
  }

  /// <summary>
  /// Current presence: staged changes first, then the extension's reported state; an unknown switch stays unknown.
  /// </summary>
  public PresenceState? Presence
  {
    get
    {
      if (Scope is not var (u, loc)) return null;
      var e = Extension;
      var pause = e?.SelfPause;
      var dnd = e?.DndControl;
      bool? arState = _host.Availability.Of(AvailabilityKind.Pause, loc) is { } ap
        ? !ap.On : pause is { Supported: true } ? !pause.Paused : null;
      bool? setState = _host.Availability.Of(AvailabilityKind.Dnd, loc) is { } ad
        ? ad.On : dnd?.On ?? e?.Dnd;
      var auto = _host.Prefs.AutoAnswer.Mode == AutoAnswerMode.OnExternal;
      return new PresenceState(arState, setState,
        auto, pause?.Supported ?? true, dnd?.Supported ?? true,
        pause?.Pending == true, dnd?.Pending == true,
        e?.PresenceAllow);
    }
  }

  /// <summary>
  /// The last refused auto-answer shown to the user; <c>null</c> when none or dismissed.
  /// </summary>
  public AaAbsentEvent? AaAbsentShown { get; private set; }

  public void OnAaAbsent(AaAbsentEvent e)
  {
    // The gate drops duplicates and events that do not belong to current lines or that predate the
    // arming time.
    if (!_aaGate.Take(e, _host.Connector.Lines.Select(a => a.ConnectionId).ToList(), _host.Prefs.AutoAnswerArmedAtMs))
      return;
    _host.Log.Info("aa-absent", $"АТС вернула звонок {e.CallId}: {e.Route ?? "?"}/{e.Reason ?? "?"} — автоответ выключен");

    // Only the external-answer mode is switched off; other modes are left as they are.
    if (_host.Prefs.AutoAnswer.Mode == AutoAnswerMode.OnExternal)
      _host.Prefs.AutoAnswer = _host.Prefs.AutoAnswer with { Mode = AutoAnswerMode.Off };
    AaAbsentShown = e;
    Changed?.Invoke();
  }

  public void DismissAaAbsent() { AaAbsentShown = null; Changed?.Invoke(); }

  /// <summary>Drops one staged change without sending it.</summary>
  public void CancelWaiting(AvailabilityIntent i) => _host.Availability.Cancel(i);

  /// <summary>
  /// Acts on a staged change after reconnection: sends it through the availability queue, or deletes it without sending.
  /// </summary>
  public Task ConfirmWaitingAsync(AvailabilityIntent i, bool apply)
  {
    if (apply) return _host.Availability.ConfirmAsync(i);
    _host.Availability.Cancel(i);
    return Task.CompletedTask;
  }

  /// <summary>Sends the staged changes and the queued actions; <paramref name="force"/> sends all actions, not only the due ones.</summary>
  public async Task FlushWaitingAsync(bool force = false)
  {
    // Re-entry is dropped rather than queued; the finally block re-evaluates the timers, so later
    // work is picked up by them.
    if (_flushing) return;
    _flushing = true;
    try
    {
      await _host.Availability.FlushAsync();
      if (force) await _host.Actions.FlushAsync(); else await _host.Actions.FlushDueAsync();
    }
    catch (Exception ex) when (ex is not OutOfMemoryException) { CoreLogExtensions.Warn(_host.Log, "offline", $"досылка: {ex.GetType().Name}"); }
    finally { _flushing = false; OnWaitingChanged(); }
  }

  private void OnWaitingChanged()
  {
    // The retry timer ticks only while something is queued — otherwise it stays silent.
    var need = _host.Availability.Items.Any(i => !i.NeedsConfirm);
    if (need && !_retry.IsEnabled) _retry.Start();
    else if (!need && _retry.IsEnabled) _retry.Stop();
    ScheduleDue();
    Changed?.Invoke();
  }

  /// <summary>Arms the wake-up timer for the soonest due action; stops it when none is due.</summary>
  private void ScheduleDue()
  {
    if (_host.Actions.NextDueAt is not { } next) { _due.Stop(); return; }
    // The wake is kept between 1 s and 10 min, so an overdue action still waits one second and a
    // distant one is re-checked every ten minutes.
    var ms = Math.Clamp(next - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 1000, 600_000);
    _due.Stop(); _due.Interval = TimeSpan.FromMilliseconds(ms); _due.Start();
  }

  /// <summary>
  /// Caller card for a number; an empty card when there is no account.
  /// </summary>
  public Task<PhoneCallerCard> CallerCardAsync(string phone)
  {
    if (Scope is not var (u, loc))
      return Task.FromResult(new PhoneCallerCard(null, null, null, null, null, null, null, false, false));
    return _host.Api.CallerCardAsync(u, loc, phone);
  }

  public string? NameOf(string extension)
    => extension is null ? null : Directory?.Items.FirstOrDefault(i => i.Extension == extension)?.Name;

  /// <summary>Last stored copies – on open, before any request.</summary>
  private void PeekCopies()
  {
    if (Scope is not var (u, loc)) return;
    if (_host.Cache.Peek(PhoneCache.ExtensionKey(u, loc), PhoneJson.MyExtension) is var (ext, extEpoch))
    { Extension = ext; ExtensionNote = new FreshnessNote(FreshnessKind.Live, extEpoch); }
    if (_host.Cache.Peek(PhoneCache.DirectoryKey(u, loc), PhoneJson.Directory) is var (dir, dirEpoch))
    { CloudDirectory = dir; DirectoryNote = new FreshnessNote(FreshnessKind.Live, dirEpoch); }
    if (_host.Calllog.Ready()) ShowStore(null);
    else if (_host.Cache.Peek(PhoneCache.LogKey("mine", u, loc), PhoneJson.PbxLogPage) is var (log, logEpoch))
    { Log = log; LogNote = new FreshnessNote(FreshnessKind.Live, logEpoch); }
  }

  public async Task RefreshExtensionAsync()
  {
    if (Scope is not var (u, loc)) return;
    // A refresh requested while one is running is remembered and run once afterwards, so several
    // requests collapse into a single extra pass.
    if (_busyExt) { _extAgain = true; return; }
    _busyExt = true;
    try
    {
      var c = await _host.Cache.GetAsync(PhoneCache.ExtensionKey(u, loc), () => _host.Api.MyExtensionRawAsync(u, loc), PhoneJson.MyExtension);
      ExtensionNote = FreshnessNote.Of(c);
      // Success clears the offline flag and starts sending queued changes, since the exchange is
      // evidently reachable.
      if (c.Error is null) { Extension = c.Value; Ok(); FlushWaitingAsync(); }
      else { if (c.Value is not null || c.Forbidden) Extension = c.Value; Fail(c.Error); }
    }
    finally { _busyExt = false; }
    if (_extAgain) { _extAgain = false; await RefreshExtensionAsync(); }
  }

  public async Task RefreshDirectoryAsync()
  {
    // A concurrent directory refresh is dropped rather than repeated, unlike the extension
    // refresh.
    if (Scope is not var (u, loc) || _busyDir) return;
    // A healthy PBX snapshot is the source; the cloud request is only a fallback.
    if (_host.PaData.State.PbxHealthy) { await _host.PaData.RefreshAsync(); return; }
    _busyDir = true;
    try
    {
      var c = await _host.Cache.GetAsync(PhoneCache.DirectoryKey(u, loc), () => _host.Api.MyDirectoryRawAsync(u, loc), PhoneJson.Directory);
      DirectoryNote = FreshnessNote.Of(c);
      // A forbidden answer replaces the copy too.
      if (c.Value is not null || c.Forbidden) CloudDirectory = c.Value;
      if (c.Error is null) Ok();
      else Fail(c.Error);
    }
    finally { _busyDir = false; }
  }

  // ---------- call log ----------

  /// <summary>«Мои» is served from the calllog store when it is available; other filters read the cloud list through the cache.</summary>
  /// <param name="scope">null – keep the current filter.</param>
  public async Task RefreshLogAsync(string? scope = null)
  {
    if (Scope is not var (u, loc)) return;
    if (scope is not null) LogScope = scope;
    var want = LogScope;

    var push = _host.Calllog;
    if (want == "mine" && push.Hinted)
    {
      if (push.Ready()) ShowStore(LogNote?.AtMs); // instant display from the store
      var ok = await push.EnsureFreshAsync();
      // The filter may change during the await; a stale result must not overwrite the newer view.
      if (want != LogScope) return;
      if (ok) { ShowStore(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); Ok(); FlushWaitingAsync(); return; }
      CoreLogExtensions.Info(_host.Log, "calllog", $"«Мои» — из облака ({push.LastOutcome?.Failure ?? "нет книги"}) · {push.Stats.Snapshot()}");
    }

    LogFromPbx = false;
    push.Stats.CountCloud(want);
    var c = await _host.Cache.WatchAsync(PhoneCache.LogKey(want, u, loc),
      () => _host.Api.PbxLogListRawAsync(u, loc, want, 50),
      PhoneJson.PbxLogPage,
      copy =>
      {
        // applied only if the filter did not change while waiting for it.
        if (want != LogScope) return;
        // The cached copy must not replace a live page that has already been shown for the same
        // filter.
        if (Log?.Scope == want && LogNote?.Kind == FreshnessKind.Live) return;
        Log = copy.Value; LogNote = FreshnessNote.Of(copy); Changed?.Invoke();
      });
    if (want != LogScope) return;
    LogNote = FreshnessNote.Of(c);
    if (c.Value is not null || c.Forbidden) Log = c.Value;
    if (c.Error is null)
    {
      Ok();
      FlushWaitingAsync();
    }
    else Fail(c.Error);
  }

  /// <summary>Older log page — the same filter.</summary>
  public async Task MoreLogAsync()
  {
    if (Scope is not var (u, loc) || Log?.NextBefore is not { } before) return;
    try
    {
      var want = LogScope;
      _host.Calllog.Stats.CountCloud(want);
      var page = await _host.Api.PbxLogListAsync(u, loc, want, before, 50);
      // The filter may change or the log be cleared during the await; the older page then no longer fits.
      if (want != LogScope || Log is null) return;
      // Duplicates across pages are skipped by call id; seen.Add both tests and records each id.
      var seen = Log.Items.Select(i => i.CallId).ToHashSet(StringComparer.Ordinal);
      Log = page with { Items = Log.Items.Concat(page.Items.Where(i => seen.Add(i.CallId))).ToList(), Extensions = Log.Extensions ?? page.Extensions };
      // ShowStore rebuilds the list as store entries plus these older pages.
      if (LogFromPbx) { var book = _host.Calllog.Entries().Select(i => i.CallId).ToHashSet(StringComparer.Ordinal); _older = Log.Items.Where(i => !book.Contains(i.CallId)).ToList(); }
      Ok();
    }
    catch (PhoneApiException e) { Fail(e); }
  }

  /// <param name="fetchedAt">When the store was last confirmed fresh; null keeps the current note.</param>
  private void ShowStore(long? fetchedAt)
  {
    // Older pages collected under the cloud list are discarded when switching to the store.
    if (!LogFromPbx) _older = [];
    LogFromPbx = true;
    var book = _host.Calllog.Entries();
    var st = _host.Calllog.State();
    var seen = book.Select(i => i.CallId).ToHashSet(StringComparer.Ordinal);
    var merged = new List<PhonePbxLogEntry>(book);
    merged.AddRange(_older.Where(o => seen.Add(o.CallId)));
    // With no older pages, paging continues from the oldest store entry; otherwise it continues
    // from the last fetched cloud page.
    Log = new PhonePbxLogPage(merged, _older.Count == 0 ? PbxCalllogSync.CloudBefore(book.LastOrDefault()) : Log?.NextBefore, "mine",
      st?.Extensions, false, false, fetchedAt);
    LogNote = fetchedAt is { } a ? new FreshnessNote(FreshnessKind.Live, a) : LogNote;
    Changed?.Invoke();
  }

  private void OnDataPurged()
  {
    CloudDirectory = null; DirectoryNote = null;
    // A purge clears the log only for «Мои», because other filters are independent of the purged
    // book.
    if (LogScope == "mine")
    {
      Log = null; LogNote = null; LogFromPbx = false; _older = new();
    }
    Changed?.Invoke();
  }

  private void OnCalllogChanged()
  {
    if (LogScope != "mine" || !_host.Calllog.Ready()) return;
    ShowStore(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
  }

  private void OnUi(Action a)
  {
    // Events may arrive on other threads; the state is touched only on the UI dispatcher.
    if (_ui.CheckAccess()) a();
    else _ui.BeginInvoke(a);
  }

  private void Ok()
  {
    Offline = false;
    LastError = null;
    Changed?.Invoke();
  }

  private void Fail(PhoneApiException e)
  {
    Offline = e.Offline;
    LastError = e.Offline ? null : $"{e.Status} {e.Code}";
    CoreLogExtensions.Warn(_host.Log, "data", $"запрос: {e.Status} {e.Code}");
    Changed?.Invoke();
  }
}
