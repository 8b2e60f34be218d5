/*
 * Shows one talk session as a page and keeps it in step with the session. `_top` and `_bottom` are
 * rebuilt from the session's current view whenever it reports a change, with updates batched
 * through the dispatcher. The push-to-talk button lives in `_pttBox` between them, which survives
 * rebuilds. Mouse, touch and space-key holds on it are funnelled through `Hold`, so the session
 * gets `Ptt` calls only on real state changes. `Release` drops every kind of hold and runs when
 * the page is hidden, the window deactivates, the button box collapses or the page closes. `Open`
 * brings back an existing page for the same session instead of pushing a second one.
 */
using VelreVan.CallTranslate;
using VelreVan.Intercom;
using VelreVan.Strings;
using Garvora.UI.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelreVan.Ui;

/// <summary>Sprechfunk-Gesprächsseite: Teilnehmer, Sprechtaste, Modus, eigene Sprache, Mitschrift und Beenden.</summary>
public sealed class TalkScreenPage : StackPage
{
    readonly PhoneShell _shell;
    readonly TalkSession _s;
    /// <summary>
    /// Render clears only `_top` and `_bottom`, so `_pttBox` and `_ptt` persist across rebuilds and
    /// keep any mouse or touch capture they hold.
    /// </summary>
    readonly StackPanel _body = new();
    readonly StackPanel _top = new(), _pttBox = new() { Visibility = Visibility.Collapsed },
        _bottom = new();
    readonly Button _ptt;
    readonly TextBlock _pttText = Kit.Text("", "Garvora.Text.Title");
    /// <summary>
    /// Last state sent to the session; `Hold` compares against it so repeated downs or ups are not
    /// forwarded twice.
    /// </summary>
    bool _held;
    /// <summary>Sprechtaste wird per Leertaste gehalten.</summary>
    bool _keyHeld;
    Window? _win;
    /// <summary>
    /// While true, Fill draws the language list instead of the call view, and the space key does
    /// not start a hold.
    /// </summary>
    bool _picking;
    /// <summary>
    /// Set while a dispatcher-posted Render is pending, so bursts of change events collapse into
    /// one rebuild.
    /// </summary>
    bool _queued;

    public static void Open(PhoneShell shell, TalkSession s)
    {
        // Matches by reference to the same session object, not by equality.
        var existing = shell.Pages.Pages.OfType<TalkScreenPage>().FirstOrDefault(p => ReferenceEquals(p._s, s));
        if (existing is not null)
        {
            // Pops every page above the existing one until it is on top; no new page is pushed in
            // this case.
            while (shell.Pages.Top is { } t && !ReferenceEquals(t, existing))
            {
                shell.Pages.Pop(t);
            }
            return;
        }

        shell.Pages.Push(new TalkScreenPage(shell, s));
    }

    TalkScreenPage(PhoneShell shell, TalkSession s)
    {
        _shell = shell;
        _s = s;
        Title = PhoneStrings.CtrTkTitle;
        this.TestId("talk-screen");

        ScrollViewer sv = new()
        {
            Focusable = false, // Leertaste am Fuß-PTT muss PreviewKeyDown erreichen
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                MaxWidth = 720,
                Padding = new Thickness(16, 12, 20, 24),
                Child = _body,
            },
        };
        Content = sv;
        _body.Children.Add(_top);
        _body.Children.Add(_pttBox);
        _body.Children.Add(_bottom);

