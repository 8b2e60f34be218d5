/*
 * Keeps one ring-tracking loop per window and folds everything it hears into a single RingBoard
 * that child blocks read. Inputs are shell data, the phone engine's calls, SIP line states and PBX
 * ring snapshots, which arrive either as SIP messages or as ring.snapshot pushes. A one-second
 * tick checks ghost calls, drops stale ringing calls, re-tracks own calls and raises Changed. A
 * separate poll timer fetches the directory only when a call rings, an answer is awaited or a
 * strip is visible, and never while the PBX reports itself healthy. Start and Stop follow the
 * shell's Loaded and Unloaded events and subscribe and unsubscribe the same handlers.
 */
using System.Runtime.CompilerServices;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Ring;
using VelreVan.Ring.Signals;
using VelreVan.UiModel;
using Garvora.Voip;
using VelreVan.Strings;
using System.Windows;
using System.Windows.Threading;

namespace VelreVan.Ui.Ring;

/// <summary>Контур на одно окно: опрос справочника, «кто звонит», сверка вызовов. Дочерние
/// блоки не опрашивают сервер всяк сам и не спрашивают SIP: что знает хаб — есть и у них.</summary>
internal sealed class RingHub
{
    /// <summary>
    /// Keyed weakly by shell, so this static table does not keep a window or its hub alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, RingHub> All = new();

    private readonly PhoneShell _shell;
    private readonly DispatcherTimer _poll = new();
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Call id to the Board.Now value when it was first seen ringing; OnEngine fills and prunes it,
    /// and a non-empty map makes polling faster.
    /// </summary>
    private readonly Dictionary<string, long> _ringSince = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of talking calls that already got their delayed three-second recheck, so each call gets
    /// it once.
    /// </summary>
    private readonly HashSet<string> _probed = new(StringComparer.Ordinal);
    /// <summary>
    /// Owners of currently visible strips; ApplyPoll only asks whether any exist.
    /// </summary>
    private readonly HashSet<object> _strips = new();
    private readonly SipLines _lines = new();
    private readonly StaleRingWatch _stale = new(3000);
    /// <summary>
    /// Last cloud directory instance pushed to the board, compared by reference so the same object
    /// is not applied twice.
    /// </summary>
    private PhoneDirectory? _seen;
    private PhoneEngine? _engine;
    /// <summary>
    /// Count of outstanding AwaitAnswer handles; Release decrements it and clamps at zero.
    /// </summary>
    private int _answerWaits;
    /// <summary>
    /// Set during a fetch so ticks, probes and AwaitAnswer cannot start a second overlapping
    /// RefreshAsync.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Board.Now of the last fetch start; ApplyPoll uses it to decide whether to fetch right away.
    /// </summary>
    private long _lastFetchAt;
    private bool _started;
    /// <summary>
    /// Only the first accepted PBX snapshot is logged, whichever of the two channels delivers it.
    /// </summary>
    private bool _pbxRingSeen;

    private RingHub(PhoneShell shell)
    {
        _shell = shell;
        Board = new RingBoard(null, new RingLabels(e => PhoneStrings.RingWhoExt(e), (n, e) => PhoneStrings.RingWhoNameExt(n, e)));
        _poll.Tick += (_, _) => _ = RefreshAsync();
        // Order matters: ghost and stale checks may drop calls before TrackSipRing reads
        // engine.Calls, and Changed fires last so blocks see the result.
        _tick.Tick += (_, _) => { CheckGhost(); CheckStale(); TrackSipRing(); Changed?.Invoke(); };
        shell.Loaded += (_, _) => Start();
        shell.Unloaded += (_, _) => Stop();
        // The window may already be loaded when the hub is created; Start is idempotent, so a
        // later Loaded does no harm.
        if (shell.IsLoaded) Start();
    }

    /// <summary>Один хаб на окно: панель и сетка читают из него, а не держат свой контур.</summary>
    public static RingHub Of(PhoneShell shell) => All.GetValue(shell, static s => new RingHub(s));

    /// <summary>Активный хаб — для слоёв приложения, которым не по рангу бегать к окну.
    /// <c>null</c>, пока окна нет.</summary>
    public static RingHub? Current { get; private set; }

    public RingBoard Board { get; }

    public PhoneShell Shell => _shell;

