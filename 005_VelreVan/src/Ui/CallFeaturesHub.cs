/*
 * Joins a window's phone to its call features. It builds a connect client and a call recorder on
 * the host's API and PA operation store, and keeps the device's lines cached for a minute. It also
 * builds the WPF sheets for choosing how to call, ordering a connect call, picking the default
 * line, recording, and handling consultation, park and conference. One hub exists per shell and
 * one CallFeatures per engine, both held in ConditionalWeakTables. Changes from ops, Connect,
 * Recorder and CallFeatures end in the Changed event or a coalesced re-render of the last
 * CallView. That view is known only after Tick or CallRows has bound it.
 */
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.CallTranslate;
using VelreVan.Device;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Core.Support;
using Garvora.Voip;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelreVan.Ui;

/// <summary>
/// Оболочка, склеивающая core.Calls с телефоном: линии, панель звонка, перезвон. Одна на окно —
/// один телефон, одни линии.
/// </summary>
internal sealed class CallFeaturesHub
{
    /// <summary>
    /// The window this hub belongs to; every host service (API, ops, engine, prefs, log) is reached
    /// through its Host.
    /// </summary>
    private readonly PhoneShell _shell;

    /// <summary>
    /// Private, so For is the only way in, which keeps one hub per shell.
    /// </summary>
    private CallFeaturesHub(PhoneShell shell)
    {
        _shell = shell;
        var host = shell.Host;
        // The lambdas read Scope and Sub on each call, so an account switch is seen without
        // rebuilding Connect; the key is "sub:owner", or null when either part is missing.
        Connect = new PhoneConnect(new PaConnectBackend(new ApiConnectBackend(host.Api), host.Ops),
            () => Scope?.Owner, () => host.Sub is { } d && Scope is { } s ? d + ":" + s.Owner : null);
        // The recorder backend reads the scope lazily and maps a call id to the engine's PA call
        // reference; with no engine that mapping yields null.
        Recorder = new CallRecorder(
            new PaRecordBackend(new ApiRecordBackend(host.Api, () => Scope), host.Ops,
                id => host.Engine?.PaCallRefFor(id)), null);
        // Captured on the constructing thread so that Changed handlers, which touch WPF elements,
        // run on this dispatcher whatever thread raised Ops.Changed.
        var ui = Dispatcher.CurrentDispatcher;
        host.Ops.Changed += view =>
            _ = ui.InvokeAsync(() =>
            {
                Changed?.Invoke();
            });
        // Unlike ops changes, Connect changes are forwarded on the thread that raised them.
        Connect.Changed += () => Changed?.Invoke();
        // A manually entered own number is remembered per subscriber; with no Sub it is not
        // stored.
        Connect.ManualAccepted += phone =>
        {
            if (host.Sub is { } own)
                host.Prefs.RememberMyPhone(own, phone);
        };
        // Recorder changes go through a filter that re-renders only when the visible call's
        // recording state really moved.
        Recorder.Changed += RecorderChanged;
        Recorder.Event += (_, ev) =>
            Toast(T(VelreVan.Calls.PhoneText.Of(ev.Key)));
        // Attach runs now as well as on Loaded, because the shell may already be loaded; the
        // _attached guard makes repeats harmless.
        Attach();
        shell.Loaded += (_, _) => Attach();
        shell.Unloaded += (_, _) => Detach();
        // A forced first load of lines, not awaited; its result arrives through Changed.
        _ = RefreshAsync(true);
    }

    /// <summary>Кому принадлежат линии: устройство телефона.</summary>
    private (string Owner, string Location)? Scope
    {
        // Null means the signed-in account is not a phone device; every caller treats that as "no
        // lines".
        get
        {
            if (_shell.Host.Connector.Account is not PhoneDeviceAccount account)
                return null;
            return (account.OwnerId, account.LocationId);
        }
    }

    public PhoneConnect Connect { get; }
    public CallRecorder Recorder { get; }

    /// <summary>Линии устройства с учётом ещё не подтверждённых операций PA.</summary>
    public PhoneMyLines Lines
    {
        // Reads overlay the pending PA operations on the cached lines, falling back to the raw
        // cache when the projection gives null; the setter writes the raw cache only.
        get => PaSelfProjection.Lines(_lines, _shell.Host.Ops.View) ?? _lines;
        private set => _lines = value;
    }

    public event Action? Changed;
    /// <summary>
    /// MinValue makes the first non-forced refresh pass the TTL check.
    /// </summary>
    private DateTimeOffset _linesAt = DateTimeOffset.MinValue;
    private PhoneMyLines _lines = PhoneMyLines.None;
    /// <summary>
    /// Set while a refresh runs; a second call during that time returns at once instead of waiting.
    /// </summary>
    private bool _linesBusy;

    private static readonly TimeSpan LinesTtl = TimeSpan.FromMinutes(1);

    /// <summary>Склейка линий, консультация и парковка. Создаётся при первом обращении, когда есть движок.</summary>
    public CallFeatures? Calls
    {
        get
        {
            // Built only once an engine exists; before that the property stays null and callers
            // use ?. to skip call features.
            if (_calls is null && _shell.Host.Engine is { } engine)
            {
                // Keyed by engine, so several hubs over the same engine share one CallFeatures and
                // its consult, park and room state.
                _calls = ByEngine.GetValue(engine,
                    e => new CallFeatures(new EngineCallLegs(e)));
                _calls.RoomName = PhoneStrings.Conference;
                // If the shell is detached now, Attach subscribes later; subscribing here too
                // would add the handlers twice.
                if (_attached)
                    Subscribe(_calls, true);
            }
            return _calls;
        }
    }

    private CallFeatures? _calls;

    /// <summary>
    /// Weak keys: the table does not keep a closed shell alive, and its hub goes with it.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, CallFeaturesHub> ByShell = new();

