using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Ring;
using VelreVan.Ring.Signals;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.Voip;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace VelreVan.Ui.Ring;

/// <summary>
/// Один хаб на окно: один опрос на всю кампанию, один таймер, одна доска — каждая область рисует своё.
/// Блоки «Звонит у…» идут с АТС (по SIP и сокетом ПА); облако — страховка, пока ПА не отдаёт кадр.
/// Статус линий внутренних — прямо с АТС (LineState).
/// </summary>
internal sealed class RingHub
{
    /// <summary>
    /// The weak table ties the hub's lifetime to the shell, so Of returns the same hub for a window
    /// for as long as that window lives.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, RingHub> All = new();

    private readonly PhoneShell _shell;
    private readonly DispatcherTimer _poll = new();
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Dictionary<string, long> _ringSince = new(StringComparer.Ordinal);
    private readonly HashSet<string> _probed = new(StringComparer.Ordinal);
    private readonly HashSet<object> _strips = [];
    private readonly SipLines _lines = new();
    private readonly StaleRingWatch _stale = new(3000); // рвётся лишь возрастом по времени доски — дырявый RINGING (CANCEL пропал)
    private PhoneDirectory? _seen;
    private PhoneEngine? _engine;
    private int _answerWaits;
    private bool _busy;                   // справочник уже грузится
    private long _lastFetchAt;            // последний раз тянули — быстрый опрос ждать не даёт
    private bool _started;
    private bool _pbxRingSeen;            // первый приход блоков с АТС — один раз в лог
    private bool _pbxMineSeen;
    private bool _paHealthy;              // последний снимок PbxHealthy — ApplyPoll только при смене

    public static RingHub? Current { get; private set; }

    public static RingHub Of(PhoneShell shell) =>
        All.GetValue(shell, static s => new RingHub(s));

    private RingHub(PhoneShell shell)
    {
        _shell = shell;
        // Подписи «Звонит у…» — из PhoneStrings.
        Board = new RingBoard(
            null,
            new RingLabels(
                static ext => PhoneStrings.RingWhoExt(ext),
                static (n, ext) => PhoneStrings.RingWhoNameExt(n, ext)));

        _poll.Tick += (_, _) => _ = RefreshAsync();
        // SyncPa runs first so the ghost and stale checks see this second's PA state on the board.
        _tick.Tick += (_, _) => { SyncPa(); CheckGhost(); CheckStale(); TrackSipRing(); Changed?.Invoke(); };

        shell.Loaded += (_, _) => Start();
        shell.Unloaded += (_, _) => Stop();
        // If the shell is already loaded, Loaded will not fire again, so the hub starts now. Start
        // ignores repeat calls.
        if (shell.IsLoaded) { Start(); }
    }

    public RingBoard Board { get; }
    public event Action? Changed;
    public event Action? LinesChanged;

    public PhoneShell Shell => _shell;
    public PhoneUiPrefs View => _shell.View;

    /// <summary>
    /// Справочник со статусами внутренних: облако, пока оно свежее, поверх — линии с АТС по SIP.
    /// Всем, кто сидит в справочнике, — один результат.
    /// </summary>
    public (PhoneDirectory? Directory, bool CloudFresh) DirectoryView()
    {
        PhoneDirectory? cloud = _shell.Data.Directory;
        if (cloud is null) { return (null, false); }

        bool fresh = SipPresence.CloudFresh(_shell.Data.CloudDirectory, _shell.Data.DirectoryNote, Board.Now);
        return SipPresence.Overlay(cloud, fresh, _lines.States);
    }

    /// <summary>
    /// Звонок ещё ждёт ответа. Разговор и удержание — нет. Без движка звонков — true.
    /// </summary>
    public bool IsRinging(string callId) =>
        _engine is not { } e || e.Calls.Any(c => c.Id == callId && c.IsRinging);

    public long? RingingSince(string callId) =>
        _ringSince.TryGetValue(callId, out long t) ? t : null;

    public void SetStripVisible(object owner, bool visible)
    {
        // HashSet Add and Remove return false for a duplicate or an unknown owner, so polling is
        // recomputed only on a real change.
        if (visible ? _strips.Add(owner) : _strips.Remove(owner)) { ApplyPoll(); }
    }

