using System.Threading.Tasks;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.P2p;

/// <summary>The app shell's P2P pages.</summary>
internal static class P2pUi
{
    /// <summary>The settings page's row into the P2P pages. While P2P is on,
    /// the row's value shows the own-devices count, or the key error.</summary>
    public static Button SettingsRow(PhoneHost host, System.Action<StackPage> open)
    {
        var st = host.Peer.State;
        // A null value shows no text while P2P is off. A key error outranks the count. With three
        // devices the value is the my-devices label followed by ": 3".
        var value = st.Enabled
            ? (st.KeyError ? PhoneStrings.PpKeyError : PhoneStrings.PpMyDevices + ": " + st.Devices.Count)
            : null;
        return Kit.NavRow(PhoneStrings.PpSettingsTitle, value, "settings_p2p",
            () => open(new P2pSettingsPage(host)));
    }

    /// <summary>Contextual onboarding: ONE labelled action, no modal. The
    /// caller decides where this shows — this builder only owns the markup.</summary>
    public static System.Windows.FrameworkElement Onboarding(System.Func<Task<bool>> enable, System.Action enabled)
    {
        var panel = new StackPanel { Margin = new System.Windows.Thickness(0, 12, 0, 0) }
            .TestId(PhoneUiElements.Id(PhoneUiElement.GlobalP2pOnboarding));
        var button = Kit.Button(PhoneStrings.PpOnbTitle, false, "p2p-onboarding", async () =>
        {
            // The enabled callback runs only when enable returns true.
            if (await enable()) enabled();
        });
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        panel.Children.Add(button);
        panel.Children.Add(Kit.Caption(PhoneStrings.PpOnbHint, 4));
        return panel;
    }

    /// <summary>The in-call path chip: the live path as text, or the
    /// reconnecting / media-failed state in its place. Null for calls that
    /// are not P2P or have no known path.</summary>
    public static System.Windows.FrameworkElement? PathChip(VelreVan.Calls.PhoneCallView call)
    {
        if (!VelreVan.Calls.PhoneEngine.IsPeer(call.Id)) return null;
        var state = StateText(call);
        // An active reconnect or media-failed state replaces the path text. "lan" and "direct"
        // share one label, and any other path value gives no chip.
        var path = state ?? call.PeerPath switch
        {
            "relay" => PhoneStrings.PpPathRelay,
            "lan" or "direct" => PhoneStrings.PpPathDirect,
            _ => null,
        };
        if (path is null) return null;
        var label = Kit.Caption(path);
        label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        label.TestId(state is null ? "p2p-path" : "p2p-call-state");
        var chip = new Border
        {
            Padding = new System.Windows.Thickness(10, 3, 10, 3), CornerRadius = new System.Windows.CornerRadius(10),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 4, 0, 0), Child = label,
        };
        chip.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        chip.TestId(PhoneUiElements.Id(PhoneUiElement.CallP2pPath));
        // The automation name carries the same text as the label, so assistive tools announce the
        // path or state.
        System.Windows.Automation.AutomationProperties.SetName(chip, path);
        return chip;
    }

    private static string? StateText(VelreVan.Calls.PhoneCallView call)
    {
        // Reconnecting is checked first, so it wins even on a terminated call. Only a terminated
        // call with end code 503 reads as media failed. Other end codes fall back to the path
        // text.
        if (call.MediaReconnecting) return PhoneStrings.PpReconnecting;
        return call.State == Garvora.Voip.VoipCallState.Ended && call.EndCode == 503
            ? PhoneStrings.PpMediaFailed
            : null;
    }

    /// <summary>The stranger banner while a P2P call from a not-yet trusted
    /// peer is shown: names the caller, offers block while the call is active
    /// and add after the call. Null otherwise.</summary>
    public static System.Windows.FrameworkElement? StrangerBanner(PhoneHost host,
        VelreVan.Calls.PhoneCallView call, System.Action openAdd)
    {
        if (!VelreVan.Calls.PhoneEngine.IsPeer(call.Id) || !call.PeerStranger) return null;
        var panel = new StackPanel().TestId("p2p-stranger");
        panel.Children.Add(Kit.Colored(Kit.Text(PhoneStrings.PpStranger, "Garvora.Text.Section"), "Garvora.Brand.Warning.Brush"));
        // The caller line is left out when the name is null or empty.
        if (!string.IsNullOrEmpty(call.Name))
            panel.Children.Add(Kit.Caption(PhoneStrings.PpStrangerCalls(call.Name!)));
        var row = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        // Block is offered only while the call is active. The add action is always shown, so after
        // the call it is the only one.
        if (call.IsActive)
        {
            // The peer's device is blocked through the peer call operations; the call is hung up
            // when the host has an engine.
            var block = Kit.Button(PhoneStrings.PpBlock, false, "p2p-block", () =>
            {
                host.Peer.Block(call.PeerHex!);
                host.Engine?.Hangup(call.Id);
            });
            block.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            row.Children.Add(block);
        }
        row.Children.Add(Kit.TextButton(PhoneStrings.PpAddAfterCall, "p2p-add-after", openAdd));
        panel.Children.Add(row);
        return Kit.Card(panel, 6).TestId(PhoneUiElements.Id(PhoneUiElement.CallP2pStranger));
    }

    /// <summary>
    /// Any code not listed here shows the unreachable text.
    /// </summary>
    public static string DiagText(string code) => code switch
    {
        "ok" => PhoneStrings.PpDiagOk,
        "lan_isolated" => PhoneStrings.PpDiagIsolated,
        "mdns_blocked" => PhoneStrings.PpDiagMdns,
        "different_networks" => PhoneStrings.PpDiagDifferent,
        _ => PhoneStrings.PpDiagUnreachable,
    };

    public static System.Windows.FrameworkElement PeerLampsMarker()
    {
        var panel = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.BlfPeerLamps));
        panel.Children.Add(new System.Windows.FrameworkElement().TestId("p2p-lamps"));
        return panel;
    }

    /// <summary>Reach caption for an own-device row: only the push reach has
    /// a caption; null otherwise.</summary>
    public static string? ReachText(string reach) => reach == "push" ? PhoneStrings.PpReachPush : null;
}
