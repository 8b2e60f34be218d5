using System.Windows;
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.Ui.Ring;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The ring window of an incoming call when no toast can be shown, or on "details": who calls (the
/// caller-card and transfer rows), on which line, the ring grid, the claim row, and answer,
/// decline (with decline-and-call-back), deflect and decline-all. Its dossier part shows the
/// call's dossier bar (DossierBar's states and actions) and stays after the call ends; PhoneWindow
/// feeds it the call's changes through CallChanged.
/// </summary>
public sealed class IncomingWindow : Window
{
    /// <summary>
    /// The call as it was when the window opened. The title can later be renamed through
    /// CallChanged, but the fallback dossier input is always built from this value.
    /// </summary>
    private readonly PhoneCallView _call;
    private readonly DossierHandlers? _dossier;
    private readonly Func<ContentControl> _screen;
    private readonly StackPanel _dossierPanel = new() { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _title;
    private DossierBarInput? _input;
    private bool _muted;

    public IncomingWindow(PhoneCallView call, PhoneUiPrefs view, Action answer, Action decline, string? ringLabel,
        bool colorful, string uiTag, FrameworkElement? claim, Action? deflect, IncomingCallerHub? callerHub,
        Action? allCalls, DossierHandlers? dossier, bool openDossier, Action<string, long>? declineCallback,
        Func<ContentControl> screen, string timeZone, string? brandLine, Action declineAll)
    {
        _call = call;
        _dossier = dossier;
        _screen = screen;
        Title = call.Name ?? call.Number;
        Topmost = true;
        // The window appears on top but does not take focus from what the user is typing. Only
        // OpenDossier activates it.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        SizeToContent = SizeToContent.Height;
        Width = 360;
        // The window sits 16 px in from the right edge of the work area. For example, a work area
        // whose right edge is 1920 gives Left = 1920 - 360 - 16 = 1544. The height follows the
        // content, so only the top is fixed, 240 px above the bottom.
        Left = SystemParameters.WorkArea.Right - Width - 16;
        Top = SystemParameters.WorkArea.Bottom - 240;
        if (colorful) SetResourceReference(BackgroundProperty, "Garvora.Brand.Accent.Brush");
        this.TestId("incoming_window");

        var body = new StackPanel { Margin = new Thickness(16) };
        _title = Kit.Text(call.Name ?? call.Number, "Garvora.Text.Title");
        body.Children.Add(_title);
        // The number gets its own caption only when a name fills the title. Otherwise the title
        // already shows the number.
        if (call.Name is { Length: > 0 } && call.Name != call.Number) body.Children.Add(Kit.Caption(call.Number));
        if (brandLine is { Length: > 0 }) body.Children.Add(Kit.Caption(brandLine).TestId(PhoneUiElements.Id(PhoneUiElement.IncomingBrand)));
        if (ringLabel is { Length: > 0 }) body.Children.Add(Kit.Caption(ringLabel));
        if (TranslateAutoRow.Text(call, uiTag) is { Length: > 0 } translate) body.Children.Add(Kit.Caption(translate));
        if (callerHub is not null)
        {
            // The number-card link reads the dossier handlers when it is clicked. With no handlers
            // it does nothing.
            var rows = new IncomingCallerRows(call, callerHub, _title, () => _dossier?.NumberCard?.Invoke(), _dossier?.Business);
            foreach (var e in new FrameworkElement[] { rows.NameSource, rows.Kind, rows.Origin, rows.Note, rows.Reason, rows.Chips, rows.Familiar, rows.Wait, rows.CardLink })
                body.Children.Add(e);
            rows.Attach(this);
            var transfer = new IncomingTransferRows(call, callerHub);
            body.Children.Add(transfer.By);
            body.Children.Add(transfer.Note);
            transfer.Attach(this);
        }
        body.Children.Add(IncomingRingPanel.Attach(this, call));
        if (claim is not null) body.Children.Add(claim);
        // The decline-and-call-back menu exists only when a callback handler is given. The window
        // is handed over lazily as the menu's owner.
        Action<FrameworkElement>? menu = declineCallback is null ? null
            : anchor => DeclineCallbackMenu.Open(anchor, declineCallback, timeZone, () => this);
        body.Children.Add(IncomingActions.Row(decline, answer, deflect, menu));
        if (view.Visible(PhoneUiElement.CallDeclineAll, true, true))
            body.Children.Add(Kit.TextButton(PhoneStrings.IncDeclineAll, PhoneUiElements.Id(PhoneUiElement.CallDeclineAll), declineAll));
        if (allCalls is not null)
            body.Children.Add(Kit.TextButton(PhoneStrings.AllCallsWithNumber, "incoming_all_calls", allCalls));
        // The dossier part is added last and stays collapsed until OpenDossier.
        body.Children.Add(_dossierPanel);
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
        // The dossier is opened on Loaded so that Activate runs on a window that is already shown.
        if (openDossier) Loaded += (_, _) => OpenDossier(null);
    }

    /// <summary>Whether the dossier part is open; such a window outlives the call.</summary>
    public bool DossierShown { get; private set; }

    /// <summary>Opens the dossier part, with the bar of the given input (the last known one when null).</summary>
    public void OpenDossier(DossierBarInput? input)
    {
        // Without handlers nothing opens, and DossierShown stays false.
        if (_dossier is null) return;
        DossierShown = true;
        // The input is taken from the given one first, then the last known one, then one built
        // from the call itself. An empty number gives HasNumber false.
        _input = input ?? _input ?? new DossierBarInput(DossierBar.CallOf(_call, null, false), HasNumber: _call.Number.Length > 0);
        _dossierPanel.Visibility = Visibility.Visible;
        RenderDossier();
        Activate();
    }

    /// <summary>The call changed (or ended, <paramref name="call"/> null) while the dossier is open.</summary>
    public void CallChanged(DossierBarInput input, PhoneCallView? call)
    {
        _input = input;
        // A null call or an empty name keeps the last title.
        if (call?.Name is { Length: > 0 } name) _title.Text = name;
        // The input is stored even while the dossier is closed, so a later OpenDossier(null) shows
        // the newest state.
        if (DossierShown) RenderDossier();
    }

    private void RenderDossier()
    {
        _dossierPanel.Children.Clear();
        // After the clear, the panel is left empty when there are no handlers or no input yet.
        if (_dossier is not { } h || _input is not { } input) return;
        var state = DossierBar.Of(input);
        _dossierPanel.Children.Add(Kit.Label(PhoneStrings.IncDosTitle));
        if (state.LabelKey is { Length: > 0 } key)
            _dossierPanel.Children.Add(Kit.Caption(PhoneStrings.Table.Get(DossierBar.ResxKey(key)) + (state.LabelName is { } n ? " · " + n : "")));
        var actions = new WrapPanel().TestId("dossier_bar");
        foreach (var a in state.Actions)
            if (ActionOf(h, a) is { } run)
                actions.Children.Add(Kit.TextButton(PhoneStrings.Table.Get(DossierBar.ResxKey(a)), a, run));
        _dossierPanel.Children.Add(actions);
        _dossierPanel.Children.Add(Kit.TextButton(PhoneStrings.AllCallsWithNumber, "dossier_all_calls", h.AllCalls));
        // Close is offered only once the call has ended or there is none, and not when the state
        // asks to keep the dossier open. It closes both the dossier handlers and this window.
        if (!state.KeepOpen && input.Call is DossierBar.CallEnded or DossierBar.CallNone)
            _dossierPanel.Children.Add(Kit.TextButton(Garvora.UI.Strings.UiStrings.Close, "dossier_close", () => { h.Close(); Close(); }));
    }

    /// <summary>
    /// The mute action flips the local _muted flag and passes the new value on. The flag starts
    /// false, so the first press mutes. It only follows this window's own presses.
    /// </summary>
    private Action? ActionOf(DossierHandlers h, string action) => action switch
    {
        "call_answer" => h.Answer,
        "call_decline" => h.Decline,
        "call_deflect" => h.Deflect,
        "dossier_bar_mic" => () => h.Mute(_muted = !_muted),
        "dossier_bar_speaker" => h.Audio,
        "dossier_bar_end" => h.End,
        "dossier_bar_back" => () => { h.Close(); _screen(); },
        "dossier_bar_call_back" => h.CallBack,
        "dossier_bar_task" => h.TaskCallBack,
        _ => null,
    };
}
