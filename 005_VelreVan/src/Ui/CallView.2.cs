/*
 * Shows one active call at a time, with an optional second "consult" call beside it, and rebuilds
 * the whole visual tree on every Render from the engine's list of active calls. Tick refreshes
 * only the parts that change over time: the status text, the sound-check lines, the quality row
 * and an open quality sheet. Some elements are created once and reused on each rebuild: the status
 * line, caller card, quality row, check lines and ring panel. Each is detached from its old parent
 * before it is added again, because a WPF element can have only one parent. Transfer, deflect,
 * add-participant, quality and translate sheets all open in one host through OpenSheet, which also
 * renders again so the buttons reflect the open sheet. The main call, consult call, keypad, dialed
 * digits and card number are held in fields that Render, Tick and the sheet callbacks all read and
 * change.
 */
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Check;
using VelreVan.Ui.Ring;
using VelreVan.UiModel;
using VelreVan.Contacts;
using VelreVan.NumberCard;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Garvora.Auth.UI;
using Garvora.Voip;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Garvora.Voip.Rtc;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace VelreVan.Ui;

/// <summary>Экран прямого звонка. Один звонок в одном взгляде и в одно-два
/// касания; второй вызов встаёт рядом — переключение это касание, конференция
/// ещё одно. Вид пересобирается по событию изменения, живой таймер — Tick.</summary>
public sealed class CallView : UserControl
{
    /// <summary>
    /// Width in device-independent units at which the sheet stops covering the screen. At an
    /// ActualWidth of 860 or more, LayoutSheet docks it in the second column beside the main frame.
    /// </summary>
    private const double SideSheetFrom = 860;

    private readonly PhoneShell _shell;
    private readonly Grid _root;
    private readonly Border _mainFrame;
    private readonly DockPanel _topBar;
    private readonly StackPanel _top;
    private readonly StackPanel _consultSlot;
    private readonly ContentControl _actionsSlot;
    private readonly ContentControl _bottomSlot;
    private readonly Border _sheetHost;
    private readonly TextBlock _status;
    private readonly ContentControl _card;
    private readonly CallQualityRow _quality;
    private readonly TextBlock _checkLine;
    private readonly TextBlock _checkLeft;

    /// <summary>
    /// The call chosen as main. Main prefers it, so the screen does not jump to another call when
    /// one appears. Tick and the hotkey look the call up by this id.
    /// </summary>
    private string? _callId;
    /// <summary>
    /// The second call shown in the consult slot. Render clears it once that call is no longer
    /// active.
    /// </summary>
    private string? _consultId;
    /// <summary>
    /// When true, the DTMF keypad replaces the six-button grid. It is reset whenever the main call
    /// changes.
    /// </summary>
    private bool _keypad;
    /// <summary>
    /// Digits sent in the current call. Only the last 24 are kept.
    /// </summary>
    private string _dialed = "";
    /// <summary>
    /// The number the caller card was built or is loading for. LoadCardAsync compares against it to
    /// drop stale results, and setting it to null forces a reload on the next Render.
    /// </summary>
    private string? _cardFor;
    private UserControl? _sheet;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Incoming panel kept across rebuilds. It is paired with _ringFor, the id of the call it was
    /// built for.
    /// </summary>
    private IncomingRingPanel? _ring;
    private string? _ringFor;

    public CallView(PhoneShell shell)
    {
        _shell = shell;
        // Tapping the quality row opens the quality sheet and fills it at once with the current
        // figures, instead of leaving it empty until the next Tick. Closing the sheet renders
        // again.
        _quality = new CallQualityRow(() =>
        {
            var sheet = new CallQualitySheet(() => { CloseSheet(); Render(); });
            OpenSheet(sheet);
            if (_callId is { } cid) sheet.Update(Engine.QualityOf(cid)?.Figures);
        });
        // First column, star-sized, holds the main frame. The auto-sized second column holds the
        // sheet when it is docked.
        _root = new Grid();
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Keeps the call layout phone-width even in a wide window.
        _mainFrame = new Border { MaxWidth = 480 };
        _topBar = new DockPanel { Margin = new Thickness(8, 4, 8, 0), MinHeight = 44 };
        _top = new StackPanel { Margin = new Thickness(16, 0, 16, 8) };
        _consultSlot = new StackPanel { Margin = new Thickness(16, 0, 16, 0) };
        _actionsSlot = new ContentControl { Margin = new Thickness(8, 4, 8, 0) };
        _bottomSlot = new ContentControl
        {
            Margin = new Thickness(8, 12, 8, 16),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Stays collapsed until OpenSheet puts a sheet into it.
        _sheetHost = new Border { Visibility = Visibility.Collapsed };
        _status = Kit.Caption("");
        _card = new ContentControl();
        _checkLine = Kit.Text("", "Garvora.Text.Section");
        _checkLeft = Kit.Text("", "Garvora.Text.Body");
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // верхняя строка
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // лейбл/имя/кнопки
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // консульт
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // действия
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // повесить трубку
        // Прокрутка только над кнопками: нижний блок стоит на месте, центр
        // подпирает экран ровным краем, нет — едет вслед.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _top,
        };
        _scroll = scroll;
        // The ring panel's AvailableHeight depends on the viewport height, so it lays itself out
        // again whenever the scroll area resizes.
        scroll.SizeChanged += (_, _) => _ring?.Relayout();
        UIElement[] rows = { _topBar, scroll, _consultSlot, _actionsSlot, _bottomSlot };
        // Row index equals the position in the array: top bar 0, scrolling centre 1 (the only star
        // row), consult 2, actions 3, hang-up 4.
        for (int i = 0; i < rows.Length; i++) { Grid.SetRow(rows[i], i); grid.Children.Add(rows[i]); }
        _mainFrame.Child = grid;
        _root.Children.Add(_mainFrame);
        // Док правой карты заезжает на поверхность, а не вырастает из неё:
        // своя заливка, слева разделитель границы.
        _sheetHost.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        _sheetHost.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        _root.Children.Add(_sheetHost);
        Content = _root;
        // Lays the sheet out again when the window width crosses the docking threshold.
        SizeChanged += (_, _) => LayoutSheet();
        PreviewKeyDown += OnKey;
        // The hub is looked up once. The handler is attached only while the view is loaded, so the
        // hub drops it after unload.
        var hub = NumberCardHub.Of(shell);
        Loaded += (_, _) => hub.CallerChanged += OnCallerChanged;
        Unloaded += (_, _) => hub.CallerChanged -= OnCallerChanged;
    }