    /// <summary>Склейка звонков этого окна. Одна на окно — см. <see cref="ByShell"/>.</summary>
    public static CallFeaturesHub For(PhoneShell shell) =>
        ByShell.GetValue(shell, s => new CallFeaturesHub(s));

    static readonly ConditionalWeakTable<PhoneEngine, CallFeatures> ByEngine = new();

    /// <summary>
    /// Idempotent; subscribes only to an existing CallFeatures, since the Calls getter subscribes
    /// one created later.
    /// </summary>
    private void Attach()
    {
        if (_attached)
            return;
        _attached = true;
        if (_calls is not null)
            Subscribe(_calls, true);
    }

    /// <summary>
    /// Mirrors Attach, so Loaded/Unloaded cycles leave exactly one or zero subscriptions.
    /// </summary>
    private void Detach()
    {
        if (!_attached)
            return;
        _attached = false;
        if (_calls is not null)
            Subscribe(_calls, false);
    }

    /// <summary>
    /// Add and remove are kept symmetric; the _attached flag in Attach, Detach and Calls is what
    /// stops double subscription.
    /// </summary>
    private void Subscribe(CallFeatures f, bool on)
    {
        if (on)
        {
            f.Notice += OnNotice;
            f.Changed += QueueCallRender;
        }
        else
        {
            f.Notice -= OnNotice;
            f.Changed -= QueueCallRender;
        }
    }

    private void OnNotice(PhoneText t) => Toast(T(t));

    /// <summary>Линии с PA. Кешируется на минуту; force — мимо кеша.</summary>
    public async Task RefreshAsync(bool force = false)
    {
        // Example: last load 30 s ago and force false gives a skip; 70 s ago it reloads; while
        // another refresh runs even force is skipped.
        if (_linesBusy || (!force && DateTimeOffset.UtcNow - _linesAt < LinesTtl))
            return;
        _linesBusy = true;
        try
        {
            // Without a scope the lines are cleared and Connect is not refreshed, but the finally
            // block still raises Changed and queues a render.
            if (Scope is not (var owner, var sub))
            {
                Lines = PhoneMyLines.None;
                return;
            }
            try
            {
                var lines = await _shell.Host.Api.MyLinesAsync(owner, sub);
                Lines = lines;
                _linesAt = DateTimeOffset.UtcNow;
            }
            catch (PhoneApiException ex) when (ex.Status is 403 or 404)
            {
                Lines = PhoneMyLines.None;
                _linesAt = DateTimeOffset.UtcNow;
            }
            catch (PhoneApiException ex)
            {
                _shell.Host.Log.Warn("lines", $"my-lines: {ex.Status} {ex.Code}");
            }
            // Connect is refreshed after the lines, including after a logged error; the finally
            // block then clears the busy flag and notifies both the listeners and the call view.
            await Connect.RefreshAsync();
        }
        finally { _linesBusy = false; Changed?.Invoke(); QueueCallRender(); }
    }

    /// <summary>Линия связи — отдельно от звонка: её можно заказать, не открывая окна.</summary>
    public PhoneClickLine? ConnectLine => Connect.LineFor(Scope?.Location);

    /// <summary>Развилка для одного номера: обычная линия, связь, входящая, чужая. Каталог остаётся в <see cref="CallWays"/>.</summary>
    public IReadOnlyList<CallWay> Ways(string number) => Ways(number, null);

    /// <summary>
    /// The connect option is planned as busy while a session exists whose step is not terminal.
    /// </summary>
    private IReadOnlyList<CallWay> Ways(string number, CallLinePick? selected) =>
        CallWays.Plan(Lines, ConnectLine, number, Connect.Active is { Step.Terminal: false }, selected);

    /// <summary>Пункт в меню звонка появляется, только если есть способы звонка.</summary>
    public void AddWaysMenuItem(ContextMenu menu, string number, string name)
    {
        // No menu item at all when the number has no ways.
        if (Ways(number).Count == 0)
            return;
        var item = new MenuItem { Header = PhoneStrings.WaysOther };
        item.Click += (_, _) => _ = ShowWaysAsync(number, name);
        menu.Items.Add(item);
    }

    /// <summary>Все способы звонка листом; недоступные видны, но не нажимаются.</summary>
    public async Task ShowWaysAsync(string number, string? name, string? translateLang = null)
    {
        // Same guard as the menu item, since the sheet may also be opened directly.
        if (Ways(number).Count == 0)
            return;
        // Lines and the selection live outside Render, so they survive each rebuild of the sheet;
        // a null selection gives CallWays' initial pick.
        var lines = CallWays.Lines(Lines, number);
        var selected = CallWays.Selected(lines, null);
        var query = "";
        CallWay? picked = null;
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.WaysTitle,
            PrimaryText = PhoneStrings.Cancel,
            ShowSecondary = false,
        };
        // Render replaces this control's whole content, so choosing a line rebuilds the sheet with
        // ways recomputed for that line.
        var host = new ContentControl();
        void Render()
        {
            var box = new StackPanel();
            box.Children.Add(Kit.Caption(name is null ? number : name + " · " + number));
            var ways = Ways(number, selected);
            if (lines.Count > 0)
            {
                var picker = new StackPanel().TestId("dial.waysLine");
                picker.Children.Add(Kit.Label(PhoneStrings.LwLine, 10));
                var list = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.DialWaysLine));
                // The query is captured outside Render, so a rebuilt sheet recreates the box with
                // the same text.
                if (CallWays.Searchable(lines))
                {
                    var search = new TextBox { Text = query, Margin = new Thickness(0, 4, 0, 4), MinHeight = 32 }.TestId("line_search");
                    AutomationProperties.SetName(search, PhoneStrings.LineSearch);
                    search.ToolTip = PhoneStrings.LineSearch;
                    // Typing rebuilds only the line list, not the whole sheet, so the search box
                    // is not recreated while in use.
                    search.TextChanged += (_, _) => { query = search.Text; StackView(); };
                    picker.Children.Add(Kit.Caption(PhoneStrings.LineSearch));
                    picker.Children.Add(search);
                }
                picker.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                StackView();
                box.Children.Add(picker);
                box.Children.Add(Kit.Caption(PhoneStrings.LwWaysViaLine, 10));