    /// <summary>Настройки блока — из префов окна.</summary>
    public PhoneUiPrefs View => _shell.View;

    /// <summary>Доску перекрасили — блоки подтягивают своё.</summary>
    public event Action? Changed;

    /// <summary>SIP-подписки изменились — перекрасить доску и отдать блокам.</summary>
    public event Action? LinesChanged;

    /// <summary>Справочник поверх облачного: свои «на месте» — от SIP.</summary>
    public (PhoneDirectory? Dir, bool Fresh) DirectoryView()
    {
        // Without a cloud directory there is nothing to overlay, so the result is (null, false);
        // otherwise SIP line states are laid over it.
        var cloud = _shell.Data.Directory;
        if (cloud is null) return (null, false);
        var fresh = SipPresence.CloudFresh(_shell.Data.CloudDirectory, _shell.Data.DirectoryNote, Board.Now);
        return SipPresence.Overlay(cloud, fresh, _lines.States);
    }

    /// <summary>Звонит ли вызов ещё; без движка считаем, что да.</summary>
    public bool IsRinging(string callId)
        => _engine is null || _engine.Calls.Any(c => c.Id == callId && c.IsRinging);

    /// <summary>С какого момента вызов звонит у нас — для надоедания кнопке.</summary>
    public long? RingingSince(string callId)
        => _ringSince.TryGetValue(callId, out var t) ? t : (long?)null;

    /// <summary>Полоска на экране (или нет) — опрос поднимается только там, где есть на что
    /// отвечать.</summary>
    public void SetStripVisible(object owner, bool visible)
    {
        // Add and Remove report whether the set changed, so repeated calls with the same
        // visibility do not re-evaluate polling.
        var changed = visible ? _strips.Add(owner) : _strips.Remove(owner);
        if (changed) ApplyPoll();
    }

    /// <summary>Принимающая сторона ждёт ответа: пока ручка не снята, опрос идёт чаще;
    /// <c>Dispose</c> её снимает.</summary>
    public IDisposable AwaitAnswer()
    {
        // The count is raised before ApplyPoll so the faster interval applies, then one fetch
        // starts immediately.
        _answerWaits++;
        ApplyPoll();
        _ = RefreshAsync();
        return new Release(this);
    }