        // Überhöhter Knopf. Ganzer Knopf verdrahtet: Maus, Touch, Leertaste.
        _ptt = new Button { Content = _pttText, MinHeight = 96, Margin = new Thickness(0, 16, 0, 0) };
        _ptt.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        // Capturing the mouse makes the button-up arrive here even if the pointer has left the
        // button.
        _ptt.PreviewMouseLeftButtonDown += (_, e) => { Hold(true); _ptt.CaptureMouse(); e.Handled = true; };
        // ReleaseMouseCapture raises LostMouseCapture, which calls Hold(false) again; that second
        // call does nothing because `_held` is already false.
        _ptt.PreviewMouseLeftButtonUp += (_, e) => { Hold(false); _ptt.ReleaseMouseCapture(); e.Handled = true; };
        // If capture is taken away by something else, the hold ends instead of staying stuck down.
        _ptt.LostMouseCapture += (_, _) => Hold(false);
        _ptt.TouchDown += (_, e) => { Hold(true); _ptt.CaptureTouch(e.TouchDevice); e.Handled = true; };
        _ptt.TouchUp += (_, e) => { Hold(false); _ptt.ReleaseTouchCapture(e.TouchDevice); e.Handled = true; };
        _ptt.LostTouchCapture += (_, _) => Hold(false);
        AutomationProperties.SetHelpText(_ptt, PhoneStrings.CtrIcTalkHint);
        _pttBox.Children.Add(_ptt.TestId("talk-ptt"));
        PreviewKeyDown += (_, e) =>
        {
            // Auto-repeat is ignored so one press gives one hold; no hold starts in the picker, in
            // handsfree mode or after the session ended.
            if (e.Key != Key.Space || e.IsRepeat || _picking || _s.View.Handsfree || _s.View.Ended is not null) return;
            _keyHeld = true;
            Hold(true);
            e.Handled = true;
        };
        PreviewKeyUp += (_, e) =>
        {
            // Key-up always releases a hold the key took, even if the mode changed while the key was
            // held; otherwise the key goes on, so space still clicks a focused language button.
            if (e.Key != Key.Space || !_keyHeld) return;
            _keyHeld = false;
            Hold(false);
            e.Handled = true;
        };
        IsKeyboardFocusWithinChanged += (_, e) =>
        {
            // When focus leaves the page, the space key-up may never reach it, so a key-held talk
            // is released here.
            if (e.NewValue is bool b && !b && _keyHeld)
            {
                _keyHeld = false;
                Hold(false);
            }
        };
        // Sicherheitsnetz: wird die Seite unsichtbar oder das Fenster inaktiv, gibt die
        // Sprechtaste frei. Wieder zurück: Knopf muss erneut gedrückt werden.
        IsVisibleChanged += (_, e) =>
        {
            // Only hiding releases; becoming visible again does not restore a hold.
            if (e.NewValue is bool v && !v) Release();
        };
        Loaded += (_, _) =>
        {
            // The window is stored so Unloaded unsubscribes from the same instance it subscribed
            // to.
            _win = Window.GetWindow(this);
            if (_win is not null) _win.Deactivated += OnDeactivated;
        };
        Unloaded += (_, _) =>
        {
            if (_win is not null) _win.Deactivated -= OnDeactivated;
            _win = null;
        };
        // The event argument is ignored; every change triggers a full rebuild from `_s.View`.
        _s.Changed += _ => Queue();
        Render();
    }

    void Queue()
    {
        // Höchstens EIN nachgelagerter Neubau, solange einer aussteht.
        if (_queued) return;
        _queued = true;
        // The flag is cleared before Render, so a change raised during Render queues one more
        // pass. For example, three Changed events in a row before the dispatcher runs give one
        // Render.
        Dispatcher.BeginInvoke(new Action(() => { _queued = false; Render(); }));
    }

    void OnDeactivated(object? sender, EventArgs e) => Release();

    /// <summary>Jede Art, die Sprechfläche aus der Hand zu lassen (Fenster-Deaktivierung, Seitenwechsel, Schließen), gibt sie hier komplett frei.</summary>
    void Release()
    {
        _keyHeld = false;
        // Release also runs from window deactivation and visibility changes, so it clears all
        // captures rather than relying on up events that may never come.
        if (_ptt.IsMouseCaptured) _ptt.ReleaseMouseCapture();
        _ptt.ReleaseAllTouchCaptures();
        Hold(false);
    }

    void Hold(bool down)
    {
        if (_held == down) return;
        _held = down;
        _s.Ptt(down);
    }

    /// <summary>Seite verlassen = Sprechtaste frei; gehört das laufende Gespräch des Hosts zu dieser Sitzung, wird es geschlossen.</summary>
    protected override void OnClosed()
    {
        Release();
        // Called directly because Release goes through Hold, which skips the call when `_held` is
        // already false.
        _s.Ptt(false);
        // The host's active talk is closed only when it belongs to this session.
        if (ReferenceEquals(_shell.Host.Talk?.Session, _s))
            _shell.Host.Talk.Close();
    }

    void Render()
    {
        // Focus is captured before the children are removed and restored after the new ones exist.
        var focus = IntercomFocus.Capture(this);
        _top.Children.Clear();
        _bottom.Children.Clear();
        Fill();
        IntercomFocus.Restore(this, focus);
    }

    void Fill()
    {
        TalkView v = _s.View;
        // The group name is shown only for groups with a non-empty name.
        if (v.Group && v.GroupName is { Length: > 0 } gn) _top.Children.Add(Kit.Text(gn, "Garvora.Text.Title"));
        if (v.Ended is { } reason)
        {
            _top.Children.Add(Kit.Text(
                    reason == "left" ? PhoneStrings.CtrTkErrGone : TalkUi.Error(TalkKeys.ErrorKey(reason)),
                    "Garvora.Text.Body", 12)
                .TestId("talk-ended"));
            _top.Children.Add(TalkFeedView(v)); // Mitschrift bleibt nachlesbar
            // HidePtt releases any running hold before collapsing the button box.
            HidePtt();
            return;
        }

        if (_picking)
        {
            // Eigene Sprache wählen.
            _top.Children.Add(Kit.TextButton("‹ " + PhoneStrings.CtrTkTitle, "talk-lang-back", () => { _picking = false; Render(); }));
            StackPanel langs = new();
            foreach (CallTranslateLanguages.Language g in CallTranslateLanguages.All)
            {
                string code = g.Code;
                // Only languages accepted by IsWireLang are offered.
                if (!Garvora.Voip.Intercom.IcomLink.IsWireLang(code)) continue;
                Button b = Kit.TextButton(
                    (code == v.MyLang ? "✓ " : "") + g.SelfName,
                    "talk-lang-" + code,
                    () => { _picking = false; _s.SetLang(code); Render(); });
                b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                AutomationProperties.SetName(b, CallTranslateLogic.Label(g, TalkUi.UiTag));
                langs.Children.Add(b);
            }
            _top.Children.Add(langs.TestId("talk-lang-list"));
            HidePtt();
            return;
        }

        // Wer ist im Raum — Anwesenheit und Sprache je Teilnehmer.
        List<UIElement> roster = [];
        foreach (TalkMemberView m in v.Members)
        {
            // Any state other than OnLine or Declined is shown as offline.
            string presence = m.State switch
            {
                TalkPresence.OnLine => PhoneStrings.CtrTkOnLine,
                TalkPresence.Declined => PhoneStrings.CtrTkDeclined,
                _ => PhoneStrings.CtrTkOffLine,
            };
            string label = (m.Me ? PhoneStrings.CtrIcMe : m.Name) + (m.OnAir ? " 🎙" : "");
            StackPanel block = new() { Margin = new Thickness(0, 4, 0, 4) };
            block.Children.Add(Kit.Text(label, "Garvora.Text.Body"));
            block.Children.Add(Kit.Caption(presence + (m.Lang is { Length: > 0 } l ? " · " + TalkUi.LangName(l) : "")));
            roster.Add(block.TestId("talk-member-" + m.Id));
        }
        _top.Children.Add(Kit.Section(null, "talk-members", roster, 12));
        if (v.Waiting)
        {
            _top.Children.Add(Kit.Text(PhoneStrings.CtrTkWaiting, "Garvora.Text.Body", 12).TestId("talk-waiting"));
            Button ring = Kit.TextButton(PhoneStrings.CtrTkRing, "talk-ring",
                    () => _ = _s.RingAsync());
            ring.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _top.Children.Add(ring);
        }
        if (v.Connecting) _top.Children.Add(Kit.Caption(PhoneStrings.CtrIcConnecting, 6));
        if (v.ErrorKey is { } ek)
        {
            _top.Children.Add(Kit.Colored(Kit.Caption(TalkUi.Error(ek), 6), "Garvora.Brand.Danger.Brush").TestId("talk-error"));
        }

        if (v.NoRight)
            _top.Children.Add(Kit.Caption(PhoneStrings.CtrTkNoRight, 6).TestId("talk-no-right"));
        else if (v.SameLang)
            _top.Children.Add(Kit.Caption(PhoneStrings.CtrTkSameLang, 6).TestId("talk-same-lang"));

        // PTT: Box nur ohne Freisprechen einblenden (sonst Collapsed).
        if (!v.Handsfree)
        {
            // Busy means someone other than me holds the floor. With FloorId "b" and Me "a" the
            // button shows the busy text with FloorName; with FloorId null it shows the normal
            // talk label.
            bool busy = v.FloorId is { } fid && fid != v.Me;
            _pttText.Text = busy ? PhoneStrings.CtrTkFloorBusy(v.FloorName ?? "") : PhoneStrings.CtrIcTalk;
            _pttBox.Visibility = Visibility.Visible;
        }
        else
        {
            HidePtt();
        }

        // Unten: Mikro-Anzeige, Modus, eigene Sprache, Mitschrift, Beenden-Knopf.
        TextBlock mic = Kit.Text("● " + TalkUi.MicText(v), "Garvora.Text.Body", 6);
        // Green only while the mic is Listening or Talking; any other state uses the secondary
        // brush.
        mic.SetResourceReference(TextBlock.ForegroundProperty,
            v.Mic is TalkMicState.Listening or TalkMicState.Talking ? "Garvora.Brand.Success.Brush" : "Garvora.Text.Secondary.Brush");
        _bottom.Children.Add(mic.TestId("talk-mic"));

        List<UIElement> barItems = [];
        // Groups get a push-to-talk-only caption instead of the handsfree switch.
        if (v.Group)
        {
            barItems.Add(Kit.Caption(PhoneStrings.CtrTkPttOnly).TestId("talk-mode"));
        }
        else
        {
            barItems.Add(Kit.SwitchRow(
                PhoneStrings.CtrTkModeHands, PhoneStrings.CtrTkModePtt, v.Handsfree, "talk-mode",
                on => _ = _s.SetModeAsync(on)));
        }
        barItems.Add(Kit.NavRow(
                PhoneStrings.CtrMyLang, TalkUi.LangName(v.MyLang), "talk-lang",
                () => { _picking = true; Render(); }));
        _bottom.Children.Add(Kit.Section(null, null, barItems, 12));
        _bottom.Children.Add(TalkFeedView(v));

        // Beenden für Zweiergespräche und den Ersteller einer Gruppe, sonst Verlassen.
        Button end = Kit.Button(
            !v.Group || v.Creator ? PhoneStrings.CtrTkEnd : PhoneStrings.CtrTkLeave,
            false, "talk-end",
            async () =>
            {
                await _s.EndAsync();
                // The page is popped only after EndAsync has completed.
                _shell.Pages.Pop(this);
            });
        end.Margin = new Thickness(0, 16, 0, 0);
        end.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _bottom.Children.Add(end);
    }
    /// <summary>Die letzten 30 Zeilen der Mitschrift als schlichte Textfelder.</summary>
    static StackPanel TalkFeedView(TalkView v)
    {
        // Je Zeile: Sprecher, Übersetzung (sonst Original), darunter ggf. das Original.
        Dictionary<string, string> byId = v.Members.ToDictionary(m => m.Id, m => m.Name);
        StackPanel box = new() { Margin = new Thickness(0, 12, 0, 0) };
        // Only the last 30 feed lines are drawn.
        foreach (TalkLine line in v.Feed.TakeLast(30))
        {
            StackPanel block = new() { Margin = new Thickness(0, 6, 0, 0) };
            block.Children.Add(Kit.Caption(line.Mine ? PhoneStrings.CtrIcMe : byId.GetValueOrDefault(line.Who, line.Who)));
            // A line with Translated "Hallo" and Source "Hello" shows "Hallo" with "Hello" as a
            // caption below; with an empty translation only the source is shown, once.
            TextBlock tr = Kit.Text(line.Translated.Length > 0 ? line.Translated : line.Source, "Garvora.Text.Body");
            tr.TextWrapping = TextWrapping.Wrap;
            block.Children.Add(tr);
            if (line.Translated.Length > 0 && line.Source.Length > 0)
            {
                TextBlock o = Kit.Caption(line.Source);
                o.TextWrapping = TextWrapping.Wrap;
                block.Children.Add(o);
            }

            box.Children.Add(block);
        }
        return box.TestId("talk-feed");
    }

    void HidePtt()
    {
        // Release runs only when the box was visible, since a hold can exist only then.
        if (_pttBox.Visibility == Visibility.Visible) Release();
        _pttBox.Visibility = Visibility.Collapsed;
    }
}