    /// <summary>Панель входящего звонка: пересобираемый вид сохраняет её, пока
    /// звонок прежний — не сбрасывая набранное и вкладку «Ответ».</summary>
    private FrameworkElement RingPanelFor(PhoneCallView c)
    {
        // A new panel is built only when there is none or the incoming call changed. Otherwise the
        // same instance returns, keeping typed text and the selected tab.
        if (_ring is null || _ringFor != c.Id)
        {
            var panel = new IncomingRingPanel(c, RingHub.Of(_shell)) { Margin = new Thickness(0, 8, 0, 0) };
            // Returns null until both elements are loaded and the viewport has a height. Otherwise
            // it is the viewport height minus the panel grid's top within the scroll area, minus
            // 8. Example: a viewport of 600 with the grid top at 200 gives 392.
            panel.AvailableHeight = () =>
            {
                if (!panel.IsLoaded || !_scroll.IsLoaded || _scroll.ViewportHeight <= 0) return null;
                var top = panel.GridHost.TranslatePoint(new Point(0, 0), _scroll).Y;
                return _scroll.ViewportHeight - top - 8;
            };
            _ring = panel;
            _ringFor = c.Id;
        }
        // Detached from any earlier parent so _top can add it again.
        if (_ring.Parent is Panel p) p.Children.Remove(_ring);
        return _ring;
    }

    /// <summary>
    /// Reacts only when the changed number matches the card's number, as judged by SameNumber.
    /// </summary>
    private void OnCallerChanged(string number)
    {
        // Объявленный номер пришёл уже после карточки: иначе оставшейся навсегда.
        if (!NumberCardHistory.SameNumber(_cardFor, number)) return;
        _cardFor = null; // карточку собрать заново под исправленным номером
        Render();
    }

    private PhoneEngine Engine => _shell.Host.Engine;

    /// <summary>Главный вызов экрана: свой, а не сменившийся под рукой при
    /// исходящем; иначе — входящий, иначе первый, что не консульт.</summary>
    private PhoneCallView? Main(IReadOnlyList<PhoneCallView> calls)
        => calls.FirstOrDefault(c => c.Id == _callId)
           ?? calls.FirstOrDefault(c => c.IsRinging)
           ?? calls.FirstOrDefault(c => c.Id != _consultId);