                void StackView()
                {
                    list.Children.Clear();
                    // The auto row is marked when the selection is auto; another row is marked
                    // when its Via matches and the selection is not auto, so at most one of the
                    // two kinds is ticked.
                    foreach (var p in CallWays.Filter(lines, query))
                        list.Children.Add(LinePickRow(p,
                            p.Auto ? selected?.Auto == true : p.Via == selected?.Via && selected?.Auto != true,
                            () =>
                            {
                                // Picking a line changes which ways are offered, hence a full
                                // Render rather than StackView.
                                selected = p;
                                Render();
                            }));
                }
            }

            foreach (var w in ways)
                box.Children.Add(WayRow(w, () =>
                {
                    // Only an enabled way row can set picked; cancelling leaves it null.
                    picked = w;
                    dialog.RequestClose(true);
                }));
            host.Content = box.TestId("call_ways_sheet");
        }

        Render();
        dialog.Content = host;
        await GarvoraDialogs.ShowAsync(this._shell, dialog);
        // App ways dial directly through the chosen Via; Mobile ways start a connect order; any
        // other kind or no pick does nothing.
        if (picked is { Kind: CallWayKind.App } w)
            DialVia(number, name, w.Via, translateLang);
        else if (picked is { Kind: CallWayKind.Mobile } c)
            await StartConnectAsync(number, c.Via);
    }

    /// <summary>
    /// Disabled picks become a dimmed Border rather than a button: they stay visible and announced
    /// but cannot be clicked.
    /// </summary>
    static FrameworkElement LinePickRow(CallLinePick p, bool current, Action pick)
    {
        string name = p.Auto ? PhoneStrings.LineAuto
            : p.IsDefault ? p.Line.Label + " · " + PhoneStrings.LineDefaultMark
            : p.Line.Label;
        var face = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        face.Children.Add(Kit.Text((current ? "✓ " : "") + name, "Garvora.Text.Section"));
        if (p.Number is { } number)
            face.Children.Add(Kit.Caption(T(number)));
        var inboundOnly = PhoneStrings.LwInboundOnly;
        if (p.InboundOnly)
            face.Children.Add(Kit.Colored(Kit.Caption("⚠ " + inboundOnly, 2), "Garvora.Brand.Warning.Brush").TestId("dial.lineInboundOnly"));
        if (p.Hint is { } hint)
            face.Children.Add(Kit.Caption(T(hint), 2));
        // Automation name, e.g. current "Office" that is inbound-only gives "✓ Office, " followed
        // by the inbound-only text; OfType drops the null part when not inbound-only.
        var announce = (current ? "✓ " : "") + string.Join(", ", new[] { name, p.InboundOnly ? inboundOnly : null }.OfType<string>());
        if (!p.Enabled)
        {
            var frozen = new Border { Child = face, Padding = new Thickness(12, 8, 12, 8), MinHeight = 56, Opacity = .55, Margin = new Thickness(0, 4, 0, 0) };
            AutomationProperties.SetName(frozen, announce);
            return frozen.TestId(p.TestId);
        }
        var b = Kit.Button(name, false, p.TestId, pick);
        b.Content = face;
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.MinHeight = 56;
        b.Margin = new Thickness(0, 4, 0, 0);
        AutomationProperties.SetName(b, announce);
        // The current line is highlighted through theme resources, so theme changes reach it.
        if (current)
        {
            b.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            b.SetResourceReference(Control.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        }
        return b;
    }

    /// <summary>
    /// Same shape as LinePickRow: disabled ways are a dimmed, non-clickable Border named by their
    /// title.
    /// </summary>
    static FrameworkElement WayRow(CallWay w, Action pick)
    {
        var face = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        var title = T(w.Title);
        face.Children.Add(Kit.Text(title, "Garvora.Text.Section"));
        face.Children.Add(Kit.Caption(T(w.Hint)));
        if (!w.Enabled)
        {
            var frozen = new Border
                { Child = face, Padding = new Thickness(12, 8, 12, 8), MinHeight = 56, Opacity = .55 };
            AutomationProperties.SetName(frozen, title);
            return frozen.TestId(w.TestId);
        }
        var b = Kit.Button(title, false, w.TestId, pick);
        b.Content = face;
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.MinHeight = 56;
        b.Margin = new Thickness(0, 4, 0, 0);
        return b;
    }

    /// <summary>Набор через выбранную линию; пока идёт другой звонок, не набирает.</summary>
    public void DialVia(string number, string? name, string? via, string? translateLang = null)
    {
        // With no engine nothing is dialled and no message shown.
        if (Engine is not { } engine)
            return;
        // Any call that is talking, ringing or calling blocks a new dial; held calls that are
        // neither do not.
        if (engine.Calls.Any(c => c.IsTalking || c.State is VoipCallState.Ringing or VoipCallState.Calling))
        {
            Toast(PhoneStrings.EndCallFirst);
            return;
        }
        var headers = DialTranslate.Headers(via, translateLang);
        // A null from Dial counts as failure and the calls view is not opened.
        if (engine.Dial(number, name, headers: headers) is null)
        {
            Toast(PhoneStrings.CannotCallNow);
            return;
        }
        _shell.ShowCalls();
    }

    /// <summary>Запрос на связь: линия-источник, под каким номером — выбирает менеджер сам.</summary>
    public async Task StartConnectAsync(string number, string? via = null)
    {
        // Returns silently unless the connect line exists and can be ordered.
        if (ConnectLine is not { CanOrder: true } line)
            return;
        // Recent own numbers only matter for manual lines; other lines offer only their own
        // numbers.
        var myNumbers = line.Manual ? RecentMyPhones() : [];
        // Non-manual with exactly one number picks it without a dialog; manual with no line
        // numbers and no recent numbers goes straight to typing one; every other case shows the
        // picker.
        var pick = !line.Manual && line.Numbers.Count == 1
            ? new ConnectPick(line.Numbers[0])
            : line.Manual && line.Numbers.Count == 0 && myNumbers.Count == 0
                ? await AskMyPhoneAsync(number)
                : await PickNumberAsync(line, myNumbers, number);
        if (pick is null)
            return;
        // Each pick built here sets exactly one of Own or Phone; a false result from Start or
        // StartManual stops before the progress sheet.
        bool ordered = pick.Own is { } own
            ? Connect.Start(line, own, number, via)
            : pick.Phone is { } phone
                && Connect.StartManual(line, phone, number, via);
        if (!ordered)
            return;
        await ShowConnectProgressAsync();
    }

    /// <summary>Недавние свои номера только этого пользователя.</summary>
    private IReadOnlyList<string> RecentMyPhones() =>
        _shell.Host.Sub is { } sub ? _shell.Host.Prefs.RecentMyPhones(sub) : [];

    /// <summary>
    /// Own is a number of the line; Phone is a typed or recent own phone for manual ordering.
    /// </summary>
    private sealed record ConnectPick(PhoneMyNumber? Own = null, string? Phone = null);

    /// <summary>Выбор номера для связи: номера линии, недавние свои номера или другой номер.</summary>
    private async Task<ConnectPick?> PickNumberAsync(PhoneClickLine line, IReadOnlyList<string> recent, string number)
    {
        // The picker either returns a pick or sets other, which opens manual entry after this
        // dialog closes.
        ConnectPick? picked = null;
        bool other = false;
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.CbChooseNumber,
            PrimaryText = PhoneStrings.Cancel,
            ShowSecondary = false,
        };
        var box = new StackPanel();
        box.Children.Add(Kit.Caption(PhoneStrings.CbHowItWorks));
        foreach (var n in line.Numbers)
        {
            var row = NumberRow(CallWays.NumberLabel(n), "connect_number_" + n.ConnectionId, () =>
            {
                picked = new ConnectPick(n);
                dialog.RequestClose(true);
            });
            // Line numbers are listed even when the line cannot connect, but disabled.
            row.IsEnabled = line.CanConnect;
            box.Children.Add(row);
        }
        var recentBox = new StackPanel();
        // Redraws the recent list; removing an entry rereads prefs, so the list shows what was
        // really kept.
        void Recent()
        {
            recentBox.Children.Clear();
            for (int i = 0; i < recent.Count; i++)
            {
                var phone = recent[i];
                var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
                var label = ManualPhone.Last4(phone);
                var remove = Kit.TextButton(PhoneStrings.CmRemoveRecent(label), "connect_manual_remove_" + i, () =>
                {
                    if (_shell.Host.Sub is { } own)
                        _shell.Host.Prefs.ForgetMyPhone(own, phone);
                    recent = RecentMyPhones();
                    Recent();
                });
                remove.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                var use = NumberRow(PhoneStrings.CmRecent(label), "connect_manual_recent_" + i, () =>
                {
                    picked = new ConnectPick(Phone: phone);
                    dialog.RequestClose(true);
                });
                use.Margin = new Thickness(0);
                // A recent number equal to the dialled one is disabled, since calling it back
                // would connect the number to itself.
                use.IsEnabled = !ManualPhone.Same(phone, number);
                row.Children.Add(use);
                recentBox.Children.Add(row);
            }
            if (recent.Count > 0)
                recentBox.Children.Add(Kit.Caption(PhoneStrings.CmRecentNote, 4));
        }
        Recent();
        box.Children.Add(recentBox);
        // A manual line offers "other number"; a pending manual line shows the same text dimmed
        // and unclickable.
        if (line.Manual)
            box.Children.Add(NumberRow(PhoneStrings.CmOtherNumber, "dial.connectManual", () =>
            {
                other = true;
                dialog.RequestClose(true);
            }));
        else if (line.ManualPending)
        {
            var pending = new StackPanel();
            pending.Children.Add(Kit.Text(PhoneStrings.CmOtherNumber, "Garvora.Text.Section"));
            pending.Children.Add(Kit.Caption(PhoneStrings.LineAfterPbxUpdate));
            box.Children.Add(new Border { Child = pending, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 6, 0, 0), Opacity = .55 }.TestId("dial.connectManual"));
        }
        dialog.Content = box.TestId("connect_number_sheet");

        await GarvoraDialogs.ShowAsync(_shell, dialog);
        // Manual entry opens only after the picker has closed.
        return other ? await AskMyPhoneAsync(number) : picked;
    }

    private static Button NumberRow(string text, string testId, Action pick)
    {
        var row = Kit.Button(text, false, testId, pick);
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = HorizontalAlignment.Left;
        row.MinHeight = 48;
        row.Margin = new Thickness(0, 6, 0, 0);
        return row;
    }

    /// <summary>Ввод своего номера вручную; отправить можно только корректный номер, не совпадающий с набираемым.</summary>
    private async Task<ConnectPick?> AskMyPhoneAsync(string number)
    {
        var input = new TextBox { MaxLength = 32, MinHeight = 32, Margin = new Thickness(0, 4, 0, 0) }.TestId("connect_manual_input");
        var label = PhoneStrings.CmMyPhoneLabel;
        AutomationProperties.SetName(input, label);
        var error = Kit.Colored(Kit.Caption("", 4), "Garvora.Brand.Danger.Brush").TestId("connect_manual_error");
        error.Visibility = Visibility.Collapsed;
        // Three outcomes: null is valid; a message names the problem; "" means not ready but
        // nothing to show, e.g. empty input, or an input Clean rejects that has only digits and
        // phone punctuation.
        string? Problem(string raw) =>
            ManualPhone.Clean(raw.Trim()) is { } ok
                ? ManualPhone.Same(ok, number) ? PhoneStrings.CmWhySameNumber : null
                : raw.Trim().Length > 0 && raw.Trim().Any(c => !(char.IsAsciiDigit(c) || c is '+' or ' ' or '-' or '(' or ')' or '.' or '/' or '\u00A0')) ? PhoneStrings.CmWhyMyPhoneInvalid : "";
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.CbChooseNumber,
            PrimaryText = PhoneStrings.CmCallMe,
            SecondaryText = PhoneStrings.Cancel,
            PrimaryTestId = "connect_manual_submit",
            SecondaryTestId = "connect_manual_cancel",
            IsPrimaryEnabled = false,
            CloseOnBackdrop = false,
        };
        // Keeps the submit button, error text and error visibility in step with the current input.
        void Check()
        {
            var problem = Problem(input.Text);
            dialog.IsPrimaryEnabled = problem is null;
            error.Text = problem ?? "";
            error.Visibility = error.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        input.TextChanged += (_, _) => Check();
        // Enter submits only when the input would pass; otherwise it falls through to the box.
        input.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || Problem(input.Text) is not null)
                return;
            e.Handled = true;
            dialog.RequestClose(true);
        };

        input.Loaded += (_, _) => input.Focus();
        // Initial run so the dialog opens with submit disabled and the error hidden.
        Check();
        var content = new StackPanel { MaxWidth = 460 };
        content.Children.Add(Kit.Caption(PhoneStrings.CmManualHint(number)));
        content.Children.Add(Kit.Caption(label, 10));
        content.Children.Add(input);
        content.Children.Add(error);
        dialog.Content = content.TestId("dial.connectManual");
        // The input is checked again after closing, so only a confirmed, valid, cleaned number
        // becomes a pick; cancel gives null.
        return await GarvoraDialogs.ShowAsync(_shell, dialog) && Problem(input.Text) is null && ManualPhone.Clean(input.Text) is { } phone
            ? new ConnectPick(Phone: phone) : null;
    }

    /// <summary>Ход заказа связи: шаг, причина, отмена. Закрытие окна снимает сессию.</summary>
    private async Task ShowConnectProgressAsync()
    {
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.WaysTitle,
            ShowSecondary = false,
            PrimaryTestId = "connect_hide",
        };
        var title = Kit.Text("", "Garvora.Text.Section").TestId("connect_progress_title");
        var detail = Kit.Caption("", 4);
        var bar = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 10, 0, 0) };
        var notice = Kit.Text("", "Garvora.Text.Body", 8).TestId("connect_notice");
        notice.Foreground = Kit.Red;
        // Cancel is fired without awaiting; the session's own Changed events update the sheet.
        var cancel = Kit.Button(PhoneStrings.CbCancel, false, "connect_cancel", () => Connect.CancelAsync());
        cancel.Margin = new Thickness(0, 12, 0, 0);
        var box = new StackPanel { MaxWidth = 460 };
        foreach (UIElement e in new UIElement[] { title, detail, bar, notice, cancel })
            box.Children.Add(e);
        dialog.Content = box.TestId("connect_progress");
        // После отмены или сбоя окно уходит само через 6 с.
        var autoHide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // The timer stops itself before closing, so it fires at most once.
        autoHide.Tick += (_, _) =>
        {
            autoHide.Stop();
            dialog.RequestClose(true);
        };
        void Render()
        {
            // When the session is gone, the sheet closes itself.
            if (Connect.Active is not { } session)
            {
                dialog.RequestClose(true);
                return;
            }
            var step = session.Step;
            var (head, note) = ConnectFlow.Text(step, session.Last4, session.Number, session.Fast);
            title.Text = T(head);
            detail.Text = note is null ? "" : T(note);
            detail.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
            bar.Visibility = step.Terminal ? Visibility.Collapsed : Visibility.Visible;
            // The notice text comes from the session's reason code and is hidden when there is
            // none.
            notice.Text = session.NoticeCode is { } code ? T(VelreVan.Calls.PhoneText.Of(ConnectFlow.ReasonKey(code))) : "";
            notice.Visibility = session.NoticeCode is null ? Visibility.Collapsed : Visibility.Visible;
            cancel.Visibility = step.Cancellable ? Visibility.Visible : Visibility.Collapsed;
            cancel.IsEnabled = session.CanCancel;
            dialog.PrimaryText = step.Terminal ? PhoneStrings.Done : PhoneStrings.SipClose;
            // Auto-close starts only on Failed and only once, however many renders follow.
            if (step.Phase is ConnectPhase.Failed && !autoHide.IsEnabled)
                autoHide.Start();
        }
        // Renders follow every Connect change while the sheet is open; the finally block
        // unsubscribes and dismisses the session however the dialog closed.
        Connect.Changed += Render;
        Render();
        try
        {
            await GarvoraDialogs.ShowAsync(_shell, dialog);
        }
        finally
        {
            Connect.Changed -= Render;
            autoHide.Stop();
            Connect.Dismiss();
        }
    }

    /// <summary>
    /// Строка «Линия по умолчанию»: выбор, если его можно менять, иначе только показ
    /// (<see cref="DefaultLineSetting"/>).
    /// </summary>
    public FrameworkElement DefaultLineRow()
    {
        var host = new ContentControl().TestId(PhoneUiElements.Id(PhoneUiElement.DialDefaultLine));
        void Publish()
        {
            // With no default-line setting the row stays collapsed until a later Changed brings
            // one.
            if (DefaultLineSetting.Of(Lines) is not { } s)
            {
                host.Visibility = Visibility.Collapsed;
                return;
            }
            // Changeable settings open the picker; otherwise the current line shows with the
            // manager note.
            host.Content = s.CanChange
                ? Kit.NavRow(PhoneStrings.DefaultLine, s.CurrentLabel, "default_line_change", () => PickDefaultAsync(s))
                : Kit.InfoRow(PhoneStrings.DefaultLine, s.CurrentLabel + " · " + PhoneStrings.ManagerCanChange);
            host.Visibility = Visibility.Visible;
        }
        // Removed on Unloaded; on Loaded it is removed before being added, so the first Loaded
        // after this line does not subscribe it twice.
        Changed += Publish;
        host.Unloaded += (_, _) => Changed -= Publish;
        host.Loaded += (_, _) => { Changed -= Publish; Changed += Publish; Publish(); };
        Publish();
        _ = RefreshAsync(true); // линии PA приходят асинхронно — строка появится сама
        return host;
    }

    /// <summary>Выбор линии по умолчанию; сохраняется операцией PA.</summary>
    private async Task PickDefaultAsync(DefaultLineSetting s)
    {
        PhoneLine? picked = null;
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.DefaultLine,
            PrimaryText = PhoneStrings.Cancel,
            ShowSecondary = false,
        };
        var box = new StackPanel();
        foreach (var l in s.Lines)
        {
            // The current default is matched by Via, not by reference.
            bool current = l.Via == s.Current?.Via;
            var face = new StackPanel();
            face.Children.Add(Kit.Text(current ? l.Label + " · " + PhoneStrings.LineDefaultMark : l.Label, "Garvora.Text.Section"));
            // The number is shown under the label only when it differs from it; a missing number
            // shows the provider text.
            var number = l.Number ?? PhoneStrings.LineNumberByProvider;
            if (number != l.Label)
                face.Children.Add(Kit.Caption(number));
            var row = Kit.Button(l.Label, false, "line_" + l.Via, () => { picked = l; dialog.RequestClose(true); });
            row.Content = face;
            row.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.HorizontalContentAlignment = HorizontalAlignment.Left;
            row.MinHeight = 56;
            row.Margin = new Thickness(0, 4, 0, 0);
            if (current)
                row.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            box.Children.Add(row);
        }
        dialog.Content = box.TestId("line_sheet");
        await GarvoraDialogs.ShowAsync(_shell, dialog);
        // Nothing is saved when cancelled, when the same line was chosen, or when there is no
        // device scope.
        if (picked is null || picked.Via == s.Current?.Via || Scope is null)
            return;
        try
        {
            // The saved lines keep the inbound-only data of the raw cache; a null result leaves
            // the cache as it is.
            var saved = await PaCallActions.SetDefaultLineAsync(_shell.Host.Ops, picked.Via);
            if (saved is not null)
                Lines = saved.KeepInboundOnly(_lines);
            // Stamping the cache stops a non-forced refresh within the next minute from
            // overwriting the saved result.
            _linesAt = DateTimeOffset.UtcNow; Changed?.Invoke();
            Toast(PhoneStrings.DefaultLineChanged(picked.Label));
        }
        catch (PhoneApiException ex)
        {
            // Offline errors get the no-internet toast; others are mapped by
            // DefaultLineSetting.ErrorKey.
            Toast(ex.Offline ? PhoneStrings.NoInternet : T(VelreVan.Calls.PhoneText.Of(DefaultLineSetting.ErrorKey(ex))));
        }
        catch (VelreVan.Offline.PaOpException ex)
        {
            // An op result without a string key falls back to the needs-PBX reason.
            Toast(T(VelreVan.Calls.PhoneText.Of(ex.Result.StringKey ?? "PaReasonNeedsPbx")));
        }
    }

    /// <summary>
    /// Formats a PhoneText through the string table, passing each argument as a key name and a
    /// boxed value.
    /// </summary>
    public static string T(PhoneText t) =>
        PhoneStrings.Table.Format(t.Key, t.Args.Select(a => ((string)a.Key, (object)a.Value)).ToArray());

    private void Toast(string text) => GarvoraToasts.Show(this._shell, text);

    private PhoneEngine? Engine => _shell.Host.Engine;

    // === Панель активного звонка ===

    private WeakReference<CallView>? _callView;
    /// <summary>
    /// _renderQueued coalesces renders; _attached tracks whether CallFeatures events are
    /// subscribed.
    /// </summary>
    private bool _renderQueued, _attached;

    /// <summary>
    /// Called from Tick and CallRows, so whichever call view was rendered last becomes the render
    /// and recording target.
    /// </summary>
    private void Bind(CallView view, PhoneCallView c)
    {
        // Держим только последнюю отрисованную панель звонка.
        _callView = new WeakReference<CallView>(view);
        _recordFor = c.Id;
        _ = Calls; // склейка поднимается за первым же вызовом, иначе меню показало бы пустые места
    }

    private string? _recordFor;       // звонок, чью запись сейчас видно
    private CallRecordState _lastRecord;
    private TextBlock? _recordText;   // таймер записи в панели звонка

    /// <summary>
    /// At most one BeginInvoke is pending; nothing is queued when no view was bound or the view has
    /// been collected.
    /// </summary>
    private void QueueCallRender()
    {
        if (_renderQueued || _callView is not { } weak || !weak.TryGetTarget(out var view))
            return;
        _renderQueued = true;
        view.Dispatcher.BeginInvoke(() =>
        {
            // The flag clears before rendering, so changes raised during the render can queue
            // another one.
            _renderQueued = false;
            if (view.IsLoaded)
                view.Render();
        });
    }

    /// <summary>
    /// Re-renders only when the bound call's recording state differs from the last one shown.
    /// </summary>
    private void RecorderChanged()
    {
        if (_recordFor is null)
            return;
        var state = Recorder.State(_recordFor);
        if (state == _lastRecord)
            return;
        _lastRecord = state;
        QueueCallRender();
    }

    /// <summary>Перерисовка по записи идёт через <see cref="RecorderChanged"/>; здесь — только то, что держится у открытого окна.</summary>
    public void Tick(CallView view, PhoneCallView c)
    {
        Bind(view, c);
        // With no engine the talking-call count defaults to 1.
        Recorder.TickAsync(c.Id, c.Number, c.IsTalking, Engine?.Calls.Count(x => x.IsTalking) ?? 1);
        // The timer text is updated in place, so a running recording does not re-render the whole
        // panel each tick.
        if (_recordText is not null && Recorder.Seconds(c.Id) is { } sec)
            _recordText.Text = RecordOnText(sec);
    }

    /// <summary>Строки под звонком: состав конференции и запись. null — если показывать нечего.</summary>
    public UIElement? CallRows(CallView view, PhoneCallView c)
    {
        Bind(view, c);
        var rows = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        if (Calls?.HostRoom(c.Id) is { } room)
            AddRoomNotes(rows, c, room);
        AddRecordRow(rows, c);
        // Null lets the caller skip the rows entirely when neither room notes nor a recording row
        // were added.
        return rows.Children.Count == 0 ? null : rows;
    }

    private void AddRoomNotes(Panel box, PhoneCallView c, RoomInfo room)
    {
            // The count adds one for the host: members A and B give ConferenceMembers(3) followed
            // by " · A, B".
            string who = PhoneStrings.ConferenceMembers(room.Members.Count + 1)
                + (room.Members.Count > 0 ? " · " + string.Join(", ", room.Members) : "");
            box.Children.Add(Kit.Text(who, "Garvora.Text.Body").TestId("call_conference_members"));
            box.Children.Add(Kit.Caption(PhoneStrings.ConferenceHostHint));
            // Participants who failed to join are listed in red with a button that dismisses these
            // notes for the call.
            if (room.NotJoined.Count > 0)
            {
                var warn = Kit.Text(
                    string.Join("\n", room.NotJoined.Select(n => PhoneStrings.AddParticipantFailed(n))),
                    "Garvora.Text.Body", 4).TestId("call_add_failed");
                warn.Foreground = Kit.Red;
                box.Children.Add(warn);
                box.Children.Add(Kit.TextButton(PhoneStrings.Done, "call_add_failed_done",
                    () => { Calls?.DismissNotes(c.Id); }));
            }
    }

    private void AddRecordRow(Panel box, PhoneCallView c)
    {
        // The shown state is recorded, so RecorderChanged compares against what this render
        // displayed.
        var rs = Recorder.State(c.Id);
        _lastRecord = rs;
        _recordText = null;   // в меню мог остаться таймер от прошлого рендера
        // Idle shows nothing; Starting shows a caption; every other phase shows a row with a stop
        // button.
        if (rs.Session.Phase == RecordPhase.Idle)
            return;
        if (rs.Session.Phase == RecordPhase.Starting)
        {
            box.Children.Add(Kit.Caption(PhoneStrings.RecordStarting).TestId("record-starting"));
            return;
        }
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4), LastChildFill = true };
        var stop = Kit.Button(PhoneStrings.RecordStop, false, "record-stop",
            () => { _ = Recorder.StopAsync(c.Id); });
        stop.IsEnabled = rs.Session.Phase != RecordPhase.Stopping; // чтобы не ушёл дважды
        DockPanel.SetDock(stop, Dock.Right);
        row.Children.Add(stop);
        // While consent is awaited a wait text stands in for the timer.
        if (rs.Session.Phase == RecordPhase.Consent)
            row.Children.Add(Kit.Text(PhoneStrings.RecordConsentWait, "Garvora.Text.Body")
                .TestId("record-consent"));
        else
        {
            _recordText = Kit.Text(RecordOnText(Recorder.Seconds(c.Id) ?? 0), "Garvora.Text.Section")
                .TestId("record-indicator");
            _recordText.Foreground = Kit.Red;
            _recordText.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(_recordText);
        }
        box.Children.Add(row);
    }

    /// <summary>
    /// Seconds become mm:ss, e.g. 75 gives "01:15".
    /// </summary>
    private static string RecordOnText(int sec) =>
        "⏺ " + PhoneStrings.RecordOn($"{sec / 60:00}:{sec % 60:00}");

    // === Меню звонка: конференция, парковка, запись ===

    public bool IsRoomHost(PhoneCallView c) => Calls?.HostRoom(c.Id) is not null;

    public string? StartAddParticipant(PhoneCallView c, string target, string? name) =>
        Calls?.StartConsult(c.Id, target, name, ConsultPurpose.AddParticipant);

    public void AddMoreItems(ItemsControl menu, PhoneCallView c, CallView view)
    {
        // Idle means call features exist, this call has no consult, and no other call is active;
        // with no engine the last part counts as true.
        bool idle = Calls is { } f && f.ConsultFor(c.Id) == null
            && (Engine is not { } e || !e.Calls.Any(x => x.Id != c.Id && x.IsActive));
        if (Calls is { } calls && Lines.Conference && idle && c.IsTalking)
            menu.Items.Add(Item(PhoneStrings.AddParticipant, PhoneUiElements.Id(PhoneUiElement.CallAddParticipant),
                () => view.OpenAddParticipant(c)));
        // Parking also needs this call to be neither a room host nor a room call.
        if (Calls is { } calls2 && Lines.ParkSupported && idle && c.IsTalking && calls2.HostRoom(c.Id) == null && !calls2.IsRoomCall(c))
            menu.Items.Add(Item(PhoneStrings.Park, PhoneUiElements.Id(PhoneUiElement.CallPark),
                () =>
                {
                    // A null park token means another call is in the way.
                    if (calls2.StartPark(c.Id) is { } t)
                        view.ShowConsult(c, t);
                    else
                        Toast(PhoneStrings.OtherCallFirst);
                }));
        // Record appears only for a talking call whose recorder state allows a start.
        if (c.IsTalking && Recorder.State(c.Id).CanStart)
            menu.Items.Add(Item(PhoneStrings.Record, PhoneUiElements.Id(PhoneUiElement.CallRecord), () => _ = RecordSheetAsync(c)));
    }

    private static MenuItem Item(string text, string testId, Action act)
    {
        var mi = new MenuItem { Header = text };
        mi.TestId(testId);
        mi.Click += (_, _) => act();
        return mi;
    }

    /// <summary>Перед записью — лист с правилами записи; запись начинается только после подтверждения.</summary>
    private async Task RecordSheetAsync(PhoneCallView c)
    {
        // Without a recording policy no sheet is shown and recording cannot start from here.
        if (Recorder.State(c.Id).Policy is not { } p)
            return;
        var box = new StackPanel { MaxWidth = 460 };
        // The sheet's lines come from the policy, with region codes and ISO dates turned into
        // display text.
        foreach (var line in RecordSheet.Lines(p, RegionName, LawDate))
            box.Children.Add(Kit.Text(T(line), "Garvora.Text.Body", 6));
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.RecordTitle,
            Content = box.TestId("record-sheet"),
            PrimaryText = PhoneStrings.RecordBegin,
            PrimaryTestId = "record-begin",
            SecondaryText = PhoneStrings.Cancel,
            ShowSecondary = true,
        };
        // Recording starts only when the dialog returns true from the begin button.
        if (await GarvoraDialogs.ShowAsync(_shell, dialog))
            await Recorder.StartAsync(c.Id);
    }

    /// <summary>
    /// Unknown region codes give null instead of throwing.
    /// </summary>
    private static string? RegionName(string code)
    {
        try { return new System.Globalization.RegionInfo(code).DisplayName; }
        catch (ArgumentException) { return null; }
    }

    // Дата ISO показывается в культуре пользователя; нераспознанная остаётся как есть.
    private static string? LawDate(string iso) => DateTime.TryParseExact(iso, "yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
        ? d.ToString("d", System.Globalization.CultureInfo.CurrentCulture) : iso;

    /// <summary>Часть консультации, которой владеет склейка; true — панель обязана отпустить консультацию.</summary>
    public bool OwnsConsult(PhoneCallView held, PhoneCallView consult, Panel body, Action clear)
    {
        // False leaves the consult panel to the caller; true means this hub has filled the body.
        if (Calls is not { } f)
            return false;
        var park = f.Park(consult);
        bool merging = f.Merging(held.Id) || f.Merging(consult.Id);
        var room = f.HostRoom(held.Id);
        // The hub owns the consult only for a park, a merge in progress, or a room hosted by the
        // held call.
        if (park == null && !merging && room == null)
            return false;

        var boxChildren = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        boxChildren.Children.Add(Kit.Text(PhoneStrings.ConsultWaiting(held.Name ?? held.Number), "Garvora.Text.Body")
            .TestId("call_waiting_party"));
        // During a merge only the waiting and starting texts are shown, with no buttons.
        if (merging)
        {
            boxChildren.Children.Add(Kit.Text(PhoneStrings.ConferenceStarting, "Garvora.Text.Section", 6)
                .TestId("call_conference_starting"));
            body.Children.Add(Kit.Card(boxChildren).TestId("call_consult"));
            return true;
        }
        var buttons = new UniformButtonRow(2);
        // Returning to the caller hangs up the consult, takes the held call off hold, then lets
        // the panel clear its state.
        void Unretained()
        {
            Engine?.Hangup(consult.Id);
            Engine?.Hold(held.Id, false);
            clear();
        }
        var cancel = Kit.Button(PhoneStrings.ReturnToCaller, false, "consult_return",
            Unretained);
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        Button merge;
        // A park consult shows the park text; Done completes the park and is disabled while
        // parking is in progress.
        if (park != null)
        {
            boxChildren.Children.Add(Kit.Text(T(park.Text), "Garvora.Text.Section", 6)
                .TestId(park.TestId));
            merge = Kit.Button(PhoneStrings.Done, false, "consult_park_done",
                () => f.CompletePark(held.Id, consult.Id));
            merge.IsEnabled = park.CanComplete && !f.Parking(held.Id);
        }
        else
        {
            boxChildren.Children.Add(Kit.Text(consult.IsTalking
                    ? PhoneStrings.ConsultTalking(consult.Name ?? consult.Number)
                    : PhoneStrings.ConsultCalling(consult.Name ?? consult.Number), "Garvora.Text.Body"));
            merge = Kit.Button(PhoneStrings.Merge, false, "consult_merge",
                () => f.Merge(held.Id, consult.Id));
            // Merge is enabled only when CallFeatures allows it with the lines' conference
            // capability.
            merge.IsEnabled = f.CanMerge(held.Id, consult, Lines.Conference);
        }

        merge.HorizontalAlignment = HorizontalAlignment.Stretch;
        buttons.Add(merge);
        buttons.Add(cancel);
        boxChildren.Children.Add(buttons.Panel);
        body.Children.Add(Kit.Card(boxChildren).TestId("call_consult"));
        return true;
    }

    /// <summary>Кнопка «Объединить», если склейка это позволяет; иначе null.</summary>
    public UIElement? MergeButton(PhoneCallView held, PhoneCallView consult)
    {
        // Null when there are no call features or the merge is not allowed.
        if (Calls is not { } f || !f.CanMerge(held.Id, consult, Lines.Conference))
            return null;
        var merge = Kit.Button(PhoneStrings.Merge, false, "consult_merge",
            () => f.Merge(held.Id, consult.Id));
        merge.HorizontalAlignment = HorizontalAlignment.Stretch;
        merge.MinHeight = 44;
        merge.Margin = new Thickness(4, 8, 4, 0);
        return merge;
    }
}
