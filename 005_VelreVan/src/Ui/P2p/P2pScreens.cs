/*
 * Builds the phone UI's peer-to-peer screens: a settings page, a page for one paired device, and a
 * static privacy page. Each is a PhonePage whose Render clears Body and rebuilds it from scratch.
 * The settings and device pages subscribe to PeerHub.Changed in Attach and unsubscribe in Detach.
 * Each change is queued on the page's dispatcher and then redrawn from the hub's current data.
 * Edits go to the hub (Update, SetAlias, MarkVerified, Unpair, Wipe) rather than into page fields.
 * Text boxes hold back redraws while focused and commit on focus loss or Enter.
 */
using VelreVan.P2p;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace VelreVan.Ui.P2p;

/// <summary>
/// Main peer settings screen; most sections appear only while the feature is enabled.
/// </summary>
public sealed class P2pSettingsPage : PhonePage
{
    /// <summary>
    /// Called to turn the feature on; a false result means enabling did not happen. Defaults to
    /// host.EnablePeerFromUiAsync unless the constructor is given another.
    /// </summary>
    private readonly Func<Task<bool>> _enable;

    public P2pSettingsPage(PhoneHost host, Func<Task<bool>>? enable = null)
        : base(host, PhoneScreen.Settings, PhoneUiElements.Id(PhoneUiElement.SettingsP2p))
        => _enable = enable ?? host.EnablePeerFromUiAsync;

    protected override string PageTitle => PhoneStrings.PpSettingsTitle;
    private PeerHub Peer => Host.Peer;

    protected override void Attach() => Peer.Changed += OnChanged;
    protected override void Detach() => Peer.Changed -= OnChanged;

    /// <summary>
    /// True while the name box has focus. Render replaces every control, so redrawing then would
    /// drop the typed text and the focus.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Queues the redraw on the UI thread whatever thread raised Changed, and skips it while the
    /// name is being edited.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(new Action(() => { if (_editing) return; Render(); }));

