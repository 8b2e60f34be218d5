using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.Ui.P2p;
using VelreVan.Ui.Settings;
using Garvora.Voip;
using Garvora.UI.Controls;

namespace VelreVan.Ui.SipMode;

/// <summary>The SIP call's own Panel — not the soft phone's call view.</summary>
/// <remarks>
/// PBX calls have no forget-me-not and therefore no <see cref="HeartbeatSpine"/>.
/// Showing a heart here would be worse than showing nothing: the camera is a
/// P2P capability, and a decorative symbol for a dead feature lies about what
/// the device can do. The panel shows what <see cref="P2pUi.PathChip"/> knows
/// about the leg instead.
/// </remarks>
public sealed class SipCallPanel : UserControl
{
    private readonly PhoneHost _host;
    private readonly Action _minimize;
    private readonly StackPanel _body = new() { Margin = new Thickness(20, 16, 20, 16) };
    private readonly TextBlock _timer = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
    private PhoneCallView _main = null!;
    private bool _pad;
    private bool _transfer;
    private string? _layout;

    /// <summary>Opens pairing a new device, offered by the banner for an unpaired caller.</summary>
    public Action? OpenAddDevice { get; set; }

    public SipCallPanel(PhoneHost host, Action minimize)
    {
        _host = host;
        _minimize = minimize;
        // The body scrolls so the caption rows, the grid, an open keypad or transfer box and the
        // list of other calls stay reachable in a short window.
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body };
        this.TestId("sip_call");
    }

    /// <summary>Re-renders the timer. The timer event does this too; this is the test path.</summary>
    public void Tick()
    {
        // Before the first Render _main is null and the pattern fails, so this does nothing. The
        // timer runs only while the call is talking and has a connect time.
        if (_main is { ConnectedAt: { } since } && _main.IsTalking)
        {
            _timer.Text = Kit.Duration(DateTimeOffset.UtcNow - since);
        }
    }

    /// <summary>
    /// active must hold at least one call, or active[0] throws. Once one call has been shown,
    /// Active() never returns an empty list.
    /// </summary>
    public void Render(IReadOnlyList<PhoneCallView> active)
    {
        // THE live call, not the first in the list — moving a callback into
        // the list (no selection stall, exactly what put a dial tone before
        // dial()) reordered this away from it. Talking beats a second ringing.
        var main = active.FirstOrDefault(c => c.IsTalking && !c.HeldLocal)
            ?? active.FirstOrDefault(c => c.IsRinging) ?? active[0];
        // Every id: letting one alone change a call's state without re-rendering
        // is what leaves Hangup stuck enabled on a call that is already ended.
        var layout = string.Join("|", active.Select(c => $"{c.Id}:{c.State}:{c.Muted}:{c.HeldLocal}:{c.Answering}:{c.PeerPath}:{c.MediaReconnecting}")) + $"#{_pad}{_transfer}";
        // The ticker calls this every state change because the elapsed text moves;
        // rebuilding THESE panels every time loses the operator's focus and makes
        // the automated suite non-deterministic. What the panels SHOW is what the
        // layout is keyed on, and that is what this guards.
        _main = main;
        // _main is updated before this guard, so Tick and Active() see the newest view even when
        // nothing is rebuilt.
        if (layout == _layout) { return; }
        _layout = layout;
        _body.Children.Clear();

        _body.Children.Add(Center(new TextBlock
        {
            Text = main.Name ?? main.Number, FontSize = 26, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        }.TestId("sip_call_name")));
        // The number gets its own caption only under a name. Without a name the number is already
        // the heading.
        if (main.Name is not null && main.Number.Length > 0)
        {
            _body.Children.Add(Center(Kit.Caption(main.Number)));
        }
        if (main.Place is { } line)
        {
            _body.Children.Add(Center(Kit.Caption(PhoneStrings.SaDialFromLine(line), top: 4)
                .TestId("sip_call_line")));
        }
        _body.Children.Add(Center(Kit.Caption(StateText(main), top: 8).TestId("sip_call_state")));

        // P2P has no peer to report on a PBX leg, so the leg's own media is
        // what the operator needs to know.
        if (P2pUi.PathChip(main) is { } path)
        {
            _body.Children.Add(path);
        }

        // A PBX call from a device nobody paired says so — the call is unconfirmed.
        // Nothing for a paired device, which is the strongest there is.
        if (P2pUi.StrangerBanner(_host, main, () => OpenAddDevice?.Invoke()) is { } stranger)
        {
            _body.Children.Add(stranger);
        }

        // The timer is blank unless the call is talking. Held, ringing and ended calls show no
        // elapsed time.
        _timer.Text = main.ConnectedAt is { } since && main.IsTalking
            ? Kit.Duration(DateTimeOffset.UtcNow - since) : "";
        // The same TextBlock is reused on every rebuild. Clear() detached it above, so it can be
        // given a parent again.
        _body.Children.Add(_timer);

        var engine = _host.Engine;
        // Without an engine the panel shows who, where and what state, but no buttons.
        if (engine is null) { return; }

        // Only an incoming ringing call gets Answer and Decline. An outgoing ringing call falls
        // through to the toggles, all disabled, plus an enabled hang-up.
        if (main.IsRinging && !main.Outgoing)
        {
            _body.Children.Add(Buttons(
                Kit.Button(PhoneStrings.Answer, primary: true, testId: "sip_call_answer",
                    onClick: () => engine.Answer(main.Id)),
                Kit.Button(PhoneStrings.Decline, testId: "sip_call_decline",
                    onClick: () => engine.Reject(main.Id))));
        }
        else
        {
            // Mute, hold, keypad and transfer work only while talking. Minimise stays enabled in
            // every state.
            var live = main.IsTalking;
            var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 20, 0, 0) };
            grid.Children.Add(Toggle(main.Muted ? PhoneStrings.MicTurnOn : PhoneStrings.MicTurnOff,
                "sip_call_mute", live, () => engine.Mute(main.Id, !main.Muted)));
            grid.Children.Add(Toggle(main.HeldLocal ? PhoneStrings.Resume : PhoneStrings.Hold,
                "sip_call_hold", live, () => engine.Hold(main.Id, !main.HeldLocal)));
            // A peer leg has no DTMF and no blind transfer — point-to-point.
            if (!PhoneEngine.IsPeer(main.Id))
            {
                grid.Children.Add(Toggle(PhoneStrings.Keypad, "sip_call_keypad", live,
                    () => { _pad = !_pad; _transfer = false; _layout = null; Render(Active()); }));
                grid.Children.Add(Toggle(PhoneStrings.SaActTransferBlind, "sip_call_transfer", live,
                    () => { _transfer = !_transfer; _pad = false; _layout = null; Render(Active()); }));
            }
            grid.Children.Add(Toggle(PhoneStrings.Minimize, "sip_call_minimize", true, _minimize));
            _body.Children.Add(grid);

            // _pad outlives a drop out of talking. The keypad returns by itself when the call is
            // live again.
            if (_pad && live && !PhoneEngine.IsPeer(main.Id))
            {
                _body.Children.Add(Keypad(main.Id));
            }
            if (_transfer && live && !PhoneEngine.IsPeer(main.Id))
            {
                _body.Children.Add(Transfer(main.Id));
            }

            var hangup = Kit.Button(PhoneStrings.End, primary: true, testId: "sip_call_hangup", onClick: () => engine.Hangup(main.Id));
            hangup.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Garvora.Brand.Danger.Brush");
            hangup.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            hangup.Margin = new Thickness(0, 20, 0, 0);
            _body.Children.Add(hangup);
        }

        // Other calls are matched by Id, so the main call never appears twice.
        var others = active.Where(c => c.Id != main.Id).ToList();
        if (others.Count == 0) { return; }

        _body.Children.Add(Kit.Label(PhoneStrings.TabCalls, top: 20));
        foreach (var c in others)
        {
            var actions = new List<UIElement>();
            if (c.IsRinging && !c.Outgoing)
            {
                actions.Add(Kit.TextButton(PhoneStrings.Answer, "sip_call_other_answer", () =>
                {
                    // The live call goes on hold before the new one is answered. One that is
                    // already held is left alone.
                    if (main.IsTalking && !main.HeldLocal)
                    {
                        engine.Hold(main.Id, true);
                    }
                    engine.Answer(c.Id);
                }));
                actions.Add(Kit.TextButton(PhoneStrings.Decline, "sip_call_other_decline",
                    () => engine.Reject(c.Id)));
            }
            else if (c.HeldLocal)
            {
                // Putting the live call down first — there is no second
                // voice path.
                actions.Add(Kit.TextButton(PhoneStrings.Resume, "sip_call_other_resume", () =>
                {
                    if (main.IsTalking && !main.HeldLocal)
                    {
                        engine.Hold(main.Id, true);
                    }
                    engine.Hold(c.Id, false);
                }));
            }
            // Every other call can be ended, whatever its state.
            actions.Add(Kit.TextButton(PhoneStrings.End, "sip_call_other_hangup",
                () => engine.Hangup(c.Id)));
            _body.Children.Add(Kit.Row(null, c.Name ?? c.Number, StateText(c), actions.ToArray()));
        }
    }

    private IReadOnlyList<PhoneCallView> Active()
    {
        var engine = _host.Engine;
        var active = engine?.Calls.Where(c => c.IsActive).ToList();
        // Falls back to the last main call when the engine is gone or reports no active calls. The
        // list is empty only before the first Render.
        return active is { Count: > 0 } ? active : _main is null ? [] : [_main];
    }

    private static T Center<T>(T element) where T : FrameworkElement
    {
        element.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        return element;
    }

    /// <summary>
    /// Order matters. Answering wins over ringing, and an incoming ring wins over the Ringing
    /// state, so an incoming call never reads "Calling {name}". A null view, or a state not listed,
    /// such as talking, gives "".
    /// </summary>
    private static string StateText(PhoneCallView? c) => c switch
    {
        { Answering: true } => PhoneStrings.Connecting,
        { IsRinging: true, Outgoing: false } => PhoneStrings.SaLampRinging,
        { State: VoipCallState.Calling or VoipCallState.EarlyMedia or VoipCallState.Ringing } =>
            PhoneStrings.CallingName(c.Name ?? c.Number),
        { HeldLocal: true } or { State: VoipCallState.HeldLocal } => PhoneStrings.YouPutOnHold,
        { State: VoipCallState.HeldRemote } => PhoneStrings.TheyPutOnHold,
        { State: VoipCallState.Ended } => PhoneStrings.CallEnded,
        _ => "",
    };

    private static StackPanel Buttons(params Button[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0),
        };
        foreach (var button in buttons)
        {
            button.Margin = new Thickness(8, 0, 8, 0);
            button.MinWidth = 120;
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>The media toggles; wrapped to three a row by the UniformGrid.</summary>
    private static Button Toggle(string text, string id, bool enabled, Action click)
    {
        var button = Kit.Button(text, testId: id, onClick: click);
        button.IsEnabled = enabled;
        button.Margin = new Thickness(4);
        button.MinHeight = 44;
        return button;
    }

    private UniformGrid Keypad(string id)
    {
        var grid = new UniformGrid
        {
            Columns = 3, Margin = new Thickness(0, 12, 0, 0), MaxWidth = 260,
        };
        // Twelve keys in three columns give the usual four-row phone layout.
        foreach (var digit in "123456789*0#")
        {
            // The DigitPad Car UI uses, so the same gesture produces the same
            // automation name in every Panel.
            var button = new Button { Content = digit.ToString(), MinHeight = 44, Margin = new Thickness(4) }
                .TestId("sip_dtmf_" + digit switch { '*' => "star", '#' => "hash", _ => digit.ToString() });
            // The engine is looked up at click time. With no engine the key does nothing.
            button.Click += (_, _) => _host.Engine?.SendDtmf(id, digit.ToString());
            grid.Children.Add(button);
        }
        return grid;
    }

    private StackPanel Transfer(string id)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var box = new TextBox { MinHeight = 32 }.TestId("sip_transfer_target");
        System.Windows.Automation.AutomationProperties.SetName(box, PhoneStrings.SaActTransferBlind);
        panel.Children.Add(box);
        panel.Children.Add(Kit.Button(PhoneStrings.SaActTransfer, primary: true, testId: "sip_transfer_go", onClick: () =>
        {
            // A server that cannot do it (another PBX profile) stays documented
            // rather than silent.
            if (_host.Engine?.TransferBlind(id, box.Text) != true)
            {
                GarvoraToastsShow(PhoneStrings.SaTransferOtherPbx);
            }
        }).With(b => b.Margin = new Thickness(0, 8, 0, 0)));
        return panel;
    }

    private void GarvoraToastsShow(string text)
    {
        GarvoraToasts.Show(this, text, null, null);
    }
}
