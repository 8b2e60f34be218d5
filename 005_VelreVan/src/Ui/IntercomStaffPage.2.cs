/*
 * Shows an intercom row on the home screen and a staff page that runs an intercom session through
 * the host's intercom hub. While loaded, the row listens to the hub's Changed event, asks the hub
 * to refresh its entry, and redraws on the UI thread. Tapping the row calls
 * IntercomStaffPage.Open, which pushes the page first and then awaits the staff session, attaching
 * only if the page is still open. The page rebuilds its whole body from the session's View on each
 * change, choosing between the connecting, unavailable, language-picking, unpaired and paired
 * layouts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using VelreVan.Intercom;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>ホーム画面のインターコム行。入口が表示対象のときだけ出し、押すとスタッフ画面を開く。</summary>
public sealed class IntercomHomeRow : ContentControl
{
    /// <summary>
    /// Gives access to the hub and the page stack; the hub is read again on each use instead of
    /// being cached.
    /// </summary>
    readonly PhoneShell _shell;

    public IntercomHomeRow(PhoneShell shell)
    {
        _shell = shell;
        // The row stays hidden until Update finds a visible entry, so it does not show before the
        // hub answers or when there is no hub.
        Visibility = Visibility.Collapsed;
        Loaded += (_, _) =>
        {
            var hub = _shell.Host.Intercom;
            if (hub is not null)
            {
                // The row subscribes before the refresh so that a Changed raised by that refresh
                // reaches Queue.
                hub.Changed += Queue;
                hub.RefreshEntryAsync(CancellationToken.None);
            }
            // Draws any entry the hub already has, without waiting for the refresh.
            Update();
        };
        Unloaded += (_, _) =>
        {
            // Removing the handler on each unload keeps repeated load and unload cycles from
            // stacking handlers on the same hub.
            if (_shell.Host.Intercom is { } stale) stale.Changed -= Queue;
        };
    }

    // 取得完了は購読ハンドラの文脈ではなく UI スレッドで描く。
    void Queue() => Dispatcher.BeginInvoke(Update);

    void Update()
    {
        // A missing hub, a missing entry, or an entry with Visible false collapses the row and
        // drops its content.
        if (_shell.Host.Intercom?.Entry is not { Visible: true } entry)
        {
            Content = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        // 説明キーがあればその文を、無ければペアリング状態を副題に出す。
        var line = entry.ExplainKey is { } ek ? PhoneStrings.Table.Get(ek) : IntercomUi.PairText(entry.Pair, entry.Label);
        Content = Kit.NavRow(PhoneStrings.CtrIcTitle, line, PhoneUiElements.Id(PhoneUiElement.Intercom),
            () => IntercomStaffPage.Open(_shell));
        Visibility = Visibility.Visible;
    }
}

public sealed class IntercomStaffPage : StackPage
{
    readonly PhoneShell _shell;
    readonly StackPanel _body = new();
    /// <summary>
    /// A single TextBox is reused across renders, so typed text survives redraws; input is
    /// upper-cased and capped at 24 characters.
    /// </summary>
    readonly TextBox _code = new() { FontSize = 18, MinHeight = 36, MaxLength = 24, CharacterCasing = CharacterCasing.Upper };
    /// <summary>
    /// Null until OpenStaff completes; while it is null, Render shows the connecting caption.
    /// </summary>
    IntercomSession? _s;
    // 相手の言語を選ぶ画面を出しているか。
    bool _picking;
    /// <summary>
    /// Set by OnClosed; Open checks it so that a session is not attached to a page that was already
    /// popped.
    /// </summary>
    bool _closed;

    /// <summary>ハブがあればページを積み、スタッフ用のセッションを開いてつなぐ。</summary>
    public static async void Open(PhoneShell shell)
    {
        if (shell.Host.Intercom is not { } terminal) return;
        var page = new IntercomStaffPage(shell);
        shell.Pages.Push(page);
        // The session opens after the push, so the page may already be closed by the time this
        // returns; a closed page is not attached.
        page._s = await terminal.OpenStaff(CancellationToken.None);
        if (!page._closed) page.Attach();
    }

    IntercomStaffPage(PhoneShell shell)
    {
        _shell = shell;
        Title = PhoneStrings.CtrIcTitle;
        this.TestId("icom-staff");
        _code.TestId("icom-pair-code").A11yName(PhoneStrings.CtrIcCode);
        // Enter submits the pairing claim; the task is discarded, so the outcome shows only as a
        // cleared field or in the session's next view.
        _code.KeyDown += (_, e) => { if (e.Key == Key.Return) _ = Claim(); };
        Content = new ScrollViewer
        {
            // ScrollViewer 自体はフォーカスを取らない。
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { MaxWidth = 720, Padding = new Thickness(16, 12, 20, 24), Child = _body }
        };

        // スペースキーを押している間は話す。コード欄にフォーカスがあるときと、開始前は効かない。
        PreviewKeyDown += (_, e) =>
        {
            // Key repeats are ignored, so holding Space sends Talk(true) once; the Mode != true
            // test also rejects a null session, because null?.Mode is not true.
            if (e.Key != Key.Space || e.IsRepeat || _code.IsKeyboardFocusWithin || _s?.View.Mode != true) return;
            _s.Talk(true);
            e.Handled = true;
        };
        PreviewKeyUp += (_, e) =>
        {
            // Release is not gated on focus or mode, so a talk started by Space still ends if
            // either changed while the key was down.
            if (e.Key != Key.Space || _s is null) return;
            _s.Talk(false);
            e.Handled = true;
        };
        // The first render runs with _s null and shows the intro and connecting captions.
        Render();
    }

    void Attach()
    {
        // Without a session there is nothing to subscribe to, so the page stays on the connecting
        // caption.
        if (_s is null) { Render(); return; }
        // The view argument is ignored because Render reads _s.View itself.
        _s.Changed += _ => Queue();
        Render();
    }

    /// <summary>
    /// Merges bursts of Changed into one pending Render: while a redraw is queued, further
    /// notifications are dropped.
    /// </summary>
    bool _queued;

    // ロード済みの再描画も UI スレッドへ回す。描き替えは子を作り替えるので、購読元の文脈で
    // 走ってはならない。
    void Queue()
    {
        if (_queued) return;
        _queued = true;
        // The flag is cleared before Render, so a change raised during Render can queue another
        // pass.
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    protected override void OnClosed()
    {
        _closed = true;
        // Ends any press in progress before the hub is closed.
        _s?.Talk(false);
        _shell.Host.Intercom?.Close();
    }

    async Task Claim()
    {
        if (_s is null) return;
        // The field is cleared only when the claim succeeds, so the code stays for correction
        // after a failure.
        if (await _s.ClaimAsync(_code.Text, CancellationToken.None)) _code.Text = "";
    }

    void Render()
    {
        // Each render rebuilds the body from scratch, and handlers on the old children are
        // discarded with them.
        _body.Children.Clear();
        _body.Children.Add(Kit.Caption(PhoneStrings.CtrIcIntro));
        if (_s is not { View: var v } || v.Loading)
        {
            _body.Children.Add(Kit.Caption(PhoneStrings.CtrIcConnecting, 12));
            return;
        }
        if (!v.Available)
        {
            // Falls back to the generic off text when the reason is null or empty.
            _body.Children.Add(Kit.Text(IntercomUi.ReasonText(v.Reason) ?? PhoneStrings.CtrIcWhyOff, "Garvora.Text.Body", 12));
            _body.Children.Add(PointEntry());
            return;
        }
        if (_picking)
        {
            _body.Children.Add(Kit.TextButton("‹ " + PhoneStrings.CtrIcTitle, "icom-lang-back", () => { _picking = false; Render(); }));
            // A language is preselected only when its source is by_staff or picked; for example,
            // "fr" from by_staff is checked, while any other source leaves current null so the
            // auto item is checked.
            _body.Children.Add(IntercomUi.LangList(
                v.PeerLangSource == "by_staff" || v.PeerLangSource == "picked" ? v.PeerLang : null,
                l => { _picking = false; _s!.PickGuestLang(l); Render(); },
                withAuto: true, "icom-lang-list"));
            return;
        }
        if (v.Pair == IntercomPairState.Unpaired)
        {
            var form = new StackPanel();
            form.Children.Add(Kit.Label(PhoneStrings.CtrIcPair, 12));
            form.Children.Add(Kit.Caption(PhoneStrings.CtrIcPairHint));
            form.Children.Add(Kit.Caption(PhoneStrings.CtrIcCode, 8));
            (_code.Parent as Panel)?.Children.Remove(_code);
            form.Children.Add(_code);
            form.Children.Add(Kit.Button(PhoneStrings.CtrIcPair, true, "icom-pair-submit", () => _ = Claim()));
            // An error with no explain key is shown as the raw code.
            if (v.Error is { } err) form.Children.Add(Kit.Colored(Kit.Caption(IntercomUi.ReasonText(err) ?? err, 6), "Garvora.Brand.Danger.Brush"));
            _body.Children.Add(form.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomPair)));
            _body.Children.Add(PointEntry());
            return;
        }
        _body.Children.Add(Kit.Text(IntercomUi.PairText(v.Pair, v.DeviceLabel), "Garvora.Text.Body", 12).TestId("icom-pair-state"));
        // 開始／終了の切り替え。未開始ならペアリング済みのときだけ押せる。
        var mode = Kit.Button(v.Mode ? PhoneStrings.CtrIcEnd : PhoneStrings.CtrIcStart, !v.Mode, PhoneUiElements.Id(PhoneUiElement.IntercomMode),
            () => _s!.SetModeAsync(!v.Mode));
        mode.Margin = new Thickness(0, 12, 0, 0);
        // Ending is allowed in any pairing state; starting requires Paired.
        mode.IsEnabled = v.Mode || v.Pair == IntercomPairState.Paired;
        _body.Children.Add(mode);
        if (v.Connecting) _body.Children.Add(Kit.Caption(PhoneStrings.CtrIcConnecting, 6));
        // 開始中に起きた理由（マイク拒否など）。
        if (IntercomUi.ReasonText(v.Reason) is { } why && v.Mode)
            _body.Children.Add(Kit.Colored(Kit.Caption(why, 6), "Garvora.Brand.Danger.Brush"));
        var lang = Kit.NavRow(IntercomUi.PeerLangText(v), null, PhoneUiElements.Id(PhoneUiElement.IntercomPeerLang), () => { _picking = true; Render(); });
        lang.Margin = new Thickness(0, 12, 0, 0);
        _body.Children.Add(lang);
        if (v.Mode)
        {
            var talk = new Button();
            talk.Content = Kit.Text(PhoneStrings.CtrIcTalk, "Garvora.Text.Title");
            talk.MinHeight = 96;
            talk.Margin = new Thickness(0, 16, 0, 0);
            // The button is disabled only while the talk state is NotReady.
            talk.IsEnabled = v.Talk != IntercomTalkState.NotReady;
            talk.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
            // Mouse capture routes the release to this button even if the pointer leaves it, and
            // LostMouseCapture ends talk if capture is taken away.
            talk.PreviewMouseLeftButtonDown += (_, e) => { _s!.Talk(true); talk.CaptureMouse(); e.Handled = true; };
            talk.PreviewMouseLeftButtonUp += (_, e) => { _s!.Talk(false); talk.ReleaseMouseCapture(); e.Handled = true; };
            talk.LostMouseCapture += (_, _) => _s!.Talk(false);
            // Touch uses the same press and release pairing through touch capture.
            talk.TouchDown += (_, e) => { _s!.Talk(true); talk.CaptureTouch(e.TouchDevice); e.Handled = true; };
            talk.TouchUp += (_, e) => { _s!.Talk(false); talk.ReleaseTouchCapture(e.TouchDevice); e.Handled = true; };
            AutomationProperties.SetHelpText(talk, PhoneStrings.CtrIcTalkHint);
            _body.Children.Add(talk.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomTalk)));
            _body.Children.Add(Kit.Caption(PhoneStrings.Table.Get(IntercomKeys.LabelKey(v.Talk)), 6).TestId("icom-talk-state"));
        }
        _body.Children.Add(IntercomUi.Feed(v.Feed, false, PhoneUiElements.Id(PhoneUiElement.IntercomFeed)));
        // Unpairing is left to the session; the page redraws when the session reports a change.
        var repair = Kit.TextButton(PhoneStrings.CtrIcPair, "icom-repair", () => _s!.UnpairAsync(CancellationToken.None));
        repair.HorizontalAlignment = HorizontalAlignment.Left;
        repair.Margin = new Thickness(0, 16, 0, 0);
        _body.Children.Add(repair);
    }

    /// <summary>ペアリング窓口のページを開くボタン。</summary>
    Button PointEntry()
    {
        // Used by both the unavailable and unpaired layouts to open the pairing point page.
        var point = Kit.TextButton(PhoneStrings.CtrIcPointTitle, "icom-point-open", () => IntercomPointPage.Open(_shell));
        point.HorizontalAlignment = HorizontalAlignment.Left;
        point.Margin = new Thickness(0, 16, 0, 0);
        AutomationProperties.SetHelpText(point, PhoneStrings.CtrIcWaitPair);
        return point;
    }
}