    /// <summary>
    /// The enable switch and the privacy row are always built. Name, devices, visibility, strangers
    /// and network switches are built only when enabled. The wipe button appears when enabled or
    /// when devices remain.
    /// </summary>
    protected override void Render()
    {
        Body.Children.Clear();
        var state = Peer.State;
        var s = Peer.Settings;
        var stack = new StackPanel().TestId("p2p-settings");

        if (state.KeyError)
            stack.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.PpKeyError, 4), "Garvora.Brand.Danger.Brush").TestId("p2p-key-error"));

        // The onboarding hint is shown only while disabled. The Toggle task is discarded, so the
        // switch handler does not wait for enabling to finish.
        stack.Children.Add(Kit.Group(null, [Kit.SwitchRow(PhoneStrings.PpEnable, s.Enabled ? null : PhoneStrings.PpOnbHint,
            s.Enabled, "p2p-enable", on => _ = Toggle(on))], 4));

        if (s.Enabled)
        {
            stack.Children.Add(NameBlock(s));
            stack.Children.Add(Kit.Group(null,
            [
                Kit.NavRow(PhoneStrings.PpMyDevices,
                    state.Devices.Count == 0 ? PhoneStrings.PpDevicesEmpty : state.Devices.Count.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    "p2p-settings-devices", () => Stack?.Push(new P2pDevicesPage(Host))),
                Kit.NavRow(PhoneStrings.PpAdd, null, "p2p-settings-add", () => Stack?.Push(new P2pAddDevicePage(Host))),
            ], 12));

            stack.Children.Add(Kit.GroupLabel(PhoneStrings.PpVisibility, 16));
            // Stored values are "all", "own" and "off"; any value other than "all" or "off" is
            // labelled as "own". A choice saves a copy of the settings record with Visibility
            // replaced.
            var vis = Kit.Segmented(["all", "own", "off"], s.Visibility,
                    v => v == "all" ? PhoneStrings.PpVisAll : v == "off" ? PhoneStrings.PpVisOff : PhoneStrings.PpVisOwn,
                    v => Peer.Update(x => x with { Visibility = v }), "p2p-vis", v => "p2p-visibility-" + v)
                .TestId("p2p-visibility");
            stack.Children.Add(vis);
            stack.Children.Add(Kit.Caption(PhoneStrings.PpVisAllHint));

            stack.Children.Add(Kit.GroupLabel(PhoneStrings.PpStrangers, 16));
            stack.Children.Add(Kit.Segmented(["reject", "show"], s.Strangers,
                    v => v == "show" ? PhoneStrings.PpStrangersShow : PhoneStrings.PpStrangersReject,
                    v => Peer.Update(x => x with { Strangers = v }), "p2p-str", v => "p2p-strangers-" + v)
                .TestId("p2p-strangers"));

            stack.Children.Add(Kit.Group(null,
            [
                Kit.SwitchRow(PhoneStrings.PpInternet, PhoneStrings.PpInternetHint, s.Internet,
                    "p2p-internet", on => Peer.Update(x => x with { Internet = on })),
                Kit.SwitchRow(PhoneStrings.PpAlwaysRelay, PhoneStrings.PpAlwaysRelayHint, s.AlwaysRelay,
                    "p2p-relay", on => Peer.Update(x => x with { AlwaysRelay = on })),
                Kit.SwitchRow(PhoneStrings.PpShowStatus, null, s.ShowStatus,
                    "p2p-show-status", on => Peer.Update(x => x with { ShowStatus = on })),
            ], 12));

            // Warns when internet use is switched on but the hub reports it unavailable; the
            // switches stay usable.
            if (s.Internet && !state.InternetAvailable)
                stack.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.PpInternetUnavailable, 4),
                    "Garvora.Brand.Warning.Brush").TestId("p2p-internet-unavailable"));
            // The contour picker matters only for internet connections, so it is hidden while
            // Internet is off.
            if (s.Internet)
            {
                stack.Children.Add(Kit.GroupLabel(PhoneStrings.PpContour, 16));
                stack.Children.Add(Kit.Segmented(["auto", "com", "ru"], s.Contour,
                    v => v == "com" ? PhoneStrings.PpContourCom : v == "ru" ? PhoneStrings.PpContourRu : PhoneStrings.PpContourAuto,
                    v => Peer.Update(x => x with { Contour = v }), "p2p-contour", v => "p2p-contour-" + v));
            }
            stack.Children.Add(Kit.Caption(PhoneStrings.PpBgLimit, 8));
        }

        stack.Children.Add(Kit.Group(null,
            [Kit.NavRow(PhoneStrings.PpSeesTitle, null, "p2p-privacy-row", () => Stack?.Push(new P2pPrivacyPage(Host)))], 12));

        // Devices left over after the feature is turned off can still be wiped.
        if (s.Enabled || state.Devices.Count > 0)
        {
            var wipe = Kit.TextButton(PhoneStrings.PpWipe, "p2p-wipe", async () =>
            {
                // Cancelling the irreversible-action dialog returns without touching the hub.
                if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this, PhoneStrings.PpWipe, PhoneStrings.PpWipeConfirm, PhoneStrings.PpWipe, "p2p-wipe-confirm"))
                    return;
                Peer.Wipe();
            });
            wipe.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            wipe.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(wipe);
        }
        Body.Children.Add(stack);
    }

    /// <summary>
    /// Does nothing when the requested state already matches the hub. Turning off is a plain
    /// settings update. Turning on goes through _enable, and on failure the page redraws so the
    /// switch shows the hub's real state again.
    /// </summary>
    private async Task Toggle(bool on)
    {
        if (on == Peer.Enabled) return;
        if (!on)
        {
            Peer.Update(x => x with { Enabled = false });
            return;
        }
        if (_enable is { } e && !await e()) Render();
    }

    /// <summary>
    /// The name is clamped before saving. It is written only when it differs from the stored name,
    /// so repeated Enter presses or a blur after Enter add no extra updates. Enter commits without
    /// leaving focus, so _editing stays true until the box loses focus.
    /// </summary>
    private UIElement NameBlock(PeerSettings s)
    {
        var column = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        column.Children.Add(Kit.Label(PhoneStrings.PpDeviceName));
        var nameBox = new TextBox { Text = s.Name, MaxLength = 64 }.TestId("p2p-name");
        AutomationProperties.SetName(nameBox, PhoneStrings.PpDeviceName);
        void Commit()
        {
            var v = PeerSettings.Clamp(nameBox.Text);
            if (v != Peer.Settings.Name) Peer.Update(x => x with { Name = v });
        }
        nameBox.GotFocus += (_, _) => _editing = true;
        nameBox.LostFocus += (_, _) => { _editing = false; Commit(); };
        nameBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Commit(); };
        column.Children.Add(nameBox);
        column.Children.Add(Kit.Caption(PhoneStrings.PpDeviceNameHint));
        return column;
    }
}

