/*
 * Lets the user pair this device with another peer in one of five ways: pick a nearby peer, show a
 * QR code that renews itself, copy a pairing link, paste one, or type an address. It then shows
 * the pairing-code session until it finishes. Attach subscribes to the hub's Changed and Paired
 * events and marks the add screen open; Detach undoes both, cancels any unfinished code session
 * and stops the QR timer. Every change goes through Render, which rebuilds the whole body from
 * Peer.State plus this page's fields. Hub events and callbacks are marshalled through
 * Dispatcher.BeginInvoke before they touch fields or controls.
 */
using System.Net;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VelreVan.LocalSip;
using VelreVan.P2p;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.Peer;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace VelreVan.Ui.P2p;

/// <summary>
/// Adds a device with a pairing code shown on both sides. Also allows pairing with QR Code, shareable link or direct IP
/// </summary>
public sealed class P2pAddDevicePage : PhonePage
{
    private bool _qrOpen;
    private bool _addrOpen;
    private string _addrText = "";
    private string? _qrLink;
    /// <summary>
    /// UTC expiry of the current QR link, set 120 seconds after the link arrives; QrTick asks for a
    /// new link once it has passed.
    /// </summary>
    private DateTime _qrUntil;
    /// <summary>
    /// Created on first use with a one-second tick; StopQr nulls it, so the next RefreshQr builds a
    /// new one.
    /// </summary>
    private DispatcherTimer? _qrTimer;
    /// <summary>
    /// Countdown caption of the QrPanel currently shown, so each tick can update its text without a
    /// full Render; it is null when no QR code is displayed.
    /// </summary>
    private TextBlock? _qrLeft;
    private string? _addrError;
    /// <summary>
    /// One-shot flag set when the address panel opens, so only that render moves focus to the text
    /// box.
    /// </summary>
    private bool _addrFocus;
    /// <summary>
    /// Status line shown under the code panel: set on an invalid paste or a failed pairing, and
    /// cleared when a new pairing starts.
    /// </summary>
    private string? _message;

    public P2pAddDevicePage(PhoneHost host) : base(host, PhoneScreen.Settings, PhoneUiElements.Id(PhoneUiElement.GlobalP2pAddDevice)) { }

    protected override string PageTitle => PhoneStrings.PpAdd;

    private PeerHub Peer => Host.Peer;

    protected override void Attach()
    {
        Peer.Changed += OnChanged;
        Peer.Paired += OnPaired;
        Peer.SetAddDeviceOpen(true);
    }

    protected override void Detach()
    {
        Peer.Changed -= OnChanged;
        Peer.Paired -= OnPaired;
        Peer.SetAddDeviceOpen(false);
        // Leaving the page cancels a code session that is still in progress; sessions already
        // "done" or "aborted" are not cancelled.
        var sas = Peer.State.Sas;
        if (sas is not null && sas.St is not ("done" or "aborted"))
        {
            Peer.PairCodeCancel(sas.Sid);
        }
        // Without this the timer would keep ticking after the page is gone and, while _qrOpen is
        // still true, keep requesting new links.
        StopQr();
    }

    /// <summary>
    /// Each Changed event queues one full re-render on the UI dispatcher.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Render);

    /// <summary>
    /// Event handler triggered when a pairing has been successfully established.
    /// Shows a Toast with undo button.
    /// </summary>
    private void OnPaired(PeerDevice d) => Dispatcher.BeginInvoke(() =>
    {
        StopQr();
        // The toast's undo action unpairs the device by its hex identifier.
        GarvoraToasts.Show(this, PhoneStrings.PpAdded(d.Shown), PhoneStrings.PpUndo, () => Peer.Unpair(d.Hex));
        Render();
    });