    /// <summary>
    /// Нажали «Ответить» (в полосе или в полноэкранном сообщении) — держим быстрый
    /// цикл, пока попытка ответа идёт. Возвращает освободитель — вызывающий несёт
    /// его всю попытку ответа.
    /// </summary>
    public IDisposable AwaitAnswer()
    {
        // This is a counter, not a flag: overlapping answer attempts each hold one wait, and fast
        // polling lasts until the last Release.
        _answerWaits++;
        ApplyPoll();
        _ = RefreshAsync(); // свежий рисунок сразу
        return new Release(this);
    }

    private sealed class Release : IDisposable
    {
        private RingHub _hub;
        private bool _done;

        public Release(RingHub hub) => _hub = hub;

        public void Dispose()
        {
            // Dispose is idempotent, so a double dispose cannot take away another caller's wait.
            // Math.Max keeps the counter at zero or above.
            if (_done) { return; }
            _done = true;
            _hub._answerWaits = Math.Max(0, _hub._answerWaits - 1);
            _hub.ApplyPoll();
        }
    }

    /// <summary>Открывает единый большой грид «Звонит у…» с этим хабом.</summary>
    public void OpenSheet(string focusKey, bool mineOnly) =>
        RingGridSheet.Show(this, focusKey, mineOnly);

    private void Start()
    {
        if (_started) { return; }
        _started = true;
        Current = this;
        _shell.Data.Changed += OnData;
        _engine = _shell.Host.Engine;
        if (_engine is not null)
        {
            _engine.Changed += OnEngine;
            _engine.LineStateChanged += OnLine;
            _engine.PbxRingingMessage += OnPbxRinging;
        }
        // Блоки с сокета ПА переносятся в Dispatcher; состояние ПА синхронизирует тикер раз в секунду.
        _shell.Host.PaData.RingFrame += OnPaRing;
        _tick.Start();
        OnData();
        OnEngine();
    }

    private void Stop()
    {
        if (!_started) { return; }
        _started = false;
        // Another window's hub may already be Current. Only this hub's own reference is cleared.
        if (ReferenceEquals(Current, this)) { Current = null; }
        _shell.Data.Changed -= OnData;
        if (_engine is not null)
        {
            _engine.Changed -= OnEngine;
            _engine.LineStateChanged -= OnLine;
            _engine.PbxRingingMessage -= OnPbxRinging;
            // An empty list tells the engine to stop watching every line while the hub is stopped.
            _engine.WatchLines([]);
        }
        _shell.Host.PaData.RingFrame -= OnPaRing;
        _engine = null;
        _lines.Clear();
        _paHealthy = false;
        _poll.Stop();
        _tick.Stop();
        // _seen is cleared with the board, so after a restart the same directory instance is
        // applied again.
        Board.Reset();
        _seen = null;
    }

    private void OnData()
    {
        Board.MyExtensionHint = _shell.Data.Extension?.Extension
                                ?? _shell.Host.Connector.Account?.Extension;
        Board.LocationId = _shell.Host.Connector.Account?.LocationId;

        PhoneDirectory? dir = _shell.Data.CloudDirectory;
        // The directory is applied only when a new instance arrives. Repeated Data.Changed with
        // the same object does not redraw.
        if (dir is not null && !ReferenceEquals(dir, _seen))
        {
            _seen = dir;
            Board.Apply(dir);
            Changed?.Invoke();
        }

        if (_shell.Data.Directory is { } d) { WatchPeople(d); }
    }

    private void WatchPeople(PhoneDirectory dir)
    {
        IEnumerable<string> exts = dir.Items
            .Where(static e => e.Kind == "person" && !e.Me && !string.IsNullOrWhiteSpace(e.Extension))
            .Select(static e => e.Extension);
        if (!_lines.Watch(exts)) { return; } // тот же состав — АТС не трогаем

        _engine?.WatchLines(_lines.Watched);
        Board.ApplySip(_lines.States);
        LinesChanged?.Invoke();
    }

    private void OnLine(SipUaEvent.LineState e)
    {
        // Events arriving after Stop are ignored. Apply returning false means nothing changed, so
        // nothing is redrawn.
        if (!_started || !_lines.Apply(e, Board.Now)) { return; }
        if (e.State == "unsupported") { _shell.Host.Log.Info("ring", $"статус {e.Target} с АТС по SIP ({e.Event}) недоступен — только облако"); }
        Board.ApplySip(_lines.States);
        TrackSipRing();
        LinesChanged?.Invoke();
        Changed?.Invoke();
    }

