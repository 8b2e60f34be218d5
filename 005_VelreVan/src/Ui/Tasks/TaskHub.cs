using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Strings;
using VelreVan.Tasks;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Tasks;

/// <summary>
///     Задачи перезвона одной сессии телефона: список, опрос, пуши, тосты и действия над задачей.
/// </summary>
public sealed class TaskHub
{
    /// <summary>Период опроса списка задач, мс.</summary>
    public const int PollMs = 10000;

    /// <summary>Сколько строк задач показывать под иконкой.</summary>
    public const int MaxRows = 3;

    /// <summary>
    /// One hub per shell, held weakly so a closed shell and its hub can be collected together; Of
    /// always returns the same instance for a given shell.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, TaskHub> All = new();
    /// <summary>
    /// Weak so the last started hub does not keep a discarded session alive; Current turns null
    /// once it is collected.
    /// </summary>
    private static System.WeakReference<TaskHub>? _current;

    private readonly PhoneShell _shell;
    private readonly CallbackTaskBook _book;
    private readonly System.Windows.Threading.DispatcherTimer _poll;
    private readonly TaskToast _toast;
    private readonly TaskNotesStore _notes;
    /// <summary>
    /// _primed stays false until the first list for the current account arrives, so offers already
    /// in that first list are not recorded as fresh offers; Forget clears it again.
    /// </summary>
    private bool _primed, _busy;
    /// <summary>
    /// 0 or 1, swapped atomically; it is an int rather than a bool because Interlocked.Exchange
    /// needs it.
    /// </summary>
    private int _running;