    protected override void Render()
    {
        Body.Children.Clear();
        var s = Peer.State;
        var stack = new StackPanel();

        // While peering is off or its key failed, only this prompt is shown and the rest of the
        // page is skipped; the enable button is disabled in the key-error case.
        if (!s.Enabled || s.KeyError)
        {
            stack.Children.Add(Kit.Text(s.KeyError ? PhoneStrings.PpKeyError : PhoneStrings.PpOnbHint)
                .TestId("p2p-add-off"));
            var on = Kit.Button(PhoneStrings.PpEnable, true, "p2p-add-enable", async () =>
            {
                if (await Host.EnablePeerFromUiAsync())
                {
                    // Re-sends the open flag after enabling succeeds, because the call in Attach
                    // was made while peering was still off.
                    Peer.SetAddDeviceOpen(true);
                }
            });
            on.IsEnabled = !s.KeyError;
            on.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            on.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(on);
            Body.Children.Add(stack);
            return;
        }

        var sas = s.Sas;
        if (sas is not null)
        {
            stack.Children.Add(SasPanel(sas));
        }
        if (_message is not null)
        {
            stack.Children.Add(Kit.Caption(_message).Colored("Garvora.Brand.Warning.Brush").TestId("p2p-add-message"));
        }

        var nearby = new StackPanel().TestId("p2p-nearby");
        nearby.Children.Add(Kit.Label(PhoneStrings.PpNearby));
        // Lists only nearby peers that are not paired yet and have at least one endpoint; pairing
        // then uses the first endpoint.
        var rows = s.Nearby.Where(n => n.PairedHex is null && n.Endpoints.Count > 0).ToList();
        if (rows.Count == 0)
        {
            nearby.Children.Add(Kit.Caption(PhoneStrings.PpNearbyEmpty));
        }
        foreach (var n in rows)
        {
            // Captured per row, so each row's action starts pairing with its own peer.
            var ep = n.Endpoints[0];
            nearby.Children.Add(Kit.NavRow("«" + (n.Name ?? PhoneStrings.PpDefaultPhone) + "»", null,
                "p2p-nearby-row", () => StartCode(ep), null));
        }
        nearby.Children.Add(Kit.Caption(PhoneStrings.PpVisAllHint, 6));
        if (s.MdnsError is not null)
        {
            nearby.Children.Add(Kit.Caption(PhoneStrings.PpDiagMdns));
        }
        stack.Children.Add(Kit.Card(nearby).TestId("p2p-add"));

        // Other ways to pair with a device
        var targets = new StackPanel();
        targets.Children.Add(
            Kit.NavRow(PhoneStrings.PpShowQr, null, "p2p-qr-show", ToggleQr, null));
        if (_qrOpen)
        {
            targets.Children.Add(QrPanel());
        }
        targets.Children.Add(
            Kit.NavRow(PhoneStrings.PpPasteLink, PhoneStrings.PpScanQr, "p2p-qr-scan", PasteLink, null));
        targets.Children.Add(Kit.NavRow(PhoneStrings.PpByLink, null, "p2p-link", CopyLink, null));
        targets.Children.Add(Kit.NavRow(PhoneStrings.PpByAddress, null, "p2p-address",
            () => { _addrOpen = !_addrOpen; _addrFocus = _addrOpen; Render(); }, null));
        if (_addrOpen)
        {
            targets.Children.Add(AddressPanel());
        }
        stack.Children.Add(Kit.Card(targets, 12));

        var addrs = Peer.MyAddresses();
        if (addrs.Count > 0)
        {
            stack.Children.Add(Kit.Caption(PhoneStrings.PpMyAddress(string.Join(", ", addrs)), 12).TestId("p2p-my-address"));
        }

        Body.Children.Add(stack);
    }

    private void ToggleQr()
    {
        _qrOpen = !_qrOpen;
        // Opening requests a link and starts the timer; closing stops the timer and drops the
        // link.
        if (_qrOpen) RefreshQr(); else StopQr();
        Render();
    }