    private void OnPbxRinging(string body)
    {
        if (!_started) { return; }

        PhonePbxRinging? push = PhoneJson.PbxRinging(body);
        if (push is null) { _shell.Host.Log.Warn("ring", $"блоки «Звонит у…» с АТС: тело не разобрано ({body.Length} симв.)"); return; }

        if (!Board.ApplyPbxRinging(push)) { return; } // rev не новее: Board уже держит этот или свежий рисунок
        if (!_pbxRingSeen) { _pbxRingSeen = true; _shell.Host.Log.Info("ring", $"блоки «Звонит у…» идут прямо с АТС по SIP (rev {push.Rev?.ToString() ?? "-"}, блоков {push.Ringing.Count})"); }
        Changed?.Invoke();
    }

    private void OnPaRing(PhonePbxRinging push)
    {
        // PA frames are marshalled onto the window's dispatcher. _started is checked inside the
        // queued call because Stop can run between queueing and execution.
        _ = _shell.Dispatcher.BeginInvoke(() =>
        {
            if (!_started) { return; }
            Board.PbxRingWatch = _shell.Host.PaData.State.RingWatch;
            if (!Board.ApplyPbxRinging(push)) { return; } // rev не новее: Board уже держит этот или свежий рисунок
            if (push.Mine is { Omitted: false } && !_pbxMineSeen) { _pbxMineSeen = true; _shell.Host.Log.Info("ring", $"поля разговора (запись, секретарь, «перевёл») идут с АТС блоком mine (звонков {push.Mine.MyCalls.Count})"); }
            if (!_pbxRingSeen) { _pbxRingSeen = true; _shell.Host.Log.Info("ring", $"блоки «Звонит у…» идут с АТС темой ring.snapshot (rev {push.Rev?.ToString() ?? "-"}, блоков {push.Ringing.Count})"); }
            Changed?.Invoke();
        });
    }

    /// <summary>Раз в секунду переносит состояние ПА на доску; при смене здоровья ПА пересчитывает опрос облака.</summary>
    private void SyncPa()
    {
        PaDataState pa = _shell.Host.PaData.State;
        Board.PbxRingWatch = pa.RingWatch;

        // Polling is recomputed only when PA health flips, not on every tick.
        if (pa.PbxHealthy == _paHealthy) { return; }
        _paHealthy = pa.PbxHealthy;
        ApplyPoll(); // ПА упал или вернулся — опрос облака заново
    }

    /// <summary>Сколько идёт самый давний текущий разговор, мс; null — разговора нет.</summary>
    private long? TalkingForMs()
    {
        long? soonest = null;
        foreach (var c in _engine?.Calls ?? [])
        {
            if (!c.IsTalking || c.ConnectedAt is not { } showed) { continue; }
            long local = showed.ToUnixTimeMilliseconds();
            if (soonest is null || local < soonest) { soonest = local; }
        }
        // The earliest ConnectedAt is the longest call: Now 10 000 and ConnectedAt 4 000 give 6
        // 000 ms. A clock ahead of Board.Now yields 0, never a negative value.
        return soonest is { } local0 ? Math.Max(0, Board.Now - local0) : null;
    }

    private void TrackSipRing()
    {
        if (_engine is not { } engine) { return; }
        Board.TrackCalls(engine.Calls, id => engine.Recent.FirstOrDefault(c => c.Id == id), GroupOf);
    }

    /// <summary>Имя группы — из того же словаря, что и «Звонит у…».</summary>
    private PhoneRingGroup? GroupOf(PhoneCallView c) =>
        c.Ring?.Group is { } code
        && _shell.Host.Rings.Current?.GroupNamesOrEmpty.GetValueOrDefault(code) is { Length: > 0 } name
            && !string.IsNullOrWhiteSpace(name)
                ? new PhoneRingGroup(code, name)
                : null;

    private async Task RefreshAsync()
    {
        if (_busy || !_started || _shell.Host.Connector.Account is not { } account) { return; }
        if (!PaLiveOffload.CloudNeeded(_shell.Host.PaData.State, Board, TalkingForMs())) { return; }

        _busy = true;
        // This is stamped before the await, so an ApplyPoll during the request already counts this
        // fetch as recent.
        _lastFetchAt = Board.Now;
        try
        {
            PhoneDirectory dir = await _shell.Host.Api.MyDirectoryAsync(account.OwnerId, account.LocationId);
            // The hub may have stopped while the request was in flight. The result is then dropped
            // instead of being drawn on a reset board.
            if (!_started) { return; }
            Board.Apply(dir);
            Changed?.Invoke();
        }
        catch (PhoneApiException ex)
        {
            _shell.Host.Log.Warn("ring", $"справочник: {ex.Status} {ex.Code}");
        }
        finally
        {
            // This is cleared on success and on failure, otherwise every later refresh would
            // return at the _busy check.
            _busy = false;
        }
    }

