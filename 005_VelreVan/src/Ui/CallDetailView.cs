/*
 * Shows one call, either as a PBX log entry with its recording, texts, caller cards and step
 * trace, or as a local call the log does not list yet. The constructor chooses the mode. A local
 * call with a PBX id is looked up in the loaded log, and if it is missing the log is refreshed
 * once and the lookup repeated. StartServer creates CallDetailModel, and its Changed event, the
 * card loads and the live panel all end in Render, which rebuilds the whole body. Close sets
 * _closed, which async continuations check before touching the page.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Contacts;
using VelreVan.Device;
using VelreVan.NumberCard;
using VelreVan.Strings;
using VelreVan.Ui.Ring;
using VelreVan.Ui.SelfServe;
using VelreVan.Ui.Tasks;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using MediaPlayer = System.Windows.Media.MediaPlayer;

namespace VelreVan.Ui;

/// <summary>Карточка звонка: серверный вид из журнала АТС или локальный звонок, которого в журнале ещё нет.
/// Реализация делится частичными файлами: сервер и общий вид — здесь, поиск по тексту — в Texts,
/// расшифровка, резюме и запись — в Recording, воспроизведение — в Player,
/// меню и карточки звонящего — в Extras, удаление — в Forget.</summary>
public sealed partial class CallDetailView : PhonePage
{
    /// <summary>Начиная с какого числа сегментов список получает окно поиска — меньше нет смысла.</summary>
    public const int SearchMinSegments = 8;

    private readonly PhoneShell _shell;
    private readonly CallsHub _hub;
    // Меню ⋮ нужно и в локальном, и в серверном видах.
    private (string? Number, string? Name) _menu;

    /// <summary>
    /// Static hooks for opening the number card and the call list for a number. While one is null,
    /// its link is not shown.
    /// </summary>
    public static Action<PhoneShell, string, string?, string?>? OpenNumberCard { get; set; }
    public static Action<PhoneShell, string>? OpenAllCalls { get; set; }

    // ---- состояние ----
    private string _title = "";
    protected override string PageTitle => _title;
    /// <summary>
    /// While playing, this tick refreshes the player controls four times a second, and the playback
    /// code starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _playTick = new() { Interval = TimeSpan.FromMilliseconds(250) };

    private LocalCall? _local; // звонок до сервера
    private VelreVan.Ui.SelfServe.LiveCallPanel? _live;
    private bool _resolving;   // опрашиваем log: в выгруженном наборе этого звонка ещё нет
    private CallDetailModel? _model; // серверный состав
    private PhoneCallerCard? _card;
    private bool _cardFailed;
    private PaCallerCard? _paCard;
    private bool _focusRecording; // из строки списка «слушать» — листок доезжает до записи
    private string _query = "";             // фильтр (жив до перерисовки стола)
    private bool _traceOpen;
    /// <summary>
    /// The clickable transcript rows with their index in the full segment list, rebuilt on every
    /// render.
    /// </summary>
    private readonly List<(Button Button, int Index)> _segRows = [];
    private int _activeSeg = -1; // текущий сегмент по плееру: перерисовка только в момент скачка
    private bool _closed;
    private MediaPlayer? _player;
    private string? _playUrl;
    private bool _playing;
    private bool _playError;
    private bool _urlRefreshed;  // протухшая ссылка: одно обновление и повтор
    private bool _opened;        // плеер готов к команде
    private long? _pendingSeek;  // перемотка до MediaOpened откладывается
    private Slider? _seek;
    private TextBlock? _posText;
    private Button? _playButton;
    /// <summary>
    /// Set only while UpdatePlayer writes the slider, so that write is not treated as a user seek.
    /// </summary>
    private bool _seekFromPlayer;
    private readonly ScrollViewer _scroll;
    private readonly Border _pin;
    private readonly Button _pinPlay;
    private readonly TextBlock _pinPos;
    private FrameworkElement? _recBlock; // чей выход за верх открывает полоску
    private IReadOnlyList<PhoneTextSegment>? _timed;
    /// <summary>
    /// Three hours: 3 × 3,600,000 = 10,800,000 ms. A local call started longer ago than that gets
    /// no live panel.
    /// </summary>
    internal const long LiveCandidateMs = 3 * 3_600_000;

    /// <summary>
    /// Page closing goes through Close, which stops playback, the model and the live panel.
    /// </summary>
    protected override void OnClosed() => Close();

    public CallDetailView(PhoneShell shell, LogItem item, bool focusRecording = false)
        : base(shell, PhoneScreen.CallDetail, null)
    {
        _shell = shell;
        _hub = CallsHub.Of(shell);
        _focusRecording = focusRecording;
        // The tick handler only refreshes controls, and whether it runs is decided by the playback
        // code.
        _playTick.Tick += (_, _) => UpdatePlayer();
        _scroll = (ScrollViewer)Content;
        _scroll.TestId("call_detail");
        (_pin, _pinPlay, _pinPos) = PinnedPlayer();
        // The base page content is the ScrollViewer. It is wrapped in a Grid with the pinned strip
        // added second, so the strip draws over the top of the scroll area.
        var host = new Grid();
        host.Children.Add(_scroll);
        host.Children.Add(_pin);
        Content = host;
        // Every scroll re-checks whether the recording card has left the top.
        _scroll.ScrollChanged += (_, _) => UpdatePin();
        switch (item)
        {
            case LogItem.Server server:
                StartServer(server.Entry);
                break;
            case LogItem.Local local:
                _local = local.Call;
                // A local call is first matched in the already loaded log. Without a match but
                // with a PBX id, the log is fetched in the background. Without an id, the page
                // stays in the local view.
                if (Resolve(local.Call) is { } resolved)
                {
                    StartServer(resolved);
                }
                else if (local.Call.PbxCallId is not null)
                {
                    // Журнал не грузили и кэш не содержит — подтянуть и войти в серверный вид
                    _resolving = true;
                    // _resolving makes RenderLocal show a loading indicator until ResolveAsync
                    // finishes.
                    _ = ResolveAsync(local.Call);
                }
                break;
        }
        // The first render shows whatever is known now, and later loads render again.
        Render();
    }

    private StackPanel _body => Body;

    /// <summary>
    /// Attach and Detach pair their subscriptions, so a detached page stops reacting to name and
    /// caller changes, and the live panel's polling follows the page.
    /// </summary>
    protected override void Attach()
    {
        NumberCardHub.Of(_shell).NamesChanged += Render;
        NumberCardHub.Of(_shell).CallerChanged += OnCallerChanged;
        _live?.Start();
    }

    protected override void Detach()
    {
        NumberCardHub.Of(_shell).NamesChanged -= Render;
        NumberCardHub.Of(_shell).CallerChanged -= OnCallerChanged;
        _live?.Stop();
    }

    public override Action? HeaderAction(PhoneScreenAction action) =>
        action.Action switch
        {
            // Без номера — нечего копировать: меню не показывается.
            "more" => _menu.Number is null ? null : OpenMenu,
            _ => null,
        };

    /// <summary>
    /// The header is refreshed only when the title changes, because RenderBody calls this on every
    /// render.
    /// </summary>
    private void SetTitle(string title)
    {
        if (_title == title)
        {
            return;
        }
        _title = title;
        RefreshTitle();
    }

    private PhonePbxLogEntry? Entry => _model?.State.Entry;

    /// <summary>
    /// Matches either the call's own id or a transferred leg whose TransferOf equals it. The result
    /// is null when the call has no id or no log is loaded.
    /// </summary>
    private PhonePbxLogEntry? Resolve(LocalCall c)
    {
        var id = c.PbxCallId;
        if (id is null)
        {
            return null;
        }
        return _shell.Data.Log?.Items.FirstOrDefault(e => e.CallId == id || e.TransferOf == id);
    }

    /// <summary>
    /// Refreshes the log and gives up if the page closed meanwhile. If the call is still not found,
    /// _resolving is already false, so the local view switches from loading to the not-in-PBX text.
    /// </summary>
    private async Task ResolveAsync(LocalCall c)
    {
        await _shell.Data.RefreshLogAsync(null);
        if (_closed)
        {
            return;
        }
        _resolving = false;
        if (Resolve(c) is { } resolved)
        {
            StartServer(resolved);
        }
        Render();
    }

    private void StartServer(PhonePbxLogEntry e)
    {
        var account = _shell.Host.Connector.Account;
        // Without an account, empty owner and location ids are passed.
        _model = new CallDetailModel(_shell.Host.Api, e, account?.OwnerId ?? "", account?.LocationId ?? "", _hub.IsOwner, null, null);
        // Model changes are posted to the dispatcher, so Render always runs on the UI thread.
        _model.Changed += _ => Dispatcher.BeginInvoke(new Action(Render));
        Safe(_model.LoadAsync);
        // The caller card is fetched only for an external number. The card from the PBX is fetched
        // only when the call log holds a reference for this call id.
        if (LogPeer.ExternalNumber(e) is { } number)
        {
            _ = LoadCardAsync(number);
        }
        if (_shell.Host.Calllog.PaRef(e.CallId) is { } callRef)
        {
            _ = LoadPaCardAsync(callRef);
        }
    }

    private async Task LoadPaCardAsync(string callRef)
    {
        try
        {
            _paCard = await _shell.Host.PaData.CallerAsync(callRef);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except out-of-memory is logged with its exception type only, and the
            // card stays null.
            _shell.Host.Log.Warn("caller", "карточка с АТС: " + ex.GetType().Name, null);
        }
        // A re-render happens only when a card actually arrived.
        if (!_closed && _paCard is not null)
        {
            Render();
        }
    }

    private void OnCallerChanged(string number)
    {
        // Another part of the app reports that a caller changed. LogPeer.Key compares both numbers
        // in one form, so the card is reloaded for this call's number even when the two are
        // written differently.
        if (Entry is { } entry
            && LogPeer.ExternalNumber(entry) is { } external
            && LogPeer.Key(external) == LogPeer.Key(number))
        {
            _ = LoadCardAsync(external);
        }
    }

    private async Task LoadCardAsync(string number)
    {
        try
        {
            _card = await _shell.Data.CallerCardAsync(number);
        }
        catch (PhoneApiException)
        {
            // Only an API error marks the card as failed. The page renders in either case, so a
            // failure caption or the new card can appear.
            _cardFailed = true;
        }
        if (!_closed)
        {
            Render();
        }
    }

    /// <summary>
    /// After Close, Render returns at once and async loads skip their UI updates.
    /// </summary>
    private void Close()
    {
        _closed = true;
        _live?.Stop();
        _model?.Close();
        _playTick.Stop();
        _player?.Close();
        _player = null;
    }

    /// <summary>
    /// Fire-and-forget wrapper for model calls. Cancellation is ignored, API errors are logged with
    /// status and code, and other exception types are not caught here.
    /// </summary>
    private void Safe(Func<Task> f) => _ = SafeAsync(f);

    private async Task SafeAsync(Func<Task> f)
    {
        try
        {
            await f();
        }
        catch (OperationCanceledException)
        {
        }
        catch (PhoneApiException ex)
        {
            _shell.Host.Log.Warn("calls", $"карточка звонка: {ex.Status} {ex.Code}", null);
        }
    }

    protected override void Render()
    {
        if (_closed)
        {
            return;
        }
        FocusKeeper.Rebuild(_body, RenderBody);
    }

    private void RenderBody()
    {
        // References to the previous render's controls are cleared, so UpdatePlayer and
        // UpdateActive touch only controls that Player and TextBody create in this pass.
        _body.Children.Clear();
        _seek = null;
        _posText = null;
        _playButton = null;
        _recBlock = null;
        _timed = null;
        _segRows.Clear();
        _activeSeg = -1;
        if (_model is null)
        {
            RenderLocal();
            return;
        }
        var st = _model.State;
        var e = st.Entry;
        var texts = CallsHub.Texts;
        var words = new PbxWords(texts);
        var guest = _hub.Guest;
        SetTitle(texts.DirectionTitle(e.Direction));
        var conference = LogPeer.IsConference(e);
        var external = LogPeer.ExternalNumber(e);
        var mine = MyContacts.FindByNumber(ContactsHub.Of(_shell).Mine, e.PeerNumber)?.Name;
        // The displayed name prefers the user's own contact, then the base name, then the peer
        // name of the entry NumberTitle picked for display.
        var (baseName, shown) = NumberTitle.Names(e, NumberCardHub.Of(_shell).Names, _card?.Counterparty?.Name);
        var shownName = mine ?? baseName ?? shown.PeerName;
        var peerNumber = e.PeerNumber;
        // The menu, and with it the header's "more" action, is offered only for numbers that look
        // like phone numbers.
        SetMenu(peerNumber is not null && LogPeer.IsPhoneLike(peerNumber) ? peerNumber : null, shownName);
        _body.Children.Add(BriefBlock(e, shown, mine, baseName, words, guest, texts));

        var number = e.PeerNumber;
        // Conferences and calls without a peer number get no call button. A missed call labels it
        // as a callback.
        if (number is not null && !conference)
        {
            var call = Kit.Button("📞  " + (e.IsMissed ? PhoneStrings.FilterCallBack : PhoneStrings.Call), true, "detail_call",
                () => _shell.Dial(number, shownName, null, null));
            call.HorizontalAlignment = HorizontalAlignment.Stretch;
            call.MinHeight = 48;
            call.Margin = new Thickness(0, 6, 0, 2);
            _body.Children.Add(call);
            var actions = new WrapPanel();
            if (PhoneShellFeatures.Features(_shell).Ways(number).Count > 0)
            {
                actions.Children.Add(Kit.TextButton(PhoneStrings.WaysOther, "detail_ways",
                    () => PhoneShellFeatures.Features(_shell).ShowWaysAsync(number, shownName, null)));
            }
            if (external is not null)
            {
                actions.Children.Add(Kit.TextButton(PhoneStrings.FormAdd, "detail_task_new",
                    () => TaskForms.OpenFromCall(_shell, e, shownName)));
            }
            if (actions.Children.Count > 0)
            {
                _body.Children.Add(actions);
            }
        }

        var rec = RecordingBlock(st);
        if (rec is not null)
        {
            _recBlock = rec;
            _body.Children.Add(rec);
            // The jump to the recording happens once, after the card has left the loading state.
            // It runs at Loaded priority so layout exists before BringIntoView.
            if (_focusRecording && st.RecState != RecState.Loading)
            {
                _focusRecording = false;
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => rec.BringIntoView()));
            }
        }

        _body.Children.Add(Summary(e, words, guest, texts));

        if (external is not null)
        {
            // Card precedence is a non-empty phone card, then an unexpired card from the PBX, then
            // a failure caption. Otherwise nothing is shown.
            if (_card is { IsEmpty: false } card)
            {
                _body.Children.Add(CallerCard(card));
            }
            else if (_paCard is { } pa && pa.ValidUntilMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                _body.Children.Add(PaCallerBlock(pa));
            }
            else if (_cardFailed)
            {
                _body.Children.Add(Kit.Caption(PhoneStrings.NoCallCard, 8));
            }
            var links = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // When the card already has a contact target, the link adds a note instead of saving a
            // new contact.
            var saved = SaveContactLogic.EntryTarget(_card) is not null;
            links.Children.Add(Kit.TextButton(saved ? PhoneStrings.AddNote : PhoneStrings.SaveContact, "detail_save_contact",
                () => SaveContactFlow.OpenAsync(_shell, external, shownName ?? "", _card)));
            var open = OpenNumberCard;
            if (open is not null)
            {
                links.Children.Add(Kit.TextButton(PhoneStrings.BrdNumTitle, "detail_number_card",
                    () => open(_shell, external, shownName, e.LineLabel)));
            }
            _body.Children.Add(links);
        }
        else
        {
            // An internal peer gets the all-calls link instead of the contact links, and a
            // conference gets neither.
            var peer = e.PeerNumber;
            if (peer is not null && !conference)
            {
                var all = OpenAllCalls;
                if (all is not null)
                {
                    var allCalls = Kit.TextButton(PhoneStrings.AllCallsWithNumber, "detail_all_calls", () => all(_shell, peer));
                    allCalls.Margin = new Thickness(0, 4, 0, 0);
                    _body.Children.Add(allCalls);
                }
            }
        }

        // Forget, summary and transcript follow the caller links in this order, and each appears
        // only when its state allows it.
        if (st.CanForget)
        {
            _body.Children.Add(ForgetBlock(st));
        }
        if (SummaryBlock(st) is { } summary)
        {
            _body.Children.Add(summary);
        }
        if (TranscriptBlock(st) is { } transcript)
        {
            _body.Children.Add(transcript);
        }

        if (e.Steps.Count > 0)
        {
            // The toggle flips _traceOpen and re-renders the whole page. The field keeps the open
            // state across later renders.
            _body.Children.Add(Kit.TextButton(PhoneStrings.HowCallWent + (_traceOpen ? "  ▴" : "  ▾"), "detail_trace_toggle", () =>
            {
                _traceOpen = !_traceOpen;
                Render();
            }));
            if (_traceOpen)
            {
                var trace = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
                foreach (var step in e.Steps)
                {
                    var line = PbxTraceText.Step(step, words, guest);
                    // Step times are shown in the local long time format, and a step without a
                    // time gets no prefix.
                    var at = step.AtMs is { } ms
                        ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("T", CultureInfo.CurrentCulture) + "  "
                        : "";
                    var text = Kit.Text(at + line.Text, "Garvora.Text.Body");
                    if (line.Warn)
                    {
                        text.Foreground = Kit.Red;
                    }
                    trace.Children.Add(text);
                    foreach (var target in line.TargetList)
                    {
                        trace.Children.Add(Kit.Caption("   • " + target));
                    }
                }
                _body.Children.Add(TaskGroup.Of(trace, "detail_trace", PhoneStrings.HowCallWent));
            }
        }

        if (e.Incomplete)
        {
            _body.Children.Add(Kit.Caption(PhoneStrings.WorkIncomplete, 8));
        }
        // UpdatePlayer fills the new controls at once. UpdatePin waits for Loaded priority so the
        // recording card has layout before TranslatePoint.
        UpdatePlayer();
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdatePin));
    }

    /// <summary>
    /// Without a server model the page shows the local call. Without a local call either, only a
    /// not-loaded note is shown.
    /// </summary>
    private void RenderLocal()
    {
        var c = _local;
        if (c is null)
        {
            _body.Children.Add(Kit.Text(PhoneStrings.WorkCallNotLoaded, "Garvora.Text.Body"));
            return;
        }
        SetTitle(PhoneStrings.WorkCallDetails);
        SetMenu(LogPeer.IsPhoneLike(c.Number) ? c.Number : null, c.Name);
        var panel = new StackPanel();
        var title = string.IsNullOrWhiteSpace(c.Name) ? c.Number : c.Name;
        panel.Children.Add(Kit.Text(PhoneTexts.DirectionArrow(c.Outgoing ? "outbound" : "inbound") + " " + title, "Garvora.Text.Title"));
        var live = LivePanel(c);
        var isLive = live?.IsLive ?? false;
        // Status precedence is live, then not answered here, then the duration when the call
        // connected and lasted more than zero seconds, and otherwise nothing.
        var status = isLive
            ? PhoneStrings.LogCallLive
            : c.NotAnsweredHere
                ? PhoneStrings.LogNotAnsweredHere
                : c.Connected && c.DurationSec > 0 ? CallsHub.Texts.Duration(c.DurationSec) : null;
        // OfType<string> drops a null status, so a call with no status shows only its start time.
        panel.Children.Add(Kit.Text(string.Join(" · ", new[] { When(c.StartedAtMs), status }.OfType<string>()), "Garvora.Text.Section"));
        if (!isLive)
        {
            var state = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
            if (_resolving)
            {
                state.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 24, Height = 4, Margin = new Thickness(0, 0, 8, 0) });
            }
            state.Children.Add(Kit.Caption(_resolving ? PhoneStrings.LogCallLoading : PhoneStrings.LogCallNotInPbx));
            panel.Children.Add(state);
        }
        // The same live panel is reused across renders, and a WPF element can have only one
        // parent, so it is removed from the old panel before being added again.
        if (live is not null)
        {
            (live.Parent as Panel)?.Children.Remove(live);
            live.Margin = new Thickness(0, isLive ? 8 : 0, 0, isLive ? 8 : 0);
            panel.Children.Add(live);
        }
        if (LogPeer.IsPhoneLike(c.Number))
        {
            var call = Kit.Button("📞  " + PhoneStrings.Call, true, "detail_call", () => _shell.Dial(c.Number, c.Name, null, null));
            call.HorizontalAlignment = HorizontalAlignment.Stretch;
            call.MinHeight = 48;
            panel.Children.Add(call);
        }
        _body.Children.Add(TaskGroup.Of(panel, "detail_local", title));
    }

    private LiveCallPanel? LivePanel(LocalCall c)
    {
        // A call without a PBX id, or one started more than LiveCandidateMs ago, gets no panel.
        // For example, a call started four hours ago returns null.
        if (string.IsNullOrWhiteSpace(c.PbxCallId)
            || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - c.StartedAtMs > LiveCandidateMs)
        {
            return null;
        }
        // The panel is created once and renders the page when its live state changes. If the page
        // is already loaded, Attach has already run before the panel existed, so Start is posted
        // here.
        if (_live is null)
        {
            _live = new LiveCallPanel(_shell, c.PbxCallId);
            _live.LiveChanged += _ => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_closed)
                {
                    Render();
                }
            }));
            if (IsLoaded)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_closed && IsLoaded)
                    {
                        _live?.Start();
                    }
                }));
            }
        }
        return _live;
    }

    /// <summary>
    /// The header is refreshed only when a number appears or disappears, because HeaderAction
    /// offers the "more" action only with a number.
    /// </summary>
    private void SetMenu(string? number, string? name)
    {
        if (_menu.Number == number && _menu.Name == name)
        {
            return;
        }
        var had = _menu.Number is not null;
        _menu = (number, name);
        if (had != (number is not null))
        {
            RefreshTitle();
        }
    }

    /// <summary>
    /// Local time in the culture's short date and time pattern.
    /// </summary>
    private static string When(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Each card starts with its title label, and callers add content to inner after it.
    /// </summary>
    private static Border Block(string testId, string title, out StackPanel inner)
    {
        inner = new StackPanel();
        inner.Children.Add(Kit.Label(title));
        return TaskGroup.Card(inner, testId, title, 10);
    }

    private UIElement BriefBlock(PhonePbxLogEntry e, PhonePbxLogEntry shown, string? mine, string? baseName,
        PbxWords words, string? guest, PhoneTexts texts)
    {
        // LogPeer.Title is used first. Otherwise the title follows the direction: the callee for
        // outbound, the caller for inbound, and "caller → callee" for any other direction.
        var title = LogPeer.Title(shown, mine, baseName, PhoneStrings.Conference) ?? e.Direction switch
        {
            "outbound" => PbxTraceText.PartyTitle(e.To, words),
            "inbound" => PbxTraceText.PartyTitle(e.From, words),
            _ => PbxTraceText.PartyTitle(e.From, words) + " → " + PbxTraceText.PartyTitle(e.To, words),
        };
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(Kit.Text(title, "Garvora.Text.Title"));
        var outcome = CallOutcomeText.Of(e, _hub.MyExtensions, guest, words, RingHub.Of(_shell).Board.AnsweredByDisplay);
        // The outcome line is skipped when the title already contains it, compared
        // case-insensitively in the current culture. A missed call's outcome is red.
        if (!title.Contains(outcome, StringComparison.CurrentCultureIgnoreCase))
        {
            var outcomeText = Kit.Text(outcome, "Garvora.Text.Section");
            if (e.IsMissed)
            {
                outcomeText.Foreground = Kit.Red;
            }
            panel.Children.Add(outcomeText);
        }
        // Start time and talk time are included only when present and positive. With neither, no
        // caption line is added.
        var meta = new[]
        {
            e.StartedAtMs is { } at ? When(at) : null,
            e.TalkSec > 0 ? texts.Duration(e.TalkSec) : null,
        }.OfType<string>().ToList();
        if (meta.Count > 0)
        {
            panel.Children.Add(Kit.Caption(string.Join(" · ", meta)));
        }
        return TaskGroup.Of(panel, "detail_brief", title);
    }

    private static UIElement Summary(PhonePbxLogEntry e, PbxWords words, string? guest, PhoneTexts texts)
    {
        // The "to" row prefers the full line label and number over the callee party. The status
        // row prefers the special label, then the colleague-answered text, then the generic
        // status.
        var rows = new List<(string Label, string? Value)>
        {
            (PhoneStrings.WorkFromLabel, PbxTraceText.PartyTitle(e.From, words)),
            (PhoneStrings.WorkToLabel, CallLine.Full(e.LineLabel, e.LineNumber) ?? PbxTraceText.PartyTitle(e.To, words)),
            (PhoneStrings.WorkWhenLabel, e.StartedAtMs is { } at ? When(at) : null),
            (PhoneStrings.WorkStatusLabel, e.Special is { } special
                ? texts.SpecialLabel(special)
                : PbxTraceText.ColleagueAnswered(e, texts, null) ?? PbxTraceText.Status(e, words, guest)),
            (PhoneStrings.WorkAnsweredByLabel, e.AnsweredBy is { } answeredBy ? PbxTraceText.PartyTitle(answeredBy, words) : null),
            (PhoneStrings.WorkTransferredToLabel, e.TransferredTo is { } transferredTo ? PbxTraceText.PartyTitle(transferredTo, words) : null),
            (PhoneStrings.WorkTransferredByLabel, e.TransferredBy is { } transferredBy ? PbxTraceText.PartyTitle(transferredBy, words) : null),
            (PhoneStrings.WorkWaitLabel, e.RingSec > 0 ? texts.Duration(e.RingSec) : null),
            (PhoneStrings.WorkTalkLabel, e.TalkSec > 0 ? texts.Duration(e.TalkSec) : null),
            (PhoneStrings.WorkHangupByLabel, e.HangupBy is { } hangupBy ? words.HangupBy(hangupBy) ?? hangupBy : null),
            (PhoneStrings.WorkLineLabel, e.TrunkName),
        };
        var grid = new Grid();
        // Labels take 40% and values 60% of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.4, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.6, GridUnitType.Star) });
        var row = 0;
        // Rows with a blank value are dropped, and row counts only the rows kept, so the grid has
        // no gaps.
        foreach (var (label, value) in rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)))
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var labelText = Kit.Caption(label);
            Grid.SetRow(labelText, row);
            grid.Children.Add(labelText);
            var valueText = Kit.Text(value!, "Garvora.Text.Body");
            Grid.SetRow(valueText, row);
            Grid.SetColumn(valueText, 1);
            grid.Children.Add(valueText);
            row++;
        }
        return TaskGroup.Card(grid, "detail_summary", PhoneStrings.WorkCallDetails, 10);
    }
}