    private TaskHub(PhoneShell shell)
    {
        _shell = shell;
        _book = new CallbackTaskBook();
        var host = shell.Host;
        var outbox = new TaskOutbox(
            new JsonFileTaskOutboxStore(Path.Combine(host.Layout.Root, "tasks-outbox.json")));
        Service = new PhoneTaskService(host.Api, Scope, outbox, null, m => host.Log.Info("tasks", m));
        // The service may raise Changed off the UI thread, so the list is handled on the
        // dispatcher where Rows and the toasts are touched.
        Service.Changed += l => _shell.Dispatcher.BeginInvoke(() => OnList(l));
        Texts = new TaskTexts(PhoneStrings.Table.Get,
            ms => TaskTexts.ShortWhen(ms, Now()));
        _toast = new TaskToast(host.Log);
        _notes = new TaskNotesStore(Path.Combine(host.Layout.Root, "tasks-notes.json"));
        _poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PollMs) };
        // The task is discarded because RefreshAsync logs its own failures and a tick that lands
        // during a refresh simply returns.
        _poll.Tick += (_, _) => _ = RefreshAsync();
    }

    /// <summary>Помощник — тот же объект, которым пользуются форма и вкладки.</summary>
    public static TaskHub Of(PhoneShell shell)
    {
        return All.GetValue(shell, s => new TaskHub(s));
    }

    /// <summary>Последний запущенный помощник (или null, если его уже нет).</summary>
    public static TaskHub? Current => _current is not null && _current.TryGetTarget(out var t) ? t : null;

    /// <summary>Сервис (отдельно от интерфейса).</summary>
    public PhoneTaskService Service { get; }

    /// <summary>Текст ленты (отдельно от интерфейса).</summary>
    public TaskTexts Texts { get; }

    /// <summary>Список, строки или тосты изменились.</summary>
    public event Action? Changed;

    /// <summary>
    ///     Строки под иконкой: удерживаемые предложения, кроме ждущих, которые всё ещё предложены мне.
    /// </summary>
    public IReadOnlyList<(HeldOffer Offer, PhoneCallback? Row)> Rows { get; private set; } =
        Array.Empty<(HeldOffer, PhoneCallback?)>();

    /// <summary>Идёт ли звонок на момент последнего пересмотра.</summary>
    public bool Busy => _busy;

    /// <summary>Сколько предложений удержано и сейчас не показано.</summary>
    public int Held { get; private set; }

    /// <summary>
    ///     Мои задачи, которые ещё готовятся, — по времени пропуска.
    /// </summary>
    public IReadOnlyList<PhoneCallback> PreparingMine { get; private set; } = Array.Empty<PhoneCallback>();

    /// <summary>Кто я.</summary>
    public string? Me => Service.Me;

    /// <summary>Главное окно этой сессии.</summary>
    public PhoneShell Shell => _shell;

    /// <summary>На чей счёт (отдельно от интерфейса).</summary>
    private TaskScope? Scope()
    {
        var a = _shell.Host.Connector.Account;
        return a is null ? null : new TaskScope(a.OwnerId, a.LocationId, _shell.Host.Sub);
    }

    private static long Now()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>Стартовый список, опрос и пересмотр после каждого разговора.</summary>
    public void Start()
    {
        // Only the most recently started hub becomes Current; ForgetPerson clears that session and
        // no other.
        _current = new System.WeakReference<TaskHub>(this);
        var engine = _shell.Host.Engine;
        if (engine is not null)
        {
            // Stop unsubscribes from the same engine, so Start and Stop should be called in pairs
            // to avoid a double subscription.
            engine.Changed += OnEngine;
        }

        _poll.Start();
        _ = RefreshAsync();
    }

    /// <summary>Остановить опрос и слежение за звонками.</summary>
    public void Stop()
    {
        _poll.Stop();
        var engine = _shell.Host.Engine;
        if (engine is not null)
        {
            engine.Changed -= OnEngine;
        }
    }

    /// <summary>Сессия кончилась: предложения, список и тосты сбрасываются.</summary>
    public static void Forget(PhoneShell shell)
    {
        if (!All.TryGetValue(shell, out var h))
        {
            return;
        }

        // The hub object itself survives sign-out in the table, so per-session state is reset in
        // place instead.
        h._book.Clear();
        h.Service.Reset();
        h._toast.Clear();
        h._primed = false;
        h.Rows = Array.Empty<(HeldOffer, PhoneCallback?)>();
        h.PreparingMine = Array.Empty<PhoneCallback>();
        h.Changed?.Invoke();
    }

    /// <summary>Забыть пользователя на этом компьютере: очередь действий, журнал заметок и текущую сессию.</summary>
    public static void ForgetPerson(string root, string sub)
    {
        new TaskOutbox(new JsonFileTaskOutboxStore(Path.Combine(root, "tasks-outbox.json"))).Forget(sub);
        new TaskNotesStore(Path.Combine(root, "tasks-notes.json")).Forget(sub);
        var h = Current;
        if (h is not null)
        {
            Forget(h._shell);
        }
    }

    /// <summary>Свежий список; если запрос уже идёт, новый не начинается.</summary>
    public async Task RefreshAsync(bool force = false)
    {
        // Only one refresh runs at a time; a call that arrives while one is running, even with
        // force set, is dropped instead of queued.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            return; // опрос и пуш не должны обновлять список одновременно
        }

        try
        {
            await Service.RefreshAsync(force);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _shell.Host.Log.Warn("tasks", "опрос: " + ex.Message);
        }
        finally
        {
            // Runs on failure too, otherwise a single exception would stop every later poll.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>
    ///     Пуш с данными задачи: предложение или отзыв.
    /// </summary>
    public void OnPush(IReadOnlyDictionary<string, string?> data)
    {
        var s = CallbackTaskSignal.FromPush(data);
        if (s is not null)
        {
            Signal(s);
        }
    }

    /// <summary>То же, только кадром JSON.</summary>
    public void OnFrame(JsonElement frame)
    {
        var s = CallbackTaskSignal.FromFrame(frame, Me);
        if (s is not null)
        {
            Signal(s);
        }
    }

    /// <summary>Предложение подтягивает задачу и пересматривает план; отзыв убирает его и при нужде обновляет список.</summary>
    private void Signal(CallbackTaskSignal s)
    {
        var now = Now();
        switch (s.Kind)
        {
            case CallbackTaskSignal.SignalKind.Offer:
                // Offer returns false for an offer that was already known, so a repeated push does
                // not fetch the task or plan again.
                if (_book.Offer(s, now))
                {
                    _ = EnsureThenPlan(s.TaskId);
                }

                break;
            case CallbackTaskSignal.SignalKind.Withdraw:
            case CallbackTaskSignal.SignalKind.State:
                if (_book.Withdraw(s))
                {
                    Plan();
                }

                if (!s.KeepsOffer)
                {
                    // A task taken elsewhere forces a refresh so the list shows the new owner
                    // rather than a cached copy.
                    _ = RefreshAsync(s.Kind == CallbackTaskSignal.SignalKind.State);
                }

                break;
        }
    }

    private async Task EnsureThenPlan(string taskId)
    {
        await Service.EnsureAsync(taskId);
        // A toast needs the loaded task, so planning waits for EnsureAsync.
        Plan(); // без загруженной задачи тост не показать
    }

    private void OnEngine()
    {
        _shell.Dispatcher.BeginInvoke(() =>
        {
            // The plan is rebuilt only when the call state flips, not on every engine event; _busy
            // holds the state from the last Plan.
            if (InCall() != _busy)
            {
                Plan();
            }
        });
    }

    private bool InCall()
    {
        var e = _shell.Host.Engine;
        return e is not null && e.Calls.Any(c => c.IsActive);
    }

    // ── оркестровка: список становится тостами и строками ─────────────────

    private void OnList(TaskList l)
    {
        var scope = Scope();
        // A reply that arrives after an account switch belongs to the old owner or location and
        // would put foreign tasks in the book.
        if (scope is null || l.LocationId != scope.LocationId || l.OwnerId != scope.OwnerId)
        {
            return; // ответ для другого счёта — устарел
        }

        var now = Now();
        var me = l.Me;
        if (_primed)
        {
            // опрос поймал предложение раньше пуша или новый раунд — записать его
            foreach (var row in l.Items.Values)
            {
                if (CallbackTaskRules.OfferedTo(row, me, now) && row.Offer is { } o)
                {
                    var held = _book.Get(row.Id);
                    // A higher round means the task was offered again, so it counts as a new offer
                    // even though it is already held.
                    if (held is null || held.Round < o.Round)
                    {
                        _book.Offer(new CallbackTaskSignal(CallbackTaskSignal.SignalKind.Offer, row.Id, o.Round,
                            row.LocationId, null, null, null, null, null), now);
                    }
                }
            }
        }

        // Reconcile runs after the offers are recorded so that offers found only by polling are
        // already in the book.
        _book.Reconcile(l.Items.Values, me, l.LocationId, now);
        HomeData.For(_shell).Put(l.Raw);
        PreparingMine = l.Items.Values
            .Where(c => CallbackTaskRules.Preparing(c) && c.CreatedBy?.Sub == me && me is not null)
            .OrderBy(c => c.MissedAtMs).ToList();
        AiNotes(l, me, now);
        _primed = true;
        Plan();
    }

    private void Plan()
    {
        var now = Now();
        // Rows, toasts and sound all depend on whether a call is active, so the state is read
        // again on every plan.
        _busy = InCall();
        var p = _book.Plan(_busy, Service.Policy, now);
        Held = p.Held;
        var items = Service.Current?.Items;
        var me = Me;
        // строки — все удерживаемые предложения, кроме ждущих
        Rows = _book.Held.Where(o => !o.Waiting)
            .Select(o => (o, row: items?.GetValueOrDefault(o.TaskId)))
            .Where(r => r.row is null || CallbackTaskRules.OfferedTo(r.row, me, now))
            .OrderBy(r => r.row, Comparer<PhoneCallback?>.Create((a, b) =>
                a is null ? (b is null ? 0 : 1) : b is null ? -1
                : CallbackTaskRules.StackOrder(now).Compare(a, b)))
            .ToList();
        // Only offers the book marks as fresh raise a toast; those already shown are not toasted
        // again.
        foreach (var o in p.Shown.Where(o => p.Fresh.Contains(o.TaskId)))
        {
            // The last argument is true for every offer except the one chosen for sound, so at
            // most one toast in a plan plays it.
            _toast.Offer(o.TaskId, items?.GetValueOrDefault(o.TaskId), Texts, p.SoundFor != o.TaskId);
        }
        // Toasts whose offer has dropped out of Rows are removed.
        _toast.Keep(Rows.Select(r => r.Offer.TaskId).ToHashSet(StringComparer.Ordinal));
        Changed?.Invoke();
    }

    /// <summary>
    ///     Заметки ИИ по задачам: каждая — один раз (по журналу), уведомление в окне с «Исправить» и тост.
    /// </summary>
    private void AiNotes(TaskList l, string? me, long now)
    {
        if (me is null)
        {
            return;
        }

        var seen = _notes.Seen(me);
        foreach (var n in TaskAiNotes.Due(l.Items.Values, me, now, seen))
        {
            // The key is recorded before the row check, so a note for a task no longer in the list
            // counts as seen and never shows later.
            _notes.Add(me, n.Key);
            var row = l.Items.GetValueOrDefault(n.TaskId);
            if (row is null)
            {
                continue; // задачу больше не видим — писать об этом бессмысленно
            }

            var head = Texts.AiNoteTitle(n.Kind, row);
            GarvoraToasts.Show(_shell, head, PhoneStrings.TaskAiFix, () => TaskEditDialog.Open(this, row.Id));
            _toast.Note(row, head, Texts.AiNoteText(row));
        }
    }

    // ── действия (из карточки, строки и тоста) ────────────────────────────
    /// <summary>Взять задачу себе. В карточке и в тосте (<see cref="TaskToast" />).</summary>
    public Task ClaimAsync(PhoneCallback c)
    {
        return ActAsync(c, () => Service.ClaimAsync(c), PhoneStrings.TaskTookIt);
    }

    /// <summary>Отложить: предложение убирается сразу.</summary>
    public Task SnoozeAsync(PhoneCallback c)
    {
        // Drop and Plan run before the server call, so the row and toast disappear even when the
        // request is slow or fails.
        _book.Drop(c.Id);
        Plan();
        return ActAsync(c, () => Service.SnoozeAsync(c));
    }

    /// <summary>Отменить из карточки.</summary>
    public Task CancelAsync(PhoneCallback c)
    {
        return ActAsync(c, () => Service.CancelAsync(c), PhoneStrings.TaskCanceledDone);
    }

    /// <summary>Отпустить задачу без ИИ.</summary>
    public Task ReleaseAsync(PhoneCallback c)
    {
        return ActAsync(c, () => Service.ReleaseWithoutAiAsync(c));
    }

    /// <summary>Позвонить: сначала занять задачу, затем набор — через линию задачи, если она есть в моих линиях.</summary>
    public async Task DialAsync(PhoneCallback c)
    {
        // DialAsync claims the task first; dialling goes ahead only on Ok.
        if (await ActAsync(c, () => Service.DialAsync(c), offline: PhoneStrings.TaskOffline) is not CallbackCaseResult.Ok)
        {
            return; // задачу не заняли — не звоним
        }

        _toast.Remove(c.Id);
        var lines = c.LineId is { Length: > 0 } ? "line:" + c.LineId : null;
        // The task line is used only when my lines offer a choice and include it; otherwise, or
        // when the lines can't be loaded, a normal dial is made.
        if (lines is not null && await LinesAsync() is { Choice: true } l && l.LineList.Any(x => x.Via == lines))
        {
            PhoneShellFeatures.Features(_shell).DialVia(c.Phone, c.Name, lines);
            return;
        }

        _shell.Dial(c.Phone, c.Name, "task");
    }

    /// <summary>Мои линии; null — без аккаунта или без связи.</summary>
    private async Task<PhoneMyLines?> LinesAsync()
    {
        var a = _shell.Host.Connector.Account;
        if (a is null)
        {
            return null;
        }

        try
        {
            return await _shell.Host.Api.MyLinesAsync(a.OwnerId, a.LocationId);
        }
        catch (PhoneApiException)
        {
            return null; // без списка линий — обычный набор
        }
    }

    private async Task<CallbackCaseResult> ActAsync(PhoneCallback c, Func<Task<CallbackCaseResult>> op,
        string? okText = null, string? offline = null)
    {
        var r = await op();
        var text = r switch
        {
            CallbackCaseResult.Ok => okText,
            CallbackCaseResult.Held h => h.Name.Length == 0 ? PhoneStrings.TaskTakenBySomeone : PhoneStrings.TaskTakenBy(h.Name),
            CallbackCaseResult.Busy b => PhoneStrings.TaskBusyCalling(b.Name.Length > 0 ? b.Name : "—"),
            CallbackCaseResult.Closed => PhoneStrings.TaskClosed,
            CallbackCaseResult.RetryLater => offline ?? PhoneStrings.TaskQueued,
            CallbackCaseResult.Rejected { Code: "task_preparing" } => PhoneStrings.TaskAiPreparing,
            CallbackCaseResult.Rejected x => PhoneStrings.TaskFailed(x.Code),
            _ => null,
        };
        // A queued retry from a caller with offline text keeps its offer; every other result
        // removes it from the book.
        if (r is not CallbackCaseResult.RetryLater || offline is null)
        {
            _book.Drop(c.Id); // ждущий повтор сам уже поставлен в очередь сервисом
        }

        // Only these results end the offer for good, so only then is the toast removed; for Busy,
        // Rejected or a queued retry the toast stays.
        if (r is CallbackCaseResult.Ok or CallbackCaseResult.Held or CallbackCaseResult.Closed)
        {
            _toast.Remove(c.Id);
        }

        Plan();
        if (text is not null)
        {
            GarvoraToasts.Show(_shell, text);
        }

        return r;
    }

    /// <summary>
    ///     Нажатие по тосту: открыть вкладку задач, подтянуть задачу и выполнить выбранное действие.
    /// </summary>
    public async Task OnActivationAsync(TaskToastActions.Click click)
    {
        _shell.OpenTab(PhoneTab.Calls);
        // The click can arrive after the task is gone; in that case nothing happens except opening
        // the tab.
        var c = await Service.EnsureAsync(click.TaskId);
        if (c is null)
        {
            return;
        }

        switch (click.Kind)
        {
            case TaskToastActions.Kind.Take:
                await ClaimAsync(c);
                break;
            case TaskToastActions.Kind.Call:
                await DialAsync(c);
                break;
            case TaskToastActions.Kind.NotNow:
                await SnoozeAsync(c);
                break;
            case TaskToastActions.Kind.Edit:
                TaskEditDialog.Open(this, c.Id);
                break;
        }
    }
}
