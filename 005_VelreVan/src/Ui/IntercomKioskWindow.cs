using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Intercom;
using VelreVan.UiModel;
using Garvora.Platform.Power;
using Garvora.UI.Controls;
using PS = VelreVan.Strings.PhoneStrings;

namespace VelreVan.Ui;

/// <summary>This PC as the public intercom stand: a window of its own over <see cref="IntercomKiosk"/> (the
/// point's session, its pairing code, the conversation feed). A locked stand keeps the phone's ringing off the
/// screen and asks its PIN before it or the program closes.</summary>
internal sealed class IntercomKioskWindow : Window
{
    private static IntercomKioskWindow? _open;

    private readonly IntercomKiosk _kiosk;
    private readonly StackPanel _body = new();
    private IDisposable? _awake;
    private bool _queued;
    private bool _leaving;

    /// <summary>A locked stand is on screen: an incoming call doesn't ring over it.</summary>
    public static bool SuppressesIncoming => _open is { } w && w._kiosk.Locked;

    /// <summary>Opens the stand, or brings it forward; <paramref name="placing"/> makes this PC an open stand.</summary>
    public static void Open(PhoneShell shell, bool placing = false) => OpenWindow(shell, placing, false);

    /// <summary>Opens the stand a call's intercom asked for, connecting it at once.</summary>
    public static void OpenFromCall(PhoneShell shell) => OpenWindow(shell, false, true);

    /// <summary>Before the program closes: a stand locked with a PIN asks for it first and runs
    /// <paramref name="exit"/> itself once unlocked. False: nothing to guard, the caller goes on.</summary>
    public static bool GuardExit(Action exit)
    {
        if (_open is not { } w || !w._kiosk.NeedsPin) return false;
        _ = w.UnlockAsync(exit);
        return true;
    }

    private static void OpenWindow(PhoneShell shell, bool placing, bool fromCall)
    {
        if (_open is { } open)
        {
            open.Activate();
            return;
        }
        if (shell.Host.Intercom is not { } hub) return;
        var w = new IntercomKioskWindow(new IntercomKiosk(hub, shell.Host.Kiosks, Environment.MachineName, placing, autoStart: fromCall));
        _open = w;
        w.Show();
        _ = w._kiosk.OpenAsync();
    }

    private IntercomKioskWindow(IntercomKiosk kiosk)
    {
        _kiosk = kiosk;
        Title = PS.CtrIcPointTitle;
        WindowState = WindowState.Maximized;
        Content = new ScrollViewer
        {
            Focusable = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { MaxWidth = KioskLayout.MediumMaxWidth, Padding = new Thickness(16, 12, 20, 24), Child = _body },
        };
        this.TestId("icom-kiosk");
        _kiosk.Changed += Queue;
        Loaded += (_, _) => OnScreen(true);
        StateChanged += (_, _) => OnScreen(WindowState != WindowState.Minimized);
        Render();
    }