    /// <summary>
    /// Проверка призрачных звонков по моим звонкам на доске.
    /// </summary>
    private void CheckGhost()
    {
        IReadOnlyList<PhoneMyCall>? mine = Board.MyCalls;
        // The first argument says whether the board has a my-calls block at all; the second says
        // whether any of those calls is talking.
        _engine?.CheckGhost(mine is not null, mine is not null && mine.Any(static c => c.State == "talking"));
    }

    /// <summary>
    /// Снимает зависшие RINGING, когда доска показывает, что CANCEL не пришёл.
    /// </summary>
    private void CheckStale()
    {
        if (_engine is not { } engine) { return; }
        List<(string CallId, string Key, long Since)> ringing = [.. engine.Calls
            .Where(c => c.IsRinging && _ringSince.ContainsKey(c.Id))
            .Select(c => (c.Id, c.RingKey, _ringSince[c.Id]))];
        foreach (StaleRing s in _stale.Step(ringing, Board))
        {
            if (engine.DropStaleRinging(s.CallId, s.Reason)) { _shell.Host.Log.Info("ring", $"снят по доске: {s.Why} — CANCEL не пришёл"); }
        }
    }

    private void OnEngine()
    {
        IReadOnlyList<PhoneCallView> calls = _engine?.Calls ?? [];
        long now = Board.Now;

        // TryAdd keeps the first time a call was seen ringing. Later engine events do not reset
        // its ring age.
        foreach (PhoneCallView c in calls.Where(static c => c.IsRinging))
        { _ringSince.TryAdd(c.Id, now); }
        // Ids whose call ended or stopped ringing are dropped, so the ring count fed to ApplyPoll
        // counts only calls still ringing.
        foreach (string id in _ringSince.Keys.Where(
                     id => calls.All(c => c.Id != id || !c.IsRinging)).ToList())
        { _ = _ringSince.Remove(id); }

        // _probed.Add succeeds once per call id, so each call that starts talking gets exactly one
        // refresh 3 s later. The timer stops itself after firing.
        foreach (PhoneCallView c in calls.Where(c => c.IsTalking && _probed.Add(c.Id)))
        {
            var once = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3000) };
            once.Tick += (_, _) => { once.Stop(); _ = RefreshAsync(); };
            once.Start();
        }
        // Ids of calls that are gone are forgotten, so the set does not grow over the session.
        _probed.RemoveWhere(id => calls.All(c => c.Id != id));

        TrackSipRing();

        ApplyPoll();
        Changed?.Invoke();
    }

    /// <summary>
    /// Подбирает интервал опроса облака: звонки, ожидание ответа, видимая полоса и разговор.
    /// </summary>
    private void ApplyPoll()
    {
        if (!_started) { return; }

        bool visible = _strips.Count > 0 && View.Visible(PhoneUiElement.HomeRingingNow, true, true);
        bool talking = _engine?.Calls.Any(static c => c.IsTalking) == true;
        // A null interval means the cloud is not needed now, and polling stops.
        if (PaLiveOffload.PollMs(_shell.Host.PaData.State, _ringSince.Count > 0, _answerWaits > 0, visible, talking) is not { } ms)
        {
            _poll.Stop();
            return;
        }

        bool started = _poll.IsEnabled;
        // Setting Interval reschedules a running DispatcherTimer, so it is only assigned when the
        // value actually differs. Otherwise every ApplyPoll would push the next tick back.
        if (_poll.Interval != TimeSpan.FromMilliseconds(ms)) { _poll.Interval = TimeSpan.FromMilliseconds(ms); }
        if (started) { return; }

        _poll.Start();
        // An immediate fetch happens only for fast intervals (under 10 s) and only if the last
        // fetch is at least one interval old. With ms = 2000 and a fetch 1500 ms ago, the first
        // tick does the work instead.
        if (ms < 10_000 && Board.Now - _lastFetchAt >= ms) { _ = RefreshAsync(); }
    }
}
