/*
 * Keeps one translation hub per phone shell, which follows one call at a time through a
 * CallTranslateSession. Follow picks a cloud-line backend or an API backend and starts LoopAsync.
 * The loop polls while the call is talking, ticks the session and sleeps until a timeout or a
 * Wake. SyncSocket opens a frame socket only while the session state asks for it, and those frames
 * reach the session through OnSignal. The Changed event redraws the single translate line, the
 * flow block and the under-row, which move between call cards. The chip and menu item are built on
 * demand from the session's Ui.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.CallTranslate;
using VelreVan.Coach;
using VelreVan.Device;
using VelreVan.Settings;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>Мост вида к переводу звонка: сессия ведущейся трубки, строка перевода, чип и ряд под ним.</summary>
internal sealed class CallTranslateHub
{
    /// <summary>
    /// Keyed weakly on the shell, so a hub lives only as long as its shell is reachable; Of creates
    /// it lazily, once per shell.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, CallTranslateHub> All = [];
    private readonly PhoneShell _shell;
    public static CallTranslateHub Of(PhoneShell shell) => All.GetValue(shell, static s => new CallTranslateHub(s));
    private PhoneHost Host => _shell.Host;

    public CallTranslateSession? Session { get; private set; }
    public event Action? Changed;

    PhoneEngine? _engine;
    CancellationTokenSource? _loop;   // ведёт сессию, пока звонок не завершён
    CancellationTokenSource? _socket; // сокет есть, только пока фаза просит
    TaskCompletionSource? _kick;      // кадр/клик/обновление будят цикл до WaitSec
    /// <summary>
    /// Set only for cloud-line calls, so Stop can unsubscribe from its Updated event and dispose
    /// it.
    /// </summary>
    CloudDeviceTranslateBackend? _cloudBackend;
    /// <summary>
    /// Remembers the last location the loop passed in, so OnSession can call SyncSocket without an
    /// argument and still open the socket.
    /// </summary>
    string? _socketLoc;

    /// <summary>
    /// Builds the visual tree once; the line's click runs whichever open action the latest LineFor
    /// call stored. Changed redraws the flow, then the line, then the under-row.
    /// </summary>
    private CallTranslateHub(PhoneShell shell)
    {
        _shell = shell;
        _line.TestId("translate-line");
        _line.Click += (_, _) => _openLine?.Invoke();
        _lineBox.Children.Add(_lineText);
        _lineBox.Children.Add(_phrase);
        _lineHost.Children.Add(_line);
        _lineHost.Children.Add(_flow);
        Changed += RenderFlow;
        _under.Child = _underBox;
        AutomationProperties.SetName(_under, PhoneStrings.CtrChip);
        Changed += RenderLine;
        Changed += RenderUnder;
    }

    /// <summary>Тег языка интерфейса.</summary>
    public string UiTag => UiTagOf(Host);

    /// <summary>
    /// With no language set in prefs, the current UI culture name is used.
    /// </summary>
    public static string UiTagOf(PhoneHost host) => host.Prefs.Language ?? System.Globalization.CultureInfo.CurrentUICulture.Name;

    /// <summary>«Следовать за звонком»: одна активная трубка — одна сессия. Облачный звонок переводится
    /// через облачную линию, остальные — через API площадки владельца.</summary>
    public void Follow(PhoneCallView c)
    {
        // Following the same call again does nothing; otherwise Stop tears down the previous
        // session before any of the early returns below run.
        if (Session?.CallId == c.Id) return;
        Stop();
        var engine = Host.Engine;
        // Moves the engine subscription only when the engine instance changes, so OnEngine is
        // never attached twice to the same engine.
        if (engine is not null && !ReferenceEquals(engine, _engine))
        {
            if (_engine is not null) _engine.Changed -= OnEngine;
            _engine = engine;
            engine.Changed += OnEngine;
        }
        if (c.CloudCallId is { } cloudId)
        {
            // A cloud call is translated only while the engine's cloud line reports this exact
            // call as active; otherwise no session is started.
            if (Host.Engine?.Cloud is not { } line || line.Snapshot.Active is not { } ac || ac.CallId != cloudId) return;
            var local = Host.Connector.Account;
            var backend = new CloudDeviceTranslateBackend(
                Host.Api,
                ownerId: local?.OwnerId ?? "",
                locationId: ac.LocationId, cloudCallId: cloudId, new CloudLineTranslatePort(line))
            { UiTag = UiTag };
            // Backend updates wake the loop early instead of waiting out WaitSec.
            backend.Updated += Wake;
            _cloudBackend = backend;
            // Passing a null socket location means this session's loop never supplies a location
            // to SyncSocket.
            StartSession(c, backend, socketLocation: null);
            return;
        }
        // Non-cloud calls need CloudAllowed on the API root and a connected account; without
        // either, no session is started.
        if (!CallTranslateLogic.CloudAllowed(Host.Api.ApiRoot)) return;
        if (Host.Connector.Account is not { } acc) return;
        StartSession(c, new ApiTranslateBackend(Host.Api, acc.OwnerId, acc.LocationId), socketLocation: acc.LocationId);
    }

    /// <summary>
    /// Wires the session's events and publishes it as Session before the loop starts, so the first
    /// iteration and any early frames see it. The loop runs fire-and-forget under a fresh token,
    /// and Changed then lets every view render the new session.
    /// </summary>
    private void StartSession(PhoneCallView c, ITranslateBackend backend, string? socketLocation)
    {
        var session = new CallTranslateSession(
            c.Id, backend, new PrefsTranslateMemory(Host.Prefs, () => Host.Sub), () => UiTag)
        {
            // Tells the session to expect auto-translation whenever the call carries a
            // TranslateAuto value.
            AutoExpected = c.TranslateAuto is not null
        };
        session.Changed += OnSession;
        session.Kick += Wake;
        Session = session;
        var cts = new CancellationTokenSource();
        _loop = cts;
        _ = LoopAsync(session, socketLocation, cts.Token);
        Changed?.Invoke();
    }

    /// <summary>Сессия карточки <paramref name="callId"/>. Нет — значит другая трубка ведётся.</summary>
    public CallTranslateSession? For(string callId) => Session?.CallId == callId ? Session : null;

    /// <summary>Кадр сокета наблюдения: перевод — сессии.</summary>
    public void OnSignal(System.Text.Json.JsonElement raw)
    {
        // Frames are dropped when no session is running or the frame does not parse; the loop is
        // woken only when the session reports that the frame changed something.
        if (Session is not { } s || TranslateFrame.Parse(raw, Host.Sub) is not { } f) return;
        if (s.OnFrame(f)) Wake();
    }

    /// <summary>
    /// Engine changes are marshalled to the dispatcher. If the followed call is gone or no longer
    /// active, the session stops and Changed hides the views.
    /// </summary>
    private void OnEngine() => _shell.Dispatcher.BeginInvoke(() =>
    {
        if (Session is not { } s) return;
        if (Host.Engine is not { } e || !e.Calls.Any(x => x.Id == s.CallId && x.IsActive))
        { Stop(); Changed?.Invoke(); }
    });

    /// <summary>
    /// Updates the socket first, so a state that becomes active or busy opens the socket before the
    /// views redraw.
    /// </summary>
    private void OnSession() { SyncSocket(); Changed?.Invoke(); }

    /// <summary>
    /// Order matters: the loop is cancelled before the session is cleared. Stop does not raise
    /// Changed itself; the callers that need a redraw do that.
    /// </summary>
    private void Stop()
    {
        _loop?.Cancel(); _loop?.Dispose(); _loop = null;
        StopSocket();
        if (Session is { } s) { s.Changed -= OnSession; s.Kick -= Wake; }
        Session = null;
        if (_cloudBackend is { } cb) { cb.Updated -= Wake; cb.Dispose(); _cloudBackend = null; }
    }

    /// <summary>
    /// TrySetResult makes repeated wakes harmless. Before the first wait, _kick is null and this
    /// does nothing.
    /// </summary>
    private void Wake() => _kick?.TrySetResult();

    /// <summary>
    /// Each pass looks up the call and ends the loop once the call is missing or inactive. It polls
    /// only while talking, then ticks the session, syncs the socket and waits. Poll failures other
    /// than cancellation are logged by type name and the loop continues.
    /// </summary>
    private async Task LoopAsync(CallTranslateSession s, string? locationId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var call = Host.Engine?.Calls.FirstOrDefault(x => x.Id == s.CallId);
            if (call is null || !call.IsActive) break;
            if (call.IsTalking)
            {
                // Passed as a function so the poll resolves the call reference only when it needs
                // one.
                string? Fallback() => FallbackCallRef(call);
                try { await s.PollAsync(Fallback, ct); }
                catch (Exception e) when (e is not OperationCanceledException)
                { Host.Log.Warn("translate", $"my-translate: {e.GetType().Name}"); }
                // A cancel during the poll ends the loop before Tick or socket work runs on a
                // session that has been stopped.
                if (ct.IsCancellationRequested) break;
            }
            s.Tick();
            if (locationId is not null) SyncSocket(locationId);
            // RunContinuationsAsynchronously keeps the Wake caller, often the UI thread, from
            // running the loop's next pass inline.
            _kick = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var wait = s.WaitSec(call.IsTalking);
            // WhenAny never throws, so a cancelled delay simply ends the wait and the while
            // condition exits. The wait lasts until WaitSec elapses or Wake completes the kick.
            await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(wait), ct), _kick.Task);
        }
    }

    /// <summary>Ссылка на звонок для опроса: серверный id записи, иначе у входящего — id АТС.</summary>
    private string? FallbackCallRef(PhoneCallView call)
        => PhoneShellFeatures.Features(_shell).Recorder.ServerCallId(call.Id) is { } srv ? srv
            : call.Outgoing ? null : call.PbxCallId;

    /// <summary>
    /// The socket is needed when a session exists, its state is active or busy, and a location is
    /// known. The checks only start or stop on a change, so repeated calls are idempotent.
    /// </summary>
    private void SyncSocket(string? locationId = null)
    {
        if (locationId is not null) _socketLoc = locationId;
        bool need = Session is { } s && (PhoneTranslateStates.IsActive(s.Ui.State) || s.Ui.Busy) && _socketLoc is not null;
        if (need && _socket is null) StartSocket(_socketLoc!);
        else if (!need && _socket is not null) StopSocket();
    }

    /// <summary>
    /// The owner id is passed only when the connected account belongs to this location; otherwise
    /// null is passed. The socket runs on the thread pool and sends translate-signal frames back to
    /// the dispatcher.
    /// </summary>
    private void StartSocket(string locationId)
    {
        var cts = new CancellationTokenSource();
        _socket = cts;
        var client = Host.SocketOf(Host.Connector.Account is { } acc && acc.LocationId == locationId ? acc.OwnerId : null, locationId)
            .Coach(new ClientWebSocketCoachTransport());
        var token = cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // A true result from RunAsync is logged as the socket being closed by permissions,
                // leaving the loop's polling as the only source of updates.
                if (await client.RunAsync(locationId, f =>
                {
                    if (f is CoachFrame.TranslateSignal t) _shell.Dispatcher.BeginInvoke(() => OnSignal(t.Raw));
                }, token))
                    Host.Log.Info("translate", "сокет кадров перевода закрыт по правам — только опрос");
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    /// <summary>
    /// Cancelling ends RunAsync; the OperationCanceledException it raises is caught inside the
    /// socket task.
    /// </summary>
    private void StopSocket() { _socket?.Cancel(); _socket?.Dispose(); _socket = null; }

    // ===== мост: только отображение =====

    /// <summary>Пункт меню карточки: только в разговоре и только когда ведётся сессия этого звонка.</summary>
    public MenuItem? MenuItem(PhoneCallView c, CallView view)
    {
        // No menu item unless the call is talking, this call's session is the one running, and its
        // entry is not Hidden.
        if (!c.IsTalking || For(c.Id) is not { } s || s.Ui.Entry == TranslateEntry.Hidden) return null;
        var head = new StackPanel();
        head.Children.Add(new TextBlock { Text = PhoneStrings.CtrMenu });
        // Only active states add the accent-colored status caption under the title.
        if (PhoneTranslateStates.IsActive(s.Ui.State))
        {
            var label = Kit.Caption(PhoneStrings.Table.Get(PhoneTranslateStates.LabelKey(s.Ui.State)));
            label.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Accent.Brush");
            head.Children.Add(label);
        }
        var item = new MenuItem { Header = head };
        item.TestId("call.translate").A11yName(PhoneStrings.CtrMenu);
        item.Click += (_, _) => view.OpenTranslate(c);
        return item;
    }

    /// <summary>Строка перевода с последней фразой. По тапу — окно.</summary>
    private readonly System.Windows.Controls.StackPanel _lineHost = new();
    private readonly System.Windows.Controls.Button _line = new()
    {
        Background = Brushes.Transparent, BorderThickness = new Thickness(0),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
        Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 6, 0, 0)
    };
    private readonly System.Windows.Controls.StackPanel _lineBox = new();
    private readonly System.Windows.Controls.TextBlock _lineText = Kit.Caption("");
    private readonly System.Windows.Controls.TextBlock _phrase = Kit.Text("", "Garvora.Text.Body");
    private readonly ContentControl _flow = new()
    {
        Margin = new Thickness(8, 0, 8, 0)
    };
    /// <summary>
    /// Id of the card that currently hosts the line, and the action its tap should run.
    /// </summary>
    private string? _lineFor;
    private Action? _openLine;

    /// <summary>Строка перевода карточки <paramref name="c"/>; один экземпляр переносится между карточками.</summary>
    public UIElement LineFor(PhoneCallView c, Action open)
    {
        (_lineHost.Parent as Panel)?.Children.Remove(_lineHost);
        // The host was just detached from its previous panel, because a WPF element can have only
        // one parent before it is returned for the new card.
        _lineFor = c.Id;
        _openLine = open;
        _line.Content = _lineBox;
        _phrase.FontStyle = FontStyles.Italic;
        _phrase.TextAlignment = _lineText.TextAlignment = TextAlignment.Center;
        _phrase.TextWrapping = _lineText.TextWrapping = TextWrapping.Wrap;
        RenderLine();
        RenderFlow();
        return _lineHost;
    }

    /// <summary>
    /// Shows a flow block only for the session of the card that hosts the line; with no block the
    /// slot collapses.
    /// </summary>
    private void RenderFlow()
    {
        var session = _lineFor is { } id ? For(id) : null;
        FrameworkElement? block = session is null ? null : CallTranslateFlow.Block(session, LangName, false, _openLine);
        _flow.Content = block;
        _flow.Visibility = block is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RenderLine()
    {
        // The line reads the session only through the card it is attached to, so it hides when
        // another call is being followed.
        TranslateUi? ui = _lineFor is { } id ? For(id)?.Ui : null;
        // Shown only in an active state.
        if (ui is null || !PhoneTranslateStates.IsActive(ui.State)) { _line.Visibility = Visibility.Collapsed; return; }
        bool stuck = ui.Stuck;
        // Precedence: stuck error, then switching, then same language, then the live line naming
        // the guest language, then the state's line key, falling back to its label key.
        _lineText.Text = stuck ? PhoneStrings.CtrLineError
            : ui.Switching ? PhoneStrings.CtrSwitching
            : ui.SameLang ? PhoneStrings.CtrTkSameLang
            : ui.State == PhoneTranslateState.Live ? PhoneStrings.Table.Format(ui.LiveLineKey, ("lang", GuestName(ui)))
            : PhoneStrings.Table.Get(PhoneTranslateStates.LineKey(ui.State) ?? PhoneTranslateStates.LabelKey(ui.State));
        if (stuck) _lineText.Foreground = Kit.Red;
        else _lineText.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        var src = ui.State == PhoneTranslateState.Live ? ui.LastPhrase : null;
        // Long phrases are cut: 200 characters become the first 157 plus an ellipsis, while 160
        // characters or fewer pass through unchanged.
        _phrase.Text = src is { Length: > 160 } ? src[..157] + "…" : src ?? "";
        _phrase.Visibility = string.IsNullOrEmpty(src) ? Visibility.Collapsed : Visibility.Visible;
        // The button's accessible name combines the status and the phrase, so screen readers hear
        // both.
        _line.A11yName(src is null ? _lineText.Text : $"{_lineText.Text}. {src}");
        _line.Visibility = Visibility.Visible;
    }

    // ===== чип на живом звонке: состояние в модели, здесь — текст и место =====

    /// <summary>Что рисовать чипом на карточке. Вне сессии этого звонка и вне разговора — Hidden.</summary>
    public TranslateChipUi ChipUi(PhoneCallView c)
    {
        // Outside this call's session or outside talking, a hidden chip is returned with empty
        // texts and no actions.
        if (For(c.Id) is not { } s || !c.IsTalking) return new(PhoneTranslateChipState.Hidden, "", "", false, false, default);
        return CallTranslateChip.Ui(
            s.Ui,
            k => PhoneStrings.Table.Get(k),
            (k, a) => PhoneStrings.Table.Format(k, a),
            LangName);
    }

    /// <summary>
    /// The last under-row without suggestions is fed back into UnderRow, so preroll content can
    /// persist between renders; _keptFor resets it when the session's call changes.
    /// </summary>
    private TranslateUnderRow _kept = TranslateUnderRow.Empty;
    private string? _keptFor;

    /// <summary>Ряд под чипом: предложения языка и предварительный перевод — только в сессии звонка.</summary>
    private string? _underFor;
    private readonly UiaGroup _under = new()
    {
        Margin = new Thickness(0, 4, 0, 0),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center
    };
    private readonly StackPanel _underBox = new();
    private TranslateUnderRow? _underShown;
    /// <summary>
    /// Detaches the shared row from its old card, points it at this call and clears _underShown, so
    /// the next render rebuilds even when the row is unchanged.
    /// </summary>
    public UIElement? UnderRow(PhoneCallView c)
    {
        (_under.Parent as Panel)?.Children.Remove(_under);
        _underFor = c.Id;
        _underShown = null;
        RenderUnder();
        return _under;
    }

    private void RenderUnder()
    {
        if (_underFor is not { } id || For(id) is not { } s) { _under.Visibility = Visibility.Collapsed; return; }
        if (_keptFor != s.CallId) { _keptFor = s.CallId; _kept = TranslateUnderRow.Empty; }
        var row = CallTranslateChip.UnderRow(s.Ui, _kept);
        // Suggestions are stripped from the kept row, so each render takes them only from the
        // current Ui.
        _kept = row with { Suggest = [] };
        // Record equality skips rebuilding the children when nothing visible changed.
        if (row == _underShown) return;
        _underShown = row;
        _underBox.Children.Clear();
        if (row.Suggest.Count > 0)
        {
            var head = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var title = Kit.Caption(PhoneStrings.CtrSuggestTitle);
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(0, 0, 8, 6);
            head.Children.Add(title);
            foreach (var code in row.Suggest)
            {
                var lang = LangName(code);
                // Each suggestion chip picks its language code through the session when tapped.
                head.Children.Add(PhoneChips.Toggle(lang, false, PhoneTranslateModel.AnchorSuggest(code),
                                                  PhoneStrings.CtrSuggestA11y(lang), () => s.PickSuggestedAsync(code)));
            }
            _underBox.Children.Add(head);
        }
        if (row.PrerollTranslation is { } t)
        {
            var prev = new StackPanel();
            var text = Kit.Text(PhoneStrings.CtrPrerollText(t), "Garvora.Text.Body");
            text.TextWrapping = TextWrapping.Wrap;
            text.TextAlignment = TextAlignment.Center;
            prev.Children.Add(text);
            if (row.PrerollOriginal is { } o)
            {
                var original = Kit.Caption(PhoneStrings.CtrPrerollOriginal(o));
                original.TextWrapping = TextWrapping.Wrap;
                original.TextAlignment = TextAlignment.Center;
                prev.Children.Add(original);
            }
            // The accessible name repeats both texts, so the group reads as one sentence.
            var prevName = row.PrerollOriginal is { } srcName
                ? $"{PhoneStrings.CtrPrerollText(t)}. {PhoneStrings.CtrPrerollOriginal(srcName)}"
                : PhoneStrings.CtrPrerollText(t);
            _underBox.Children.Add(UiaGroup.Of(prev, "translate-preroll-text", prevName));
        }
        // The row collapses when it has neither suggestions nor a preroll.
        _under.Visibility = _underBox.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Чип на карточке. Null — на этом звонке чип не показывается.
    /// Правый клик и клавиша меню открывают то же окно, что пункт меню.</summary>
    public FrameworkElement? Chip(PhoneCallView c, Action openSheet)
    {
        // Returns null whenever ChipUi says the chip is not visible.
        var ui = ChipUi(c);
        if (!ui.Visible) return null;
        var chip = PhoneChips.Toggle(ui.Label, ui.On, "call-toggle-translate", ui.A11y, () => TapAsync(c, openSheet));
        // An error (tap to retry) replaces the text label with a refresh icon.
        if (ui.State == PhoneTranslateChipState.Error)
        {
            chip.Content = new GarvoraIcon { Concept = "refresh", VerticalAlignment = VerticalAlignment.Center };
        }
        if (ui.Highlight)
        {
            chip.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            chip.FontWeight = FontWeights.SemiBold;
        }
        if (ui.State == PhoneTranslateChipState.Unavailable) chip.Opacity = 0.6;
        // A chip with no tap action is disabled.
        chip.IsEnabled = ui.Tap != PhoneTranslateChipTap.None;
        chip.ToolTip = PhoneStrings.CtrChipHotkey("Ctrl+Shift+T");
        AutomationProperties.SetAcceleratorKey(chip, "Ctrl+Shift+T");
        // Right click and the context-menu keys (Apps, Shift+F10) mark the event handled and open
        // the sheet instead of toggling.
        chip.MouseRightButtonUp += (_, e) => { e.Handled = true; openSheet(); };
        chip.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Apps || (e.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift))
            { e.Handled = true; openSheet(); }
        };
        return UiaGroup.Of(chip, "call.translateChip", PhoneStrings.CtrChip);
    }

    /// <summary>Ctrl+Shift+T: то же, что тап по чипу, если чип виден.</summary>
    public bool Hotkey(PhoneCallView c, Action openSheet)
    {
        // Returns whether the hotkey was consumed; the tap runs fire-and-forget.
        if (!ChipUi(c).Visible) return false;
        _ = TapAsync(c, openSheet);
        return true;
    }

    /// <summary>По тапу чипа: действие по состоянию чипа; после переключения — сообщение сессии, если есть.</summary>
    private async Task TapAsync(PhoneCallView c, Action openSheet)
    {
        if (For(c.Id) is not { } s) return;
        // The action comes from a fresh ChipUi, so it matches the current session state and not
        // the state when the chip was drawn.
        switch (ChipUi(c).Tap)
        {
            case PhoneTranslateChipTap.Sheet: openSheet(); return;
            case PhoneTranslateChipTap.Off: await s.SetOnAsync(false); break;
            case PhoneTranslateChipTap.On: await s.ChipOnAsync(); break;
            case PhoneTranslateChipTap.Retry:
                // A retry turns translation on again if it can be toggled; otherwise the dialog
                // opens.
                if (s.Ui.CanToggle) await s.ChipOnAsync();
                else { openSheet(); return; }
                break;
            default: return;
        }
        // The session is read again after the await, because it may have been stopped or replaced.
        // A toast appears only if the session has a message key and the shell is still loaded.
        var rendered = For(c.Id);
        if (rendered?.Ui?.MessageKey is not { } msg || !_shell.IsLoaded) return;
        GarvoraToasts.Show(_shell, PhoneStrings.Table.Get(msg));
    }

    /// <summary>
    /// Builds a new prefs-backed memory on each read, so the list reflects the current prefs and
    /// the current Sub.
    /// </summary>
    public IReadOnlyList<string> Recent => new PrefsTranslateMemory(Host.Prefs, () => Host.Sub).Recent;

    /// <summary>
    /// Codes not found in the language table are shown as the raw code.
    /// </summary>
    public string LangName(string code)
        => CallTranslateLanguages.ByCode(code) is { } lang ? CallTranslateLogic.DisplayName(lang, UiTag) : code;

    public string GuestName(TranslateUi u)
    {
        // A guest language of "auto" shows the detected language if there is one, and otherwise
        // the generic auto label.
        if (u.GuestLang != "auto") return LangName(u.GuestLang);
        return u.Detected is { } detected ? LangName(detected) : PhoneStrings.CtrAuto;
    }
}