    /// <summary>The stand talks only while it is on screen, and keeps the PC awake while it does.</summary>
    private void OnScreen(bool on)
    {
        _kiosk.SetForeground(on);
        if (KioskAwake.Stand(on)) _awake ??= KeepAwake.Hold("intercom-kiosk");
        else { _awake?.Dispose(); _awake = null; }
    }

    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    private void Render()
    {
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(PS.CtrIcPointTitle, "Garvora.Text.Title"));
        var v = _kiosk.Session?.View;
        switch (_kiosk.Phase)
        {
            case KioskPhase.Loading:
                _body.Children.Add(Kit.Caption(PS.CtrIcConnecting));
                break;
            case KioskPhase.Offline:
                _body.Children.Add(Kit.Caption(PS.AppErrOffline));
                break;
            case KioskPhase.Unavailable:
                _body.Children.Add(Kit.Text(IntercomUi.ReasonText(v?.Reason) ?? PS.CtrIcWhyOff));
                break;
            case KioskPhase.Paused:
                _body.Children.Add(Kit.Caption(PS.CtrIcPointPausedHere));
                _body.Children.Add(Kit.Button(PS.CtrIcPointResume, true, "icom-kiosk-resume", () => _ = _kiosk.ResumeAsync()));
                break;
            case KioskPhase.Unbound:
                _body.Children.Add(Kit.Caption(PS.CtrIcPointIntro));
                _body.Children.Add(Kit.Button(PS.CtrIcCode, true, "icom-kiosk-code", () => _ = _kiosk.ShowCodeAsync()));
                break;
            case KioskPhase.Pairing when v?.Code is { } code:
                _body.Children.Add(Kit.Text(PS.CtrIcWaitPair));
                var size = KioskLayout.QrSize(ActualWidth, ActualHeight);
                if (IntercomUi.Qr("garvora-icom:1:" + code.Replace("-", "", StringComparison.Ordinal), size) is { } qr)
                    _body.Children.Add(qr.TestId("icom-kiosk-qr"));
                _body.Children.Add(Kit.Text(PS.CtrIcPairCode(code), "Garvora.Text.Title", 12).TestId("icom-kiosk-code-text"));
                break;
            case KioskPhase.Idle or KioskPhase.Live when v is not null:
                if (v.Mode) _body.Children.Add(Kit.Caption(PS.CtrIcDisclosure, 8));
                _body.Children.Add(IntercomUi.Feed(v.Feed, big: true, PhoneUiElements.Id(PhoneUiElement.IntercomPointFeed)));
                break;
        }
        var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        if (_kiosk.Locked)
        {
            _body.Children.Add(Kit.Caption(PS.CtrIcLocked, 12));
            actions.Children.Add(Kit.TextButton(PS.CtrIcUnlock, "icom-kiosk-unlock", () => _ = UnlockAsync(null)));
        }
        else
        {
            if (!_kiosk.PinMissing)
                actions.Children.Add(Kit.TextButton(PS.CtrIcLock, "icom-kiosk-lock", () => _kiosk.Lock()));
            actions.Children.Add(Kit.TextButton(PS.CtrIcLeave, "icom-kiosk-leave", () => _ = LeaveAsync()));
        }
        _body.Children.Add(actions);
    }

    /// <summary>Asks the PIN; a right one unlocks the stand and then runs <paramref name="then"/>.</summary>
    private async Task UnlockAsync(Action? then)
    {
        var pin = new PasswordBox { MinHeight = 36 }.TestId("icom-kiosk-pin");
        var why = Kit.Caption("", 6);
        var dialog = new GarvoraDialog
        {
            Title = PS.CtrIcUnlock, PrimaryText = PS.CtrIcUnlock, SecondaryText = PS.Cancel,
            Content = new StackPanel { Children = { Kit.Label(PS.CtrIcPinEnter), pin, why } },
        }.TestId("icom-kiosk-unlock-dialog");
        dialog.BeforePrimary = () =>
        {
            var r = _kiosk.CheckPin(pin.Password);
            pin.Clear();
            why.Text = r.Outcome switch
            {
                KioskPinOutcome.Wrong => PS.CtrIcPinWrong(r.Left),
                KioskPinOutcome.Paused => PS.CtrIcPinPause(r.PauseSec),
                _ => "",
            };
            return r.Outcome == KioskPinOutcome.Ok;
        };
        if (!await GarvoraDialogs.ShowAsync(this, dialog)) return;
        _kiosk.Unlock();
        then?.Invoke();
    }

    private async Task LeaveAsync()
    {
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this, PS.CtrIcLeave, PS.CtrIcLeaveConfirm, PS.CtrIcLeaveYes)) return;
        _leaving = true;
        await _kiosk.LeaveAsync();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A locked stand stays up until its PIN is given.
        if (!_leaving && _kiosk.NeedsPin)
        {
            e.Cancel = true;
            _ = UnlockAsync(Close);
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _kiosk.Changed -= Queue;
        _awake?.Dispose();
        _kiosk.Dispose();
        if (ReferenceEquals(_open, this)) _open = null;
        base.OnClosed(e);
    }
}