/// <summary>One trusted device: manual call, alias, safety number, verification, direct-path check and removal.</summary>
public sealed class P2pDevicePage : PhonePage
{
    /// <summary>
    /// Key passed to every hub lookup and action for this device.
    /// </summary>
    private readonly string hex;
    public P2pDevicePage(PhoneHost host, string hex) : base(host, PhoneScreen.Settings, "p2p-device") => this.hex = hex;

    /// <summary>
    /// Falls back to the generic devices title once the device is no longer found.
    /// </summary>
    protected override string PageTitle => Host.Peer.Device(hex)?.Shown ?? PhoneStrings.PpMyDevices;
    private PeerHub Peer => Host.Peer;

    protected override void Attach() => Peer.Changed += OnChanged;
    protected override void Detach() => Peer.Changed -= OnChanged;

    private bool _editing;
    /// <summary>
    /// Null means not yet requested; "" means the hub returned no number; any other value is shown.
    /// </summary>
    private string? _safety;
    /// <summary>
    /// Result code of the last direct-path check; null until a check completes.
    /// </summary>
    private string? _verdict;
    /// <summary>
    /// Set during a direct-path check; it blocks a second check and disables the button.
    /// </summary>
    private bool _checking;

    /// <summary>
    /// A missing device (for example, after unpairing) pops this page. The title refreshes even
    /// while the alias is being edited; only the rebuild is skipped.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(new Action(() =>
    {
        if (Peer.Device(hex) is null) { Stack?.Pop(this); return; }
        RefreshTitle();
        if (_editing) return; // never rebuild the alias box while it is being typed into
        Render();
    }));

    /// <summary>
    /// The safety number is fetched lazily. The first Render requests it, and the callback stores
    /// it and renders again. A null reply becomes "", so it is not requested again and only the
    /// label is shown.
    /// </summary>
    protected override void Render()
    {
        Body.Children.Clear();
        var d = Peer.Device(hex);
        if (d is null) return;
        var stack = new StackPanel();
        var call = Kit.Button(PhoneStrings.Call, true, "p2p-device-call", () => Peer.Call(hex));
        call.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(call);
        if (!d.Verified)
            stack.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.PpUnverified, 8), "Garvora.Brand.Warning.Brush"));

        // alias — committed on focus loss / Enter (never per keystroke)
        stack.Children.Add(Kit.Label(PhoneStrings.PpAlias, 12));
        var alias = new TextBox { Text = d.Alias ?? "", MaxLength = 64 }.TestId("p2p-alias");
        AutomationProperties.SetName(alias, PhoneStrings.PpAlias);
        void Commit()
        {
            var v = PeerSettings.Clamp(alias.Text);
            // A null alias counts as "", so an untouched empty box causes no SetAlias call.
            if (v != (Peer.Device(hex)?.Alias ?? "")) Peer.SetAlias(hex, v);
        }
        alias.GotFocus += (_, _) => _editing = true;
        alias.LostFocus += (_, _) => { _editing = false; Commit(); };
        alias.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Commit(); };
        stack.Children.Add(alias);
        // The device's own name stays visible under the alias.
        stack.Children.Add(Kit.Caption(d.Name));

        var safetyPanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) }.TestId("p2p-safety");
        safetyPanel.Children.Add(Kit.Label(PhoneStrings.PpSafetyNumber));
        if (_safety is null)
        {
            Peer.SafetyNumber(hex, n => Dispatcher.BeginInvoke(new Action(() => { _safety = n ?? ""; Render(); })));
        }
        else if (_safety.Length > 0)
        {
            var num = Kit.Text(Group(_safety), "Garvora.Text.Title", 4).TestId("p2p-safety-number");
            num.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            safetyPanel.Children.Add(num);
            safetyPanel.Children.Add(Kit.Caption(PhoneStrings.PpSafetyHint));
            if (!d.Verified)
            {
                // Marking as verified is offered only while the device is unverified.
                var match = Kit.Button(PhoneStrings.PpCodeMatch, false, "p2p-safety-match", () => Peer.MarkVerified(hex)).Tune(b =>
                {
                    b.HorizontalAlignment = HorizontalAlignment.Left;
                    b.Margin = new Thickness(0, 6, 0, 0);
                });
                safetyPanel.Children.Add(match);
            }
        }
        stack.Children.Add(Kit.Card(safetyPanel, 12));

        var diag = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.SettingsP2pDiagnostics));
        diag.Children.Add(Kit.Button(PhoneStrings.PpCheckDirect, false, "p2p-diag", Check).Tune(b =>
        {
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.IsEnabled = !_checking;
        }));
        // The "checking" caption and the final verdict share one test id, and the verdict replaces
        // the caption.
        if (_checking)
            diag.Children.Add(Kit.Caption(PhoneStrings.PpChecking, 4).TestId("p2p-diag-verdict"));
        else if (_verdict is { } v)
            diag.Children.Add(Kit.Text(P2pUi.DiagText(v), "Garvora.Text.Body", 4).TestId("p2p-diag-verdict"));
        stack.Children.Add(Kit.Card(diag, 12));

        // If the hub raises Changed after unpairing, OnChanged finds no device and pops this page.
        var remove = Kit.TextButton(PhoneStrings.PpRemoveDevice, "p2p-remove", async () => await ConfirmRemove(this, Peer, d));
        remove.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        remove.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(remove);
        stack.Children.Add(Kit.Caption(PhoneStrings.PpRemoveHint));
        Body.Children.Add(stack);
    }

    /// <summary>
    /// Renders once before the request so the button is disabled and "checking" is shown. The
    /// callback clears the flag, stores the code and renders the verdict.
    /// </summary>
    private void Check()
    {
        if (_checking) return;
        _checking = true;
        _verdict = null;
        Render();
        Peer.CheckDirect(hex, code => Dispatcher.BeginInvoke(new Action(() => { _checking = false; _verdict = code; Render(); })));
    }

    /// <summary>
    /// Splits a 12-character number in half for reading, e.g. "123456789012" becomes "123456
    /// 789012"; other lengths are returned unchanged.
    /// </summary>
    private static string Group(string n) => n.Length == 12 ? n[..6] + " " + n[6..] : n;

    /// <summary>
    /// Shared, static removal flow; the anchor hosts both the dialog and the toast. The toast is
    /// shown only after Unpair, and not at all if the dialog is cancelled.
    /// </summary>
    internal static async Task ConfirmRemove(System.Windows.DependencyObject anchor, PeerHub peer, PeerDevice d)
    {
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(anchor, PhoneStrings.PpRemoveDevice, PhoneStrings.PpRemoveHint,
                PhoneStrings.PpRemoveDevice, "p2p-remove-confirm"))
            return;
        peer.Unpair(d.Hex);
        GarvoraToasts.Show(anchor, PhoneStrings.PpUnpaired);
    }
}

internal static class P2pControlExtensions
{
    /// <summary>
    /// Applies the setup action and returns the same element, so a control can be configured inline
    /// inside an Add call.
    /// </summary>
    public static T Tune<T>(this T x, Action<T> f) where T : FrameworkElement
    {
        f(x);
        return x;
    }
}

/// <summary>
/// Read-only explanation page; it shows fixed strings and does not subscribe to the hub.
/// </summary>
public sealed class P2pPrivacyPage : PhonePage
{
    public P2pPrivacyPage(PhoneHost host) : base(host, PhoneScreen.Settings, PhoneUiElements.Id(PhoneUiElement.SettingsP2pPrivacy)) { }
    protected override string PageTitle => PhoneStrings.PpSeesTitle;

    protected override void Render()
    {
        Body.Children.Clear();
        var stack = new StackPanel().TestId("p2p-privacy");
        stack.Children.Add(Kit.Text(PhoneStrings.PpSeesBody, "Garvora.Text.Body"));
        stack.Children.Add(Kit.Caption(PhoneStrings.PpSeesLanOnly, 12));
        Body.Children.Add(stack);
    }
}