    private void RefreshQr()
    {
        // The link arrives in this callback, and the two-minute lifetime is counted from its
        // arrival; until then QrPanel shows the connecting caption.
        Peer.PairQrShow(link => Dispatcher.BeginInvoke(() =>
        {
            _qrLink = link;
            _qrUntil = DateTime.UtcNow.AddSeconds(120);
            Render();
        }));
        // The ??= reuses a running timer across refreshes, so renewing a link never stacks a
        // second timer.
        _qrTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => QrTick(), Dispatcher);
        _qrTimer.Start();
    }

    private void QrTick()
    {
        if (!_qrOpen) { StopQr(); return; }
        // For example, a link that arrives at 12:00:00 expires at 12:02:00, and the first tick
        // after that renews it. Nulling _qrLink first stops later ticks from requesting again
        // while the new link is pending.
        if (_qrLink is not null && DateTime.UtcNow >= _qrUntil)
        {
            _qrLink = null;
            RefreshQr();
            return;
        }
        if (_qrLeft is not null)
        {
            // Only the countdown text changes here, so the QR image is not rebuilt every second.
            _qrLeft.Text = QrLeft();
        }
    }

    private void StopQr()
    {
        _qrTimer?.Stop();
        _qrTimer = null;
        _qrLink = null;
    }

    private string QrLeft()
    {
        // Rounding up shows 1 while 0.3 s are left, and 120 for 119.4 s; after expiry the value is
        // clamped at 0 instead of going negative.
        var sec = Math.Max(0, (int)Math.Ceiling((_qrUntil - DateTime.UtcNow).TotalSeconds));
        return PhoneStrings.PpQrExpires(sec);
    }

    private UIElement QrPanel()
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 12)
        }.TestId("p2p-qr");
        // Reset so that a tick never writes to a caption from an earlier render.
        _qrLeft = null;
        // With no link yet, or when no QR element is produced, the connecting caption is shown
        // instead.
        if (_qrLink is not null && IntercomUi.Qr(_qrLink, 220) is { } qr)
        {
            panel.Children.Add(qr);
            var left = Kit.Caption(QrLeft(), 6);
            left.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            left.TestId("p2p-qr-left");
            panel.Children.Add(left);
            _qrLeft = left;
        }
        else
        {
            panel.Children.Add(Kit.Caption(PhoneStrings.PpConnecting, 0));
        }
        return panel;
    }

    private void CopyLink() => Peer.PairLinkShow(link =>
        Dispatcher.BeginInvoke(() =>
        {
            // Clipboard access can throw COMException when the clipboard cannot be opened; in that
            // case no confirmation toast is shown.
            try { Clipboard.SetText(link); }
            catch (System.Runtime.InteropServices.COMException) { return; }
            GarvoraToasts.Show(this, PhoneStrings.PpByLink + " ✓");
        }));

    private void PasteLink()
    {
        string pasted;
        try { pasted = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
        catch (System.Runtime.InteropServices.COMException) { pasted = ""; }
        // Only text containing "/p2p/pair" is passed on; anything else, including an empty or
        // unreadable clipboard, shows the invalid-link message without contacting the hub.
        if (string.IsNullOrWhiteSpace(pasted) || !pasted.Contains("/p2p/pair", StringComparison.Ordinal))
        {
            _message = PhoneStrings.PpQrInvalid;
            Render();
            return;
        }
        _message = PhoneStrings.PpConnecting;
        Render();
        Peer.PairWithLink(pasted, d => Dispatcher.BeginInvoke(() =>
        {
            // A null device in the callback means the pairing failed; on success the status line
            // is cleared.
            _message = d is null ? PhoneStrings.PpPairFailed : null;
            Render();
        }));
    }

    private UIElement AddressPanel()
    {
        var panel = new StackPanel { Margin = new Thickness(16, 0, 16, 12) };
        var input = new TextBox { Text = _addrText }.TestId("p2p-address-input");
        // The typed text is kept in _addrText because every Render builds a new TextBox from it;
        // without this, a re-render would wipe the input.
        input.TextChanged += (_, _) => _addrText = input.Text;
        AutomationProperties.SetName(input, PhoneStrings.PpByAddress);
        panel.Children.Add(input);
        panel.Children.Add(Kit.Caption(_addrError ?? PhoneStrings.PpAddressHint, 0).TestId("p2p-address-hint"));
        // Enter like the button.
        input.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            Go();
        };
        var go = Kit.Button(PhoneStrings.PpAdd, true, "p2p-address-go", Go);
        go.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        go.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(go);
        // Focus only when *just* showed.
        if (_addrFocus)
        {
            _addrFocus = false;
            // Focus is queued at Input priority, so it runs after the new panel has been placed in
            // the page.
            Dispatcher.BeginInvoke(() => input.Focus(), DispatcherPriority.Input);
        }
        return panel;
    }

    private void Go()
    {
        // If the address cannot be parsed, the error replaces the hint caption and the panel stays
        // open with the text intact.
        var ep = PeerHub.ParseAddress(_addrText);
        if (ep is null)
        {
            _addrError = PhoneStrings.PpAddressInvalid;
            Render();
            return;
        }
        _addrError = null;
        // On success the panel closes and the error is cleared before pairing starts.
        _addrOpen = false;
        StartCode(ep);
    }

    private void StartCode(IPEndPoint ep)
    {
        _message = null;
        // A null result means the session could not be started; otherwise its progress appears
        // through Peer.State.Sas on later renders.
        if (Peer.PairByCode(ep) is null)
        {
            _message = PhoneStrings.PpPairFailed;
        }
        Render();
    }

    /// <summary>
    /// Renders the pairing code state, with buttons to confirm, cancel or close it.
    /// </summary>
    private UIElement SasPanel(PeerNode.SasState s)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        }.TestId("p2p-code");
        panel.Children.Add(Kit.Text(PhoneStrings.PpCodeTitle, "Garvora.Text.Title"));
        switch (s.St)
        {
            case "compare" when s.Code is { } code:
                // A six-character code is split into two groups of three, so "123456" shows as
                // "123 456"; codes of any other length are shown as they are.
                var digits = code.Length == 6 ? code[..3] + " " + code[3..] : code;
                var big = Kit.Text(digits, "Garvora.Text.Title", 8).TestId("p2p-code-digits");
                big.FontSize = 40;
                big.FontFamily = new System.Windows.Media.FontFamily("Consolas");
                big.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                panel.Children.Add(big);
                panel.Children.Add(Kit.Text(PhoneStrings.PpCodeQuestion(s.Name), "Garvora.Text.Body", 4));
                var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                // Both answers are sent for the session id captured when this panel was rendered.
                var match = Kit.Button(PhoneStrings.PpCodeMatch, true, "p2p-code-match",
                    () => Peer.PairCodeAnswer(s.Sid, true));
                match.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(match);
                row.Children.Add(Kit.Button(PhoneStrings.PpCodeMismatch, false, "p2p-code-mismatch",
                    () => Peer.PairCodeAnswer(s.Sid, false)));
                panel.Children.Add(row);
                break;

            case "waiting":
                panel.Children.Add(Kit.Caption(PhoneStrings.PpCodeWaiting(s.Name), 6)
                    .TestId("p2p-code-waiting"));
                panel.Children.Add(Cancel(s));
                break;

            case "aborted":
                panel.Children.Add(Kit.Caption(AbortText(s.Reason), 6).Colored("Garvora.Brand.Warning.Brush")
                    .TestId("p2p-code-aborted"));
                // Finished sessions, whether aborted or done, offer Close instead of Cancel.
                panel.Children.Add(Kit.TextButton(UiStrings.Close, "p2p-code-close", Peer.SasDismiss));
                break;

            case "done":
                panel.Children.Add(Kit.Caption(PhoneStrings.PpAdded(s.Name), 6));
                panel.Children.Add(Kit.TextButton(UiStrings.Close, "p2p-code-close", Peer.SasDismiss));
                break;

            // Any other status shows the connecting caption and still lets the user cancel.
            default:
                panel.Children.Add(Kit.Caption(PhoneStrings.PpConnecting, 6));
                panel.Children.Add(Cancel(s));
                break;
        }
        return Kit.Card(panel, 4).TestId(PhoneUiElements.Id(PhoneUiElement.GlobalP2pPairCode));
    }

    /// <summary>
    /// Cancels the session whose id was captured at render time, even if a newer session has
    /// started since.
    /// </summary>
    private Button Cancel(PeerNode.SasState s) => Kit.TextButton(UiStrings.Cancel, "p2p-code-cancel",
        () => Peer.PairCodeCancel(s.Sid));

    /// <summary>
    /// Maps an abort reason to the message shown to the user
    /// </summary>
    private static string AbortText(string? reason) => reason switch
    {
        "mismatch" => PhoneStrings.PpCodeMismatchHint,
        "limit" or "rate" => PhoneStrings.PpCodeLimit,
        _ => PhoneStrings.PpPairFailed
    };
}