    public void Render()
    {
        // Only active calls take part in choosing what to show.
        var active = Engine.Calls.Where(mm => mm.IsActive).ToList();
        var c = Main(active);
        // Runs after Main. A consult that has ended is forgotten, so the consult slot disappears
        // and the transfer button is enabled again.
        if (_consultId is { } consultGone && active.All(x => x.Id != consultGone)) _consultId = null;
        // Every Render clears all slots and rebuilds them from scratch.
        _topBar.Children.Clear();
        _top.Children.Clear();
        _consultSlot.Children.Clear();
        _actionsSlot.Content = null;
        _bottomSlot.Content = null;
        // With no call to show, any open sheet closes and the view stays empty.
        if (c is null) { CloseSheet(); return; }
        // Switching to a different main call discards the keypad state and the digits already
        // sent.
        if (_callId != c.Id) { _keypad = false; _dialed = ""; }
        _callId = c.Id;
        var view = _shell.View;
        var feats = PhoneShellFeatures.Features(_shell);

        // A sound-check call hides the avatar, line rows, caller card, translation rows and
        // deflect option.
        bool check = CheckHub.For(_shell.Host).Sound.IsCheckCall(c.Id);
        string? consultId = _consultId;
        var consult = consultId is not null ? active.FirstOrDefault(x => x.Id == consultId) : null;

        // Верхняя строка: справа — название точки учётной записи, слева — «Свернуть».
        var location = _shell.Host.Connector.Account?.LocationName;
        // The account's location is docked right and trimmed with an ellipsis at 220 wide.
        if (!string.IsNullOrEmpty(location))
        {
            var place = Kit.Caption(location);
            place.VerticalAlignment = VerticalAlignment.Center;
            place.TextTrimming = TextTrimming.CharacterEllipsis;
            place.TextWrapping = TextWrapping.NoWrap;
            place.MaxWidth = 220;
            DockPanel.SetDock(place, Dock.Right);
            _topBar.Children.Add(place);
        }
        // Minimize is offered only once the call is no longer ringing.
        if (!c.IsRinging)
        {
            var minBox = new StackPanel { Orientation = Orientation.Horizontal };
            minBox.Children.Add(new GarvoraIcon
            {
                Concept = "minimize",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            });
            minBox.Children.Add(new TextBlock { Text = PhoneStrings.Minimize, VerticalAlignment = VerticalAlignment.Center });
            var min = Kit.TextButton(PhoneStrings.Minimize, "call_minimize", _shell.MinimizeCall);
            min.Content = minBox;
            _topBar.Children.Add(min);
        }
        // As the last DockPanel child, this empty border fills the space that remains
        // (LastChildFill defaults to true).
        _topBar.Children.Add(new Border());

        string? displayName = NumberCardHub.Of(_shell).CallName(c.Number, c.Name);
        // During a sound check the headline shows the check title instead of the caller.
        if (check) displayName = PhoneStrings.SoundCheck;
        // A compact screen counts as keypad-open. The avatar is then dropped and the top gap
        // shrinks from 16 to 4.
        bool keypadOpen = _keypad || _shell.View.Size == PhoneUiSize.Compact;
        if (view.Visible(PhoneUiElement.CallAvatar) && consult is null && !check && !keypadOpen)
        {
            var avatar = Kit.Avatar(displayName, c.Number, 96);
            avatar.Margin = new Thickness(0, 16, 0, 12);
            _top.Children.Add(Centered(avatar).TestId(PhoneUiElements.Id(PhoneUiElement.CallAvatar)));
        }
        else _top.Children.Add(new Border { Height = keypadOpen ? 4 : 16 }); // когда аватара нет, зазор сжат: трубка не уходит за экран
        _top.Children.Add(Centered(Kit.Text(displayName ?? c.Number, "Garvora.Text.Headline")));
        // The number gets its own caption only when a name took the headline.
        if (displayName is not null && view.Visible(PhoneUiElement.CallCaller))
            _top.Children.Add(Centered(Kit.Caption(c.Number)).TestId(PhoneUiElements.Id(PhoneUiElement.CallCaller)));
        if (!check && CallLineRow.For(c) is { } lineRow) _top.Children.Add(lineRow.TestId(PhoneUiElements.Id(PhoneUiElement.CallLine)));
        if (!check && CloudLineUi.OriginRows(c) is { } cloudRows) _top.Children.Add(cloudRows);
        if (!check && TranslateAutoRow.For(c, CallTranslateHub.UiTagOf(_shell.Host)) is { } autoRow) _top.Children.Add(autoRow);
        // The auto-answer mode maps "intercom" and "page" to their own captions, and any other
        // value to the generic caption.
        if (c.AutoAnswered is { } aa)
            _top.Children.Add(Centered(Kit.Caption(aa switch
            {
                "intercom" => PhoneStrings.AaCallIntercom,
                "page" => PhoneStrings.AaCallPage,
                _ => PhoneStrings.AaCallAuto,
            })).TestId("call-auto-answered"));
        if (!check && !string.IsNullOrWhiteSpace(c.Place))
            _top.Children.Add(Centered(Kit.Caption(PhoneStrings.WorkCallAt(c.Place!))).TestId("call_place"));
        // The shared status block is detached and re-added, and Tick fills its text straight away
        // so it is not blank until the next timer tick.
        if (_status.Parent is Panel sp0) sp0.Children.Remove(_status);
        _status.Margin = new Thickness(0, 4, 0, 0);
        _top.Children.Add(Centered(_status));
        Tick();
        // Переподключение сеанса во время разговора — полоска предупреждения.
        // Короткий разрыв медиа при исправной сессии: честная полоска вместо
        // немого «Говорите».
        if (Engine.Line.Reconnecting && c.IsTalking)
            _top.Children.Add(Banner(StateBannerKind.Warning, PhoneStrings.Reconnecting)
                .TestId(PhoneUiElements.Id(PhoneUiElement.CallReconnecting)));
        else if (c.MediaReconnecting && c.IsActive)
            _top.Children.Add(Banner(StateBannerKind.Warning, PhoneStrings.Reconnecting)
                .TestId("call_media_reconnecting"));
        // No issue banner while on local hold, while the far end holds, during a media reconnect,
        // or for an issue code IssueText does not know.
        if (c.MediaIssue is { } issue && c.IsActive && !c.HeldLocal
            && c.State is not VoipCallState.OnHold && !c.MediaReconnecting && IssueText(issue) is { } issueText)
            _top.Children.Add(Banner(StateBannerKind.Error, issueText)
                .TestId($"call_media_issue_{issue}"));

        // Outside a non-check ringing call the ring panel is dropped, so the next incoming call
        // gets a fresh panel.
        if (c.IsRinging && !check)
        {
            // Встроенный дозвон: входящий звонок — одна панель.
            _top.Children.Add(RingPanelFor(c));
        }
        else _ring = null;

        // Отметка записи разговора.
        var rec = RecordingChip.For(_shell, c);
        rec.HorizontalAlignment = HorizontalAlignment.Center;
        _top.Children.Add(rec);

        // Проверка звука: под статусом — реплика «Скажите что-нибудь», потом
        // обратный отсчёт. Строки создаются в конструкторе и сюда только
        // встраиваются; карточку звонящего проверка не показывает.
        if (check)
        {
            var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 8) };
            // The two check lines are reused. They are detached, centred, set to wrap and boxed,
            // and SoundCheckTick fills their text.
            foreach (var line in new[] { _checkLine, _checkLeft })
            {
                if (line.Parent is Panel p) p.Children.Remove(line);
                line.HorizontalAlignment = HorizontalAlignment.Center;
                line.TextAlignment = TextAlignment.Center;
                line.TextWrapping = TextWrapping.Wrap;
                box.Children.Add(line);
            }
            _top.Children.Add(box);
            SoundCheckTick();
        }

        // Индикатор качества: один слот ниже статуса, только в разговоре.
        if (view.Visible(PhoneUiElement.CallQuality) && c.IsTalking && !c.HeldLocal)
        {
            var row = _quality.Root;
            if (row.Parent is Panel qp) qp.Children.Remove(row);
            _top.Children.Add(row.TestId(PhoneUiElements.Id(PhoneUiElement.CallQuality)));
        }

        // Бейдж маршрута медиа этого вызова; касание открывает окно качества.
        if (CloudLineUi.PathBadge(c, () => OpenSheet(new CallQualitySheet(() => { CloseSheet(); Render(); }))) is { } pathBadge)
            _top.Children.Add(pathBadge);

        var live = LiveAssistPanel.Of(_shell);
        // Быстрые тумблеры перевода.
        if (!c.IsRinging && !check)
        {
            var xhub = CallTranslateHub.Of(_shell);
            xhub.Follow(c);
            _top.Children.Add(live.Toggles(c, () => OpenTranslate(c)).TestId("call.quickToggles"));
            _top.Children.Add(xhub.UnderRow(c));
        }
        // Feature rows also appear during a sound check. Only ringing calls skip them.
        if (!c.IsRinging && feats.CallRows(this, c) is FrameworkElement extra)
            _top.Children.Add(extra.TestId(PhoneUiElements.Id(PhoneUiElement.CallState)));
        // Перевод речи, расшифровка и чек-лист разговора.
        if (!c.IsRinging && !check)
        {
            var xhub = CallTranslateHub.Of(_shell);
            xhub.Follow(c);
            _top.Children.Add(xhub.LineFor(c, () => OpenTranslate(c)));
            _top.Children.Add(live.Transcript(c).TestId("call.liveTranscript"));
            _top.Children.Add(live.Checklist(c).TestId("call.coachChecklist"));
        }
        if (!check) RenderCallerCard(c, view);
        // Подсказки коуча — только не при входящем.
        if (!c.IsRinging) _top.Children.Add(CoachPanel.For(_shell, c));

        // A ringing call gets reject, answer and optional deflect, then returns early. There is no
        // consult slot, action grid or hang-up button, and the open sheet is not laid out again.
        if (c.IsRinging)
        {
            // Во время проверки переадресации нет: отказ безопасен, ответ занял бы линию.
            var incoming = IncomingActions.Row(
                onReject: () => Engine.Reject(c.Id),
                onAnswer: () => Engine.Answer(c.Id),
                onDeflect: check || !Engine.CanDeflect(c.Id) ? null : () => OpenDeflect(c));
            // The desk-phone claim row, when offered, is stacked under the incoming buttons.
            if (ClaimDeskPhoneRow.For(_shell.Host, c) is { } claim)
            {
                var stack = new StackPanel();
                stack.Children.Add(incoming);
                stack.Children.Add(claim);
                _bottomSlot.Content = stack;
                return;
            }
            _bottomSlot.Content = incoming;
            return;
        }

        // Слот второго вызова: если консульт не берёт на себя конфигурация,
        // рисуется своя панель консульта.
        if (consult is not null && !feats.OwnsConsult(c, consult, _consultSlot, () => _consultId = null))
            _consultSlot.Children.Add(ConsultPanel(c, consult));

        // Действия: клавиатура сетки (тап — DTMF одного тона), меню и ряд «ещё».
        if (_keypad)
        {
            // Each tap appends one digit, keeps the last 24 and sends a single tone. For example,
            // a 25th digit pushes out the first. Closing the keypad goes back to the grid.
            _actionsSlot.Content = CallButtons.DtmfKeypad(_dialed, d =>
            {
                _dialed += d;
                if (_dialed.Length > 24) _dialed = _dialed[^24..];
                Engine.SendDtmf(c.Id, d);
            }, () => { _keypad = false; Render(); });
        }
        else
        {
        bool talking = c.IsTalking;
        // The outgoing states in which the mic button still works before the call connects.
        bool dialing = c.State is VoipCallState.Outgoing or VoipCallState.Dialing or VoipCallState.Ringing;
        // The host of a room cannot hold or transfer it.
        bool roomHost = feats.IsRoomHost(c);

        // Six buttons in a 3×2 grid: mic, audio, keypad, hold, transfer, more.
        var main = new UniformGrid { Columns = 3, Rows = 2 };
        main.Children.Add(CallButtons.Action(
            c.Muted ? "micOff" : "mic", PhoneStrings.Mic, c.Muted,
            enabled: talking || dialing,
            "call_mic", () => Engine.Mute(c.Id, !c.Muted),
            subtitle: c.Muted ? PhoneStrings.MicOff : PhoneStrings.MicOn,
            a11yName: c.Muted ? PhoneStrings.MicTurnOn : PhoneStrings.MicTurnOff));
        main.Children.Add(CallButtons.Action("audio", PhoneStrings.Audio, false, true,
            "call_audio", () => _ = AudioMenuAsync()));
        main.Children.Add(CallButtons.Action(
            "dialpad", PhoneStrings.Keypad, false, talking || c.State == VoipCallState.Ringing,
            "call_keypad", () => { _keypad = true; Render(); },
            a11yName: PhoneStrings.KeypadInCall));
        main.Children.Add(CallButtons.Action(
            c.HeldLocal ? "resume" : "hold",
            c.HeldLocal ? PhoneStrings.Resume : PhoneStrings.Hold, c.HeldLocal,
            enabled: talking && !roomHost, // державший конференцию не ставит её на удержание
            "call_hold", () => Engine.Hold(c.Id, !c.HeldLocal),
            subtitle: c.HeldLocal ? PhoneStrings.YouPutOnHold : null));
        // Перевод недоступен, пока идёт консульт.
        main.Children.Add(CallButtons.Action("transfer", PhoneStrings.Transfer,
            _sheet is CallTransferSheet { IsAdd: false },
            talking && _consultId is null && !roomHost, "call_transfer", () => OpenTransfer(c)));
        // Declared before it is assigned, so the click lambda can pass the button itself to the
        // menu as its anchor.
        Button? moreBtn = null;
        moreBtn = CallButtons.Action("more", PhoneStrings.More, false, true, "call_more", () =>
        {
            OpenMore(c, moreBtn!);
        });
        main.Children.Add(moreBtn);
        _actionsSlot.Content = main.TestId(PhoneUiElements.Id(PhoneUiElement.CallActions));
        }

        _bottomSlot.Content = CallButtons.Big("callEnd", Kit.Red, PhoneStrings.End, "call_end", () => Engine.Hangup(c.Id));

        // Открытый док раскладывается заново под текущую ширину.
        if (_sheet is not null) LayoutSheet();
    }

    /// <summary>Центрирует одну строку карточки вызова — в звонке всё стоит
    /// посередине.</summary>
    private static T Centered<T>(T e) where T : FrameworkElement
    {
        e.HorizontalAlignment = HorizontalAlignment.Center;
        if (e is TextBlock t) t.TextAlignment = TextAlignment.Center;
        return e;
    }

    private static StateBanner Banner(StateBannerKind kind, string text)
        => new() { Kind = kind, Text = text, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// held is the main call waiting on hold, and consult is the second call.
    /// </summary>
    private FrameworkElement ConsultPanel(PhoneCallView held, PhoneCallView consult)
    {
        var panel = new StackPanel();
        panel.Children.Add(Kit.Text(PhoneStrings.ConsultWaiting(held.Name ?? held.Number), "Garvora.Text.Body")
            .TestId("call_waiting_party"));
        panel.Children.Add(Kit.Text(
            consult.IsTalking ? PhoneStrings.ConsultTalking(consult.Name ?? consult.Number) : PhoneStrings.ConsultCalling(consult.Name ?? consult.Number),
            "Garvora.Text.Section", 4));
        // Конфигурация может дать кнопку объединения отдельной строкой.
        if (PhoneShellFeatures.Features(_shell).MergeButton(held, consult) is { } consultMerge)
            panel.Children.Add(consultMerge);
        var row = new UniformButtonRow(2);
        // Attended transfer joins the held caller to the consult, with a toast for failure or
        // success. The button is enabled only once the consult is talking.
        var join = Kit.Button(PhoneStrings.ConnectWith(consult.Name ?? consult.Number), false,
            "consult_join", () =>
            {
                if (!Engine.TransferAttended(held.Id, consult.Id))
                    GarvoraToasts.Show(this, PhoneStrings.TransferFailedOnLine);
                else GarvoraToasts.Show(this, PhoneStrings.Transferring(held.Name ?? held.Number));
            });
        join.IsEnabled = consult.IsTalking;
        // Hangs up the consult, takes the main call off hold and forgets the consult id.
        var back = Kit.Button(PhoneStrings.ReturnToCaller, false, "consult_return", () =>
        {
            Engine.Hangup(consult.Id);
            Engine.Hold(held.Id, false);
            _consultId = null;
        });
        // Both buttons stretch over their half of the row. Plain string content is wrapped in a
        // TextBlock so long names wrap inside the button.
        foreach (var b in new[] { join, back })
        {
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.MinHeight = 44; // ряд рассчитан на пальцы
            if (b.Content is string s) b.Content = new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            row.Add(b);
        }
        panel.Children.Add(row.Panel);
        return Kit.Card(panel, 4).TestId("call_consult");
    }

    /// <summary>
    /// Only two issue codes have text. Any other gives null, and Render then shows no banner.
    /// </summary>
    private static string? IssueText(string issue) => issue switch
    {
        "no_rtp_in" => PhoneStrings.CqNoAudioIn,
        "mic_silent" => PhoneStrings.CqMicSilent,
        _ => null,
    };

    /// <summary>Живой таймер — раз в секунду; вид по событию — без
    /// таймера.</summary>
    public void Tick()
    {
        // Nothing happens until Render has picked a call or while that call is missing from the
        // engine list.
        if (_callId is null) return;
        var c = Engine.Calls.FirstOrDefault(x => x.Id == _callId);
        if (c is null) return;
        // Once connected, the status is a timer of the time since ConnectedAt. Without ConnectedAt
        // it still reads "connecting".
        _status.Text = c.State switch
        {
            VoipCallState.Incoming => c.Answering ? PhoneStrings.Connecting : CallLineRow.IncomingTitle(c),
            VoipCallState.Outgoing or VoipCallState.Dialing or VoipCallState.Ringing => PhoneStrings.CallingName(c.Name ?? c.Number),
            VoipCallState.Held => PhoneStrings.YouPutOnHold,
            VoipCallState.OnHold => PhoneStrings.TheyPutOnHold,
            _ => c.ConnectedAt is { } t ? PhoneStrings.InCallTimer(Kit.Duration(DateTimeOffset.UtcNow - t)) : PhoneStrings.Connecting,
        };
        PhoneShellFeatures.Features(_shell).Tick(this, c);
        SoundCheckTick();
        // Индикатор качества: вычисление и обновление — только в разговоре.
        var quality = c.IsTalking ? Engine.QualityOf(c.Id) : null;
        if (c.IsTalking && _shell.View.Visible(PhoneUiElement.CallQuality))
            _quality.Update(quality, _shell.View.Setting(PhoneUiElement.CallQuality).Mode);
        // Окно открыто — таблица живая: пока разговор и звук не на холде.
        if (_sheet is CallQualitySheet sheet)
            sheet.Update(c.IsTalking && !c.HeldLocal ? quality?.Figures : null);
    }

    /// <summary>Проверка звука вживую: реплика, затем обратный отсчёт.</summary>
    private void SoundCheckTick()
    {
        var run = CheckHub.For(_shell.Host).Sound.Run;
        // Both lines are blanked when there is no call, no run, or the call is not the check call.
        if (_callId is null || run is null || !CheckHub.For(_shell.Host).Sound.IsCheckCall(_callId))
        {
            _checkLine.Text = _checkLeft.Text = "";
            return;
        }
        // The measuring phase shows its own line. Otherwise a known LeftSec shows the prompt and
        // the seconds left. With neither, the texts stay as they were.
        if (run.Phase == SoundCheckPhase.Measuring)
        {
            _checkLine.Text = PhoneStrings.CqMeasuring;
            _checkLeft.Text = "";
            _checkLine.TestId("sound_check_measuring");
        }
        else if (run.LeftSec is { } left)
        {
            _checkLine.Text = PhoneStrings.SoundCheckSpeak;
            _checkLeft.Text = PhoneStrings.SecondsLeft(left);
            _checkLine.TestId("sound_check_speak");
        }
        _checkLeft.TestId("sound_check_left");
    }

    /// <summary>
    /// Null or any unlisted path maps to the "unknown" word.
    /// </summary>
    internal static string MediaPathWord(MediaPath? path) => path switch
    {
        MediaPath.Direct => PhoneStrings.MediaPathDirect,
        MediaPath.TurnUdp => PhoneStrings.MediaPathTurnUdp,
        MediaPath.TurnTcp => PhoneStrings.MediaPathTurnTcp,
        MediaPath.TurnTls => PhoneStrings.MediaPathTurnTls,
        _ => PhoneStrings.MediaPathUnknown,
    };

    /// <summary>Визитка звонящего под кнопками; грузится один раз на номер,
    /// пока грузится — индикатор загрузки.</summary>
    private void RenderCallerCard(PhoneCallView c, PhoneUiPrefs view)
    {
        // No card when hidden in the settings, for numbers of five characters or fewer, or for
        // numbers starting with '*'. For example, "12345" gets none and "123456" gets one.
        if (!view.Visible(PhoneUiElement.CallCard) || c.Number.Length <= 5 || c.Number.StartsWith('*')) return;
        if (_card.Parent is Panel cp) cp.Children.Remove(_card);
        _card.Margin = new Thickness(0, 12, 0, 0);
        _top.Children.Add(_card.TestId(PhoneUiElements.Id(PhoneUiElement.CallCard)));
        // The same number keeps the card already loaded or loading, with no new request.
        if (_cardFor == c.Number) return;
        _cardFor = c.Number;
        _card.Content = new LoadingBox();
        // Loading runs without being awaited. The loading box shows until it finishes.
        _ = LoadCardAsync(c.Number);
    }

    private async Task LoadCardAsync(string number)
    {
        PhoneCallerCard card;
        // On an API error the "no card" caption is shown, but only if the card still belongs to
        // this number.
        try { card = await _shell.Data.CallerCardAsync(number); } catch (PhoneApiException) { if (_cardFor == number) _card.Content = Kit.Caption(PhoneStrings.NoCallCard); return; }
        // The number changed while waiting, so this result is dropped.
        if (_cardFor != number) return;
        if (card.IsEmpty) { _card.Content = Kit.Caption(PhoneStrings.KeptUnknownNumber); return; }
        var p = new StackPanel();
        p.Children.Add(Kit.Label(PhoneStrings.CallerCard));
        if (card.Counterparty is { } who) p.Children.Add(Kit.Text(who.Name, "Garvora.Text.Section"));
        // A null or zero count is skipped.
        if (card.LastCalls is > 0) p.Children.Add(Kit.Caption(PhoneStrings.CallsWithNumber(number) + ": " + card.LastCalls));
        // At most two visits and two orders are listed.
        foreach (var v in card.VisitList.Take(2)) p.Children.Add(Kit.Caption(v.At + " · " + v.Status));
        foreach (var o in card.OrderList.Take(2)) p.Children.Add(Kit.Caption(
            (o.AtMs is { } at ? DateTimeOffset.FromUnixTimeMilliseconds((long)at).ToLocalTime().ToString("d") : "") +
            (o.Total is { } total ? $" · {total:0.##}" : "") + (o.Number is { } n ? " · №" + n : "")));
        if (card.OpenCallbacks is > 0) p.Children.Add(Kit.Caption(PhoneStrings.NeedCallBack + ": " + card.OpenCallbacks));
        var actions = new WrapPanel();
        // Сохранить номер в свой контакт — общим SaveContactFlow.
        if (SaveContactFlow.Button(_shell, number, null, card) is { } save) actions.Children.Add(save);
        // Карточка номера — только для внешних номеров и при учётной записи.
        if (_shell.Host.Connector.Account is not null && SaveContactLogic.ExternalNumber(number) is { } ext)
            actions.Children.Add(Kit.TextButton(PhoneStrings.BrdNumTitle, "caller_number_card",
                () => NumberCardHub.Open(_shell, ext, card.Counterparty?.Name)));
        p.Children.Add(actions);
        _card.Content = Kit.Card(p);
    }

    private async Task AudioMenuAsync()
    {
        // The device picker opens only when media comes from RtcMediaFactory. Otherwise nothing
        // happens.
        if (_shell.Host.Media is not RtcMediaFactory media) return;
        var devices = await media.DevicesAsync();
        await GarvoraDialogs.ShowAsync(this, AudioDevicesUi.Picker(_shell.Host, devices));
    }

    private void OpenTransfer(PhoneCallView c) => OpenSheet(new CallTransferSheet(_shell, c.Name ?? c.Number,
        // Консульт: действующий уходит стоять, новый набирается под ним.
        onConsult: (number, name) =>
        {
            CloseSheet();
            // A consult is refused while any other call is active.
            if (Engine.Calls.Any(x => x.Id != c.Id && x.IsActive))
            { GarvoraToasts.Show(this, PhoneStrings.OtherCallFirst); return; }
            // The main call goes on hold and the consult is dialed at the same place. If dialing
            // fails the hold is released, and _callId is pinned to the held call so Main keeps it
            // as main.
            Engine.Hold(c.Id, true);
            _consultId = Engine.Dial(number, name ?? _shell.Data.NameOf(number), null, null, Engine.PlaceOf(c.Id));
            if (_consultId is null) Engine.Hold(c.Id, false); // набор не прошёл — удержание не уместно
            _callId = c.Id; // основной — снова наш, а не консульт — и тут же на экран
            Render();
        },
        onBlind: (number, _) =>
        {
            CloseSheet();
            // The toast shows only when the engine accepts the transfer. The view renders in both
            // cases.
            if (Engine.TransferBlind(c.Id, number))
                GarvoraToasts.Show(this, PhoneStrings.Transferring(c.Name ?? c.Number));
            Render();
        },
        onClose: CloseSheet));

    /// <summary>Перевод входящего на чужой номер — другой вызов не трогает.</summary>
    internal void OpenDeflect(PhoneCallView c)
    {
        // Pins the incoming call so this sheet and later renders stay on it. Choosing consult here
        // only closes the sheet.
        _callId = c.Id;
        OpenSheet(new CallTransferSheet(_shell, c.Name ?? c.Number,
            onConsult: (_, _) => CloseSheet(),
            onBlind: (number, name) =>
            {
                CloseSheet();
                if (Engine.Deflect(c.Id, number))
                    GarvoraToasts.Show(this, PhoneStrings.Transferring(name ?? number));
                Render();
            },
            onClose: CloseSheet,
            isDeflect: true,
            deflectOk: Engine.CanDeflectAny(c.Id)));
    }

    /// <summary>Добавить участника в действующий вызов: новый вызов встаёт
    /// консультом рядом с основным.</summary>
    internal void OpenAddParticipant(PhoneCallView c)
    {
        OpenSheet(new CallTransferSheet(_shell, "",
            onConsult: (number, name) =>
            {
                CloseSheet();
                // The configured features place the new call. A null id means another call blocks
                // it, which is reported with a toast.
                var consultId = PhoneShellFeatures.Features(_shell).StartAddParticipant(c, number, name ?? _shell.Data.NameOf(number));
                if (consultId is null) { GarvoraToasts.Show(this, PhoneStrings.OtherCallFirst); return; }
                _consultId = consultId;
                _callId = c.Id; // слот консульта нарисует Render по _consultId
                Render();
            },
            onBlind: (_, _) => CloseSheet(),
            onClose: CloseSheet,
            headerText: PhoneStrings.WhomToAdd));
    }

    /// <summary>Показывает консульт рядом с удержанным основным вызовом.</summary>
    internal void ShowConsult(PhoneCallView held, string consultId)
    {
        // Pins the held call as main and the given id as consult, then rebuilds.
        _consultId = consultId;
        _callId = held.Id;
        Render();
    }

    internal void OpenTranslate(PhoneCallView c) => OpenSheet(new CallTranslateSheet(
        CallTranslateHub.Of(_shell), c.Id, () => { CloseSheet(); Render(); }));

    /// <summary>
    /// Replaces any open sheet, shows the host, lays it out, then renders so the buttons reflect
    /// the open sheet.
    /// </summary>
    private void OpenSheet(UserControl sheet)
    {
        _sheet = sheet;
        _sheetHost.Child = sheet;
        _sheetHost.Visibility = Visibility.Visible;
        LayoutSheet();
        Render(); // кнопки отражают открытый док
    }

    private void CloseSheet()
    {
        // Does nothing when no sheet is open. It does not render, so callers call Render
        // themselves.
        if (_sheet is null) return;
        _sheet = null;
        _sheetHost.Child = null;
        _sheetHost.Visibility = Visibility.Collapsed;
        LayoutSheet();
    }

    /// <summary>Узкое окно: док накрывает экран целиком, основное убрано.
    /// Широкое: док справа, основное остаётся как сейчас.</summary>
    private void LayoutSheet()
    {
        // At a width of 900 the sheet sits in column 1, 400 wide with a left border, and the main
        // frame stays visible. At 700 with a sheet open, the sheet spans both columns at automatic
        // width and the main frame is collapsed.
        bool wide = ActualWidth >= SideSheetFrom;
        _mainFrame.Visibility = _sheet is not null && !wide ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumn(_sheetHost, wide ? 1 : 0);
        Grid.SetColumnSpan(_sheetHost, wide ? 1 : 2);
        _sheetHost.Width = wide ? 400 : double.NaN;
        _sheetHost.BorderThickness = new Thickness(wide ? 1 : 0, 0, 0, 0);
    }

    /// <summary>Ctrl+Shift+T поднимает окно перевода при разговоре; при
    /// открытом диалоге не срабатывает.</summary>
    internal bool HandleHotkey(KeyEventArgs e)
    {
        // Requires exactly Ctrl+Shift+T. Returning false leaves the key to the caller.
        if (e.Handled || e.Key != Key.T || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift)) return false;
        if (DialogHost.For(this)?.IsOpen == true) return false; // открыт диалог — горячая клавиша молчит
        if (_callId is null || Engine.Calls.FirstOrDefault(x => x.Id == _callId && x.IsActive) is not { } c) return false;
        // The key is marked handled only when the translate hub accepts it.
        if (!CallTranslateHub.Of(_shell).Hotkey(c, () => OpenTranslate(c))) return false;
        e.Handled = true;
        return true;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Escape matters only while a sheet is open and the key is not already handled.
        if (e.Key != Key.Escape || _sheet is null || e.Handled) return;
        if (DialogHost.For(this)?.IsOpen == true) return; // Esc принадлежит открытому диалогу
        CloseSheet(); // первый Esc сворачивает док, не вешает звонок
        Render();
        e.Handled = true;
    }

    private void OpenMore(PhoneCallView c, Button anchor) => CallMoreMenu.Open(_shell, this, c, anchor);
}
