/*
 * Shows a two-sided interpreted conversation for staff and a guest, with the status, language,
 * mode, audio device and talk controls that drive a SoloHub. Open pushes the page, OnShown
 * subscribes to the hub's Changed event and opens the hub, and OnClosed undoes both. Every hub
 * change goes through Queue, which folds bursts of changes into one dispatcher call to Render.
 * Render rebuilds all child controls from the hub's Ui and View state and keeps keyboard focus
 * where it was. The talk button's gesture state lives in fields that survive these rebuilds, and
 * Render is held back while the button is pressed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VelreVan.Intercom;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The Solo page: the staff and guest transcripts with language, mode, device and talk controls.
/// </summary>
public sealed class IntercomSoloPage : StackPage
{
    /// <summary>A press shorter than this is a tap that toggles, not a hold.</summary>
    private const int TapMs = 350;

    private readonly PhoneShell _shell;
    private readonly SoloHub _hub;
    /// <summary>
    /// _top holds the status lines and settings in a height-capped scroll area, _sides holds the
    /// transcripts, and _bottom holds the talk, start and stop controls.
    /// </summary>
    private readonly StackPanel _top = new IdStack();
    private readonly Grid _sides = new IdGrid();
    private readonly StackPanel _bottom = new IdStack();
    /// <summary>
    /// _devOpen keeps the audio section's open state across rebuilds, _latched means a tap left
    /// talking on, _down means the pointer is held, and _pointer marks a Click that a mouse gesture
    /// has already handled.
    /// </summary>
    bool _queued, _hooked, _devOpen, _latched, _down, _pointer;
    /// <summary>
    /// Set in Press and compared with TapMs in Release.
    /// </summary>
    DateTime _downAt;

    public static void Open(PhoneShell shell)
    {
        // Does nothing when the host has no Solo hub, or when this page is already on top, so
        // repeated calls never stack duplicate pages.
        var hub = shell.Host.Solo;
        if (hub is null || shell.Pages.Top is IntercomSoloPage) return;
        shell.Pages.Push(new IntercomSoloPage(shell, hub));
    }

    private IntercomSoloPage(PhoneShell shell, SoloHub hub)
    {
        _shell = shell;
        _hub = hub;
        Title = PhoneStrings.CtrSoTitle;
        var dock = new IdDock { LastChildFill = true };
        var scroll = new ScrollViewer
        {
            Focusable = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 420, Content = _top
        };
        // The two transcripts sit between the controls and take the remaining height.
        DockPanel.SetDock(scroll, Dock.Top);
        DockPanel.SetDock(_bottom, Dock.Bottom);
        dock.Children.Add(scroll);
        dock.Children.Add(_bottom);
        // The feed is added last because LastChildFill stretches only the last child; added
        // earlier, it would be docked like the others and the last control would take the leftover
        // height instead.
        dock.Children.Add(_sides.TestId("icom-solo-feed"));
        dock.TestId("icom-solo");
        var border = new IdBorder { Padding = new Thickness(16, 12, 20, 16), Child = dock };
        Content = border.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomSolo));
        // Renders from whatever state the hub has now, so the page has content before OnShown
        // opens the hub.
        Render();
    }

    protected override void OnShown()
    {
        // The flag keeps the handler subscribed once even if OnShown runs again; OnClosed clears
        // it so a later show subscribes again.
        if (!_hooked) { _hooked = true; _hub.Changed += Queue; }
        // Not awaited, so OnShown returns at once; a render is queued after the hub has opened.
        _ = LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        await _hub.OpenAsync();
        Queue();
    }

    protected override void OnClosed()
    {
        if (_hooked) { _hooked = false; _hub.Changed -= Queue; }
        // The hub is closed on every close of the page, whether or not the handler was hooked.
        _hub.Close();
    }

    private void Queue()
    {
        if (_queued) return;
        // Coalesces changes: three Changed events before the dispatcher runs set the flag once and
        // post one render.
        _queued = true;
        // While the talk button is held, rebuilding it would drop its mouse capture; Release
        // queues the render instead.
        Dispatcher.BeginInvoke(new Action(() => { _queued = false; if (!_down) Render(); }));
    }

    private void Render()
    {
        // Every control is replaced below, so focus is captured first and restored at the end;
        // without this, keyboard users would lose their place on each hub change.
        var focus = IntercomFocus.Capture(this);
        var u = _hub.Ui;
        var view = _hub.View;
        var caps = u.HardCaps;
        bool on = view is { On: true };
        // Before a session there is no view, so on is false and the plan comes from the hub's Ui.
        var plan = view?.Plan ?? u.Plan;
        _top.Children.Clear();
        _top.Children.Add(Langs(u, view));
        // A null key means no state line is shown; only the no-headset state is drawn in the
        // danger colour.
        var key = SoloRules.StateKey(view, caps);
        if (key is not null)
        {
            var state = Kit.Text(IntercomSimpleUi.Str(key), "Garvora.Text.Section", 12).TestId("icom-solo-state");
            state.TextWrapping = TextWrapping.Wrap;
            if (key == "CtrSoNoHeadset") Kit.Colored(state, "Garvora.Brand.Danger.Brush");
            AutomationProperties.SetLiveSetting(state, AutomationLiveSetting.Polite);
            _top.Children.Add(state);
        }
        var hint = Kit.Caption(IntercomSimpleUi.Str(SoloRules.HintKey(view, caps)), 4);
        hint.TextWrapping = TextWrapping.Wrap;
        _top.Children.Add(hint);
        // Language hints live with the other status lines above the offer, not below the buttons
        // where they would read like another choice.
        var notes = SoloRules.NoteKeys(view, plan, caps);
        if (notes.Count > 0)
        {
            var stack = new IdStack();
            foreach (var k in notes)
            {
                var n = Kit.Caption(IntercomSimpleUi.Str(k), 4);
                n.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(n);
            }
            _top.Children.Add(Kit.Card(stack.TestId("icom-solo-note"), 8));
        }
        // The error card comes after the status notes, before the language offer and the settings.
        if (u.ErrorKey is { } error) _top.Children.Add(Error(IntercomSimpleUi.Str(error)));
        if (Offer(view) is { } offer) _top.Children.Add(offer);
        if (SoloRules.ShowMode(plan)) _top.Children.Add(Mode(plan));
        _top.Children.Add(Devices(caps));
        _top.Children.Add(Kit.SwitchRow(PhoneStrings.CtrSoGuestFacing, PhoneStrings.CtrSoGuestFacingHint,
            view?.GuestFacing ?? u.GuestFacing, "icom-solo-guest-facing",
            facing => _hub.SetGuestFacing(facing)));
        RenderSides(u, view);
        _bottom.Children.Clear();
        if (SoloRules.ShowTalk(view)) _bottom.Children.Add(Talk(view!.Plan));
        // Only an explicit false shows the unavailable reason; null, meaning not yet known, shows
        // none. The else means an availability reason wins over the session's failure reason, so
        // at most one is shown.
        if (u.Available == false)
            _bottom.Children.Add(Error(CallIntercomLogic.ReasonText(u.Reason,
                _shell.Host.Intercom?.Entry.Owner ?? false, IntercomSimpleUi.Str)));
        else if (view?.Fail is { } fail)
            _bottom.Children.Add(Error(CallIntercomLogic.ReasonText(fail,
                _shell.Host.Intercom?.Entry.Owner ?? false, IntercomSimpleUi.Str)));
        if (on)
        {
            var stop = Kit.Button(PhoneStrings.CtrIcGuestEnd, false, "icom-solo-stop", () => _hub.Stop());
            stop.Margin = new Thickness(0, 8, 0, 0);
            _bottom.Children.Add(stop);
        }
        else
        {
            // The label reads connecting while probing or loading, but only probing disables the
            // button. It is also disabled with no headset or when Available is false or null.
            var start = Kit.Button(u.Probing || u.Loading ? PhoneStrings.CtrIcConnecting : PhoneStrings.CtrSoStart,
                true, "icom-solo-start", () => _ = _hub.StartAsync());
            start.Margin = new Thickness(0, 8, 0, 0);
            start.IsEnabled = caps.Headset && u.Available == true && !u.Probing;
            _bottom.Children.Add(start);
        }
        IntercomFocus.Restore(this, focus);
    }

    private static TextBlock Error(string text)
    {
        var t = Kit.Colored(Kit.Caption(text, 8), "Garvora.Brand.Danger.Brush");
        t.TextWrapping = TextWrapping.Wrap;
        // Assertive, so a screen reader interrupts to announce errors, unlike the polite state
        // line.
        AutomationProperties.SetLiveSetting(t, AutomationLiveSetting.Assertive);
        return t;
    }

    private UIElement Langs(SoloUi u, SoloView? v)
    {
        // The staff language falls back from the live view to the stored staff choice and then to
        // a language derived from the UI tag; the guest side shows Auto when nothing is chosen.
        var my = v?.MyLang ?? u.StaffLang ?? SoloHub.LangOfUi(IntercomUi.UiTag);
        var guest = v?.PeerLang ?? u.PeerChosen;
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var mine = LangBox(PhoneStrings.CtrMyLang, IntercomUi.LangName(my), "icom-solo-my-lang",
            () => PickLang(false));
        var theirs = LangBox(PhoneStrings.CtrGuestLang, guest is null ? PhoneStrings.CtrAuto : IntercomUi.LangName(guest),
            "icom-solo-guest-lang", () => PickLang(true));
        theirs.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(theirs, 1);
        row.Children.Add(mine);
        row.Children.Add(theirs);
        return row;
    }

    private static Button LangBox(string label, string value, string testId, Action onClick)
    {
        var box = Kit.NavRow(label, value, testId, onClick);
        // The automation name carries both label and value, so a screen reader announces the
        // current language too.
        AutomationProperties.SetName(box, $"{label}: {value}");
        return box;
    }

    private async System.Threading.Tasks.Task PickLang(bool guest)
    {
        var u = _hub.Ui;
        // For the guest, the explicit choice PeerChosen is read rather than the detected PeerLang,
        // so an automatic setting opens with Auto selected.
        var current = guest ? _hub.View?.PeerChosen ?? u.PeerChosen : _hub.View?.MyLang ?? u.StaffLang;
        GarvoraDialog? dialog = null;
        var list = IntercomUi.LangList(current, code =>
        {
            // The guest side accepts null to mean automatic; a null pick for the staff side is
            // ignored, but the dialog still closes.
            if (guest) _hub.SetPeerLang(code);
            else if (code is not null) _hub.SetMyLang(code);
            dialog?.RequestClose(true);
        }, guest, guest ? "icom-solo-guest-lang-list" : "icom-solo-my-lang-list", "icom-lang-auto");
        // The dialog has only the close button; a choice in the list both applies and closes.
        dialog = new GarvoraDialog
        {
            Title = guest ? PhoneStrings.CtrGuestLang : PhoneStrings.CtrMyLang,
            Content = new ScrollViewer
            {
                MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list
            },
            PrimaryText = PhoneStrings.CtrIcGuestClose, ShowSecondary = false
        }.TestId("icom-solo-lang-pick");
        await GarvoraDialogs.ShowAsync(_shell, dialog);
    }

    private UIElement? Offer(SoloView? v)
    {
        var offer = v?.Offer;
        // No card is shown when there is no offer or when it has been collapsed.
        if (offer is null || offer.Collapsed) return null;
        // Any Kind other than "same" is shown as a switch offer.
        var same = offer.Kind == "same";
        var them = IntercomUi.LangName(offer.Lang);
        // A non-null offer came from v, so v is non-null here; when the offer names no From, the
        // view's current guest language is used.
        var replaced = IntercomUi.LangName(offer.From ?? v!.PeerLang);
        var stack = new IdStack();
        var text = Kit.Text(same ? PhoneStrings.CtrOfferSame : PhoneStrings.CtrOfferSwitch(them), "Garvora.Text.Body", 0);
        text.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(text);
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var yes = Kit.Button(same ? PhoneStrings.CtrOfferSameYes : PhoneStrings.CtrOfferSwitchYes(them), true,
            "icom-lang-offer-yes", () => _hub.AnswerOffer(offer.Id, true));
        var no = Kit.Button(same ? PhoneStrings.CtrOfferSameNo : PhoneStrings.CtrOfferSwitchNo(replaced),
            false, "icom-lang-offer-no", () => _hub.AnswerOffer(offer.Id, false));
        no.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(yes);
        row.Children.Add(no);
        stack.Children.Add(row);
        return Kit.Card(stack.TestId("icom-lang-offer"), 8);
    }

    private UIElement Mode(SoloPlan plan)
    {
        var stack = new IdStack();
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The flag argument is true only for the current mode's button.
        var auto = Kit.Button(PhoneStrings.CtrSoModeAuto, plan.Talk == "auto", "icom-solo-mode-auto", () => _hub.SetTalk("auto"));
        var ptt = Kit.Button(PhoneStrings.CtrSoModePtt, plan.Talk == "ptt", "icom-solo-mode-ptt", () => _hub.SetTalk("ptt"));
        ptt.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(auto);
        row.Children.Add(ptt);
        stack.Children.Add(row);
        var hint = Kit.Caption(PhoneStrings.CtrSoModeHint, 4);
        hint.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(hint);
        return stack.TestId("icom-solo-mode");
    }

    /// <summary>
    /// A large talk button: a tap latches dictation on, a held press talks while held,
    /// and a keyboard press toggles.
    /// </summary>
    private UIElement Talk(SoloPlan plan)
    {
        var stack = new IdStack { Margin = new Thickness(0, 8, 0, 0) };
        // After a mouse gesture, Release sets _pointer, and the Click that follows only clears it.
        // A keyboard Click has no Press or Release, so it toggles.
        var button = Kit.Button(_latched ? PhoneStrings.CtrSoTalkDone : PhoneStrings.CtrSoTalk, true,
            "icom-solo-talk", () => { if (_pointer) _pointer = false; else Toggle(); });
        button.MinHeight = 64;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Preview events run before the button's own mouse handling, so the press starts talking
        // at once.
        button.PreviewMouseLeftButtonDown += (_, _) => Press();
        button.PreviewMouseLeftButtonUp += (_, _) => Release();
        // Losing capture while still held counts as a release, so talking is not left on.
        button.LostMouseCapture += (_, _) => { if (_down) Release(); };
        stack.Children.Add(button);
        var hint = Kit.Caption(IntercomSimpleUi.Str(SoloRules.TalkHintKey(plan)), 4);
        hint.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(hint);
        return stack;
    }

    private void Press()
    {
        // A press on a latched button does not start talking again; its release ends the latch.
        if (_down) return;
        _down = true;
        _downAt = DateTime.UtcNow;
        if (_latched) return;
        _hub.Ptt(true);
    }

    private void Release()
    {
        if (!_down) return;
        _down = false;
        // A following Click belongs to this gesture and must not toggle a second time.
        _pointer = true;
        // Release cases: if latched, talking stops after any press length. If not, a 200 ms press
        // latches and leaves talking on from Press, while a 600 ms press stops talking.
        bool tap = (DateTime.UtcNow - _downAt).TotalMilliseconds < TapMs;
        if (_latched) { _latched = false; _hub.Ptt(false); }
        else if (tap) _latched = true;
        else _hub.Ptt(false);
        // _down is already false, so this queued render runs and the label shows the new latch
        // state.
        Queue();
    }

    /// <summary>Keyboard entry: one press toggles, the label carries the state.</summary>
    private void Toggle()
    {
        // Flips the latch and sends the matching talk state to the hub.
        _latched = !_latched;
        _hub.Ptt(_latched);
        Queue();
    }

    /// <summary>
    /// Output and Mic for the staff and for the guest, each picker remembering its own pick.
    /// The section opens by itself when caps are known but no headset is found.
    /// </summary>
    private UIElement Devices(SoloCaps caps)
    {
        // The section opens if the user left it open, or if caps are known and no headset was
        // found; the callback stores the user's choice for the next rebuild.
        return Kit.Disclosure(PhoneStrings.Audio, "icom-solo-devices", () =>
        {
            var prefs = _shell.Host.Prefs;
            // The staff pickers store the pick and ask the media host to switch input and output
            // together, passing the other stored value. The guest pickers only store their prefs.
            void Me(string? v) { prefs.AudioInput = v; _shell.Host.Media?.SelectDevicesAsync(v, prefs.AudioOutput); }
            void MeOut(string? v) { prefs.AudioOutput = v; _shell.Host.Media?.SelectDevicesAsync(prefs.AudioInput, v); }
            return new IdStack
            {
                Children =
                {
                    Kit.Label(PhoneStrings.CtrSoForMe, 4),
                    Kit.Caption(PhoneStrings.Mic, 0),
                    Picker("input", prefs.AudioInput, "icom-solo-dev-me-in", Me),
                    Kit.Caption(PhoneStrings.WinSpeaker, 0),
                    Picker("output", prefs.AudioOutput, "icom-solo-dev-me-out", MeOut),
                    Kit.Label(PhoneStrings.CtrSoForGuest, 12),
                    Kit.Caption(PhoneStrings.Mic, 0),
                    Picker("input", prefs.SoloGuestInput, "icom-solo-dev-guest-in", v => prefs.SoloGuestInput = v),
                    Kit.Caption(PhoneStrings.WinSpeaker, 0),
                    Picker("output", prefs.SoloGuestOutput, "icom-solo-dev-guest-out", v => prefs.SoloGuestOutput = v)
                }
            };
        }, _devOpen || (!caps.Headset && _hub.Ui.Caps is not null), open => _devOpen = open);
    }

    private ComboBox Picker(string kind, string? selected, string testId, Action<string?> onPick)
    {
        var box = new ComboBox { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 2, 0, 8) };
        box.TestId(testId);
        // The first item stands for the system default and has a null tag.
        box.Items.Add(new ComboBoxItem { Content = PhoneStrings.WinSystemDefault, Tag = null });
        // Lists only devices of the requested kind, skipping the ids default and communications; a
        // blank label shows the id.
        foreach (var d in _hub.Devices.Where(d => d.Kind == kind && d.Id is not "default" and not "communications"))
            box.Items.Add(new ComboBoxItem { Content = d.Label.Length > 0 ? d.Label : d.Id, Tag = d.Id });
        // An unknown saved id gives -1, which Math.Max turns into 0, the system default. A null
        // saved value matches that item directly.
        box.SelectedIndex = Math.Max(0, box.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (string?)i.Tag == selected));
        // The handler is attached after SelectedIndex is set, so the initial selection does not
        // call onPick or start a device check.
        box.SelectionChanged += (_, _) =>
        {
            // Pick before the probe reads it.
            onPick((box.SelectedItem as ComboBoxItem)?.Tag as string);
            _ = _hub.CheckDevicesAsync(true);
        };
        return box;
    }

    /// <summary>
    /// The two transcripts in equal rows: yours on top, the guest's below and turned upside down
    /// so it faces them.
    /// </summary>
    private void RenderSides(SoloUi u, SoloView? v)
    {
        _sides.Children.Clear();
        // Rows are cleared as well as children, because the guest row exists only when its panel
        // is shown.
        _sides.RowDefinitions.Clear();
        bool guest = SoloRules.GuestPanelShown(v, v?.GuestFacing ?? u.GuestFacing);
        var me = v?.Me ?? SoloPanel.Empty("me", u.StaffLang, false);
        // With no view, empty panels stand in; the guest's language falls back to the default
        // guest language.
        var them = v?.Guest ?? SoloPanel.Empty("guest", u.PeerChosen ?? u.DefaultGuestLang, guest);
        _sides.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var mine = Side(me, false).TestId("icom-solo-me-panel");
        _sides.Children.Add(mine);
        // With the guest panel hidden, the single star row gives the staff transcript the whole
        // area.
        if (!guest) return;
        _sides.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var theirsPanel = Side(them, true).TestId("icom-solo-guest-panel");
        theirsPanel.Margin = new Thickness(0, 8, 0, 0);
        // A LayoutTransform rotates during layout, so the panel is measured and hit-tested in its
        // turned position.
        theirsPanel.LayoutTransform = new System.Windows.Media.RotateTransform(180);
        Grid.SetRow(theirsPanel, 1);
        _sides.Children.Add(theirsPanel);
    }

    private static Border Side(SoloPanel panel, bool guest)
    {
        var lang = panel.Lang;
        var stack = new IdStack();
        // The guest panel's heading is localized into the guest's language; the staff heading
        // passes null.
        stack.Children.Add(Kit.Colored(Kit.Text(IntercomSoloUi.In(guest ? "CtrSoForGuest" : "CtrSoForMe", guest ? lang : null), "Garvora.Text.Section", 0), "Garvora.Brand.Brand.Brush"));
        // The waiting text appears only on an empty guest panel, never on the staff side.
        if (panel.Lines.Count == 0 && guest)
        {
            var wait = Kit.Text(IntercomSoloUi.In("CtrSoGuestWait", lang), "Garvora.Text.Body", 6);
            wait.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(wait);
        }
        foreach (var line in panel.Lines)
        {
            // The speaker's own recognised lines show as small captions under a heard-you label;
            // other lines use a larger style, and the guest side the largest.
            if (line.Own)
            {
                stack.Children.Add(Kit.Caption(IntercomSoloUi.In("CtrSoHeardYou", guest ? lang : null), 6));
                var own = Kit.Caption(line.Text.Trim(), 0);
                own.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(own.TestId("icom-solo-own"));
                continue;
            }
            var body = Kit.Text(line.Text.Trim(), guest ? "Garvora.Text.Title" : "Garvora.Text.Section", 6);
            body.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(body.TestId("icom-solo-line"));
        }
        var scroll = new ScrollViewer { Focusable = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
        // Each rebuild makes a new viewer, so it is asked to show the end, where the newest lines
        // are.
        scroll.ScrollToEnd();
        var border = new IdBorder
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12), BorderThickness = new Thickness(1), Child = scroll
        };
        return SoloSideStyle.WithBrushes(border, guest);
    }
}