    private sealed class Release(RingHub hub) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            // A second Dispose is a no-op, so one handle cannot lower the count twice.
            if (_done) return;
            _done = true;
            hub._answerWaits = Math.Max(0, hub._answerWaits - 1);
            hub.ApplyPoll();
        }
    }

    /// <summary>Экран с плитками вызовов; <paramref name="focusKey"/> — на какой встать.</summary>
    public void OpenSheet(string? focusKey, bool mineOnly) => RingGridSheet.Show(this, focusKey, mineOnly);

    private void Start()
    {
        if (_started) return;
        _started = true;
        // Current points at the most recently started hub.
        Current = this;
        _shell.Data.Changed += OnData;
        // The engine is captured once per Start; with none, IsRinging answers true and the
        // engine-driven checks do nothing.
        _engine = _shell.Host.Engine;
        if (_engine is not null)
        {
            _engine.Changed += OnEngine;
            _engine.LineStateChanged += OnLine;
            _engine.PbxRingingMessage += OnPbxRinging;
        }
        _shell.Host.PaData.RingFrame += OnPaRing;
        _tick.Start();
        // Pulls current data and calls at once instead of waiting for the first events.
        OnData();
        OnEngine();
    }

    private void Stop()
    {
        if (!_started) return;
        _started = false;
        // Another window may have started later and taken Current; only clear it if it is still
        // this hub.
        if (ReferenceEquals(Current, this)) Current = null;
        _shell.Data.Changed -= OnData;
        if (_engine is not null)
        {
            _engine.Changed -= OnEngine;
            _engine.LineStateChanged -= OnLine;
            _engine.PbxRingingMessage -= OnPbxRinging;
            // An empty list tells the engine to stop watching every SIP line.
            _engine.WatchLines([]);
        }
        _shell.Host.PaData.RingFrame -= OnPaRing;
        _engine = null;
        _lines.Clear();
        _poll.Stop();
        _tick.Stop();
        Board.Reset();
        // Cleared so the next Start reapplies the cloud directory to the reset board.
        _seen = null;
    }

    private void OnData()
    {
        // Own extension comes from shell data first, falling back to the connector account.
        Board.MyExtensionHint = _shell.Data.Extension?.Extension ?? _shell.Host.Connector.Account?.Extension;
        Board.LocationId = _shell.Host.Connector.Account?.LocationId;
        var cloud = _shell.Data.CloudDirectory;
        if (cloud is not null && !ReferenceEquals(cloud, _seen))
        {
            _seen = cloud;
            Board.Apply(cloud);
            Changed?.Invoke();
        }
        var dir = _shell.Data.Directory;
        if (dir is not null) WatchPeople(dir);
    }

    private void WatchPeople(PhoneDirectory dir)
    {
        // Only other people with a non-blank extension are watched; own entries and non-person
        // items are skipped.
        var exts = dir.Items.Where(e => e is { Kind: "person", Me: false } && !string.IsNullOrWhiteSpace(e.Extension))
            .Select(e => e.Extension);
        // When Watch reports no change, the engine subscription, board and listeners are left as
        // they are.
        if (!_lines.Watch(exts)) return;
        _engine?.WatchLines(_lines.Watched);
        Board.ApplySip(_lines.States);
        LinesChanged?.Invoke();
    }

    private void OnLine(Garvora.Voip.SipUaEvent.LineState e)
    {
        // Events after Stop, or ones the line table does not accept, change nothing.
        if (!_started || !_lines.Apply(e, Board.Now)) return;
        if (e.State == "unsupported")
            _shell.Host.Log.Info("ring", $"статус {e.Target} с АТС по SIP ({e.Event}) недоступен — только облако");
        Board.ApplySip(_lines.States);
        TrackSipRing();
        LinesChanged?.Invoke();
        Changed?.Invoke();
    }

    private void OnPbxRinging(string body)
    {
        if (!_started) return;
        // A null parse means an unreadable body; only its length is logged.
        var ringing = PhoneJson.PbxRinging(body);
        if (ringing is null)
        {
            _shell.Host.Log.Warn("ring", $"блоки «Звонит у…» с АТС: тело не разобрано ({body.Length} симв.)");
            return;
        }
        // When the board does not accept the snapshot, nothing is redrawn.
        if (!Board.ApplyPbxRinging(ringing)) return;
        if (!_pbxRingSeen)
        {
            _pbxRingSeen = true;
            _shell.Host.Log.Info("ring", $"блоки «Звонит у…» идут прямо с АТС по SIP (rev {ringing.Rev?.ToString() ?? "-"}, блоков {ringing.Ringing.Count})");
        }
        Changed?.Invoke();
    }

    /// <summary>Блоки с АТС темой <c>ring.snapshot</c> — приходят не с UI-потока.</summary>
    private void OnPaRing(PhonePbxRinging push)
        => _shell.Dispatcher.BeginInvoke(() =>
        {
            // Runs later on the UI thread, so the hub may have stopped in between; checked again
            // here.
            if (!_started || !Board.ApplyPbxRinging(push)) return;
            if (!_pbxRingSeen)
            {
                _pbxRingSeen = true;
                _shell.Host.Log.Info("ring", $"блоки «Звонит у…» идут с АТС темой ring.snapshot (rev {push.Rev?.ToString() ?? "-"}, блоков {push.Ringing.Count})");
            }
            Changed?.Invoke();
        });

    /// <summary>Свои вызовы — на доску: что звонит у нас и из какой группы.</summary>
    private void TrackSipRing()
    {
        // Local copy so the Recent lookup below keeps using the engine seen at entry.
        var engine = _engine;
        if (engine is null) return;
        Board.TrackCalls(
            engine.Calls,
            id => engine.Recent.FirstOrDefault(c => c.Id == id),
            GroupOf);
    }

    /// <summary>
    /// A ring group is returned only when the call carries a group key and the current ring config
    /// maps it to a non-blank name; otherwise null.
    /// </summary>
    private PhoneRingGroup? GroupOf(PhoneCallView c)
        => c.Ring?.Group is { } key && _shell.Host.Rings.Current?.GroupNamesOrEmpty.GetValueOrDefault(key) is { Length: > 0 } name
            && !string.IsNullOrWhiteSpace(name)
            ? new PhoneRingGroup(key, name, false) : null;

    /// <summary>Тик: зависшие вызовы, у которых CANCEL не пришёл, — снять с экрана.</summary>
    private void CheckStale()
    {
        var engine = _engine;
        if (engine is null) return;
        // Only ringing calls with a recorded start; the ContainsKey filter makes the indexer
        // lookup safe.
        var rings = engine.Calls.Where(c => c.IsRinging && _ringSince.ContainsKey(c.Id))
            .Select(c => (c.Id, c.RingKey, _ringSince[c.Id])).ToList();
        // StaleRingWatch decides which calls are stale; a line is logged only when the engine
        // actually drops the call.
        foreach (var s in _stale.Step(rings, Board))
            if (engine.DropStaleRinging(s.CallId, s.Reason))
                _shell.Host.Log.Info("ring", "снят по доске: " + s.Why + " — CANCEL не пришёл");
    }

    private void OnEngine()
    {
        var calls = _engine?.Calls ?? [];
        var now = Board.Now;
        // TryAdd keeps the first time: a call first seen ringing at 1000 still reads 1000 on later
        // updates.
        foreach (var c in calls.Where(c => c.IsRinging)) _ringSince.TryAdd(c.Id, now);
        // Removed once the call is gone or stops ringing; ToList avoids changing the dictionary
        // while enumerating it.
        foreach (var gone in _ringSince.Keys.Where(id => calls.All(c => c.Id != id || !c.IsRinging)).ToList()) _ringSince.Remove(gone);
        // Add returns true only the first time, so each talking call schedules one probe.
        foreach (var c in calls.Where(c => c.IsTalking && _probed.Add(c.Id)))
        {
            // Разговор начался — через 3 с сверить облако ещё раз: первый GET мог прийти раньше.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3000) };
            t.Tick += (_, _) => { t.Stop(); _ = RefreshAsync(); };
            t.Start();
        }
        // Ids of vanished calls are dropped so the set does not grow; a call still talking keeps
        // its id and is not probed again.
        _probed.RemoveWhere(id => calls.All(c => c.Id != id));
        TrackSipRing();
        ApplyPoll();
        Changed?.Invoke();
    }

    private void ApplyPoll()
    {
        if (!_started) return;
        // The strip counts as shown only if some strip is visible and the RingNow element is
        // enabled in view prefs.
        var shown = _strips.Count > 0 && View.Visible(PhoneUiElement.RingNow, true, true);
        var ms = RingPoll.IntervalMs(_ringSince.Count > 0, _answerWaits > 0, shown);
        // Ждать нечего — таймер не поднимается вовсе.
        if (ms >= 10000) { _poll.Stop(); return; }
        var was = _poll.IsEnabled;
        if (_poll.Interval != TimeSpan.FromMilliseconds(ms)) _poll.Interval = TimeSpan.FromMilliseconds(ms);
        // Already running: only the interval was updated, with no extra fetch.
        if (was) return;
        _poll.Start();
        // On a fresh start, fetch at once if the last fetch is at least one interval old; with ms
        // 2000 and a gap of 5000, a fetch starts now instead of on the first tick.
        if (Board.Now - _lastFetchAt >= ms) _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Skipped while a fetch is in flight, after Stop, or without an account.
        if (_busy || !_started) return;
        if (_shell.Host.Connector.Account is not { } acct) return;
        if (_shell.Host.PaData.State.PbxHealthy) return; // АТС сама шлёт блоки — опрос не нужен
        _busy = true;
        // Stamped before the await, so ApplyPoll sees the fetch as recent while it runs.
        _lastFetchAt = Board.Now;
        try
        {
            var dir = await _shell.Host.Api.MyDirectoryAsync(acct.OwnerId, acct.LocationId, default);
            // The window may have unloaded during the request; the result is then discarded.
            if (!_started) return;
            Board.Apply(dir);
            Changed?.Invoke();
        }
        catch (PhoneApiException ex) { _shell.Host.Log.Warn("ring", $"справочник: {ex.Status} {ex.Code}"); }
        finally { _busy = false; }
    }

    private void CheckGhost()
    {
        var mine = Board.MyCalls;
        // hasTalking is true only when the board has loaded own calls and one of them is in the
        // talking state.
        _engine?.CheckGhost(loaded: mine is not null, hasTalking: mine?.Any(c => c.State == "talking") == true);
    }
}
