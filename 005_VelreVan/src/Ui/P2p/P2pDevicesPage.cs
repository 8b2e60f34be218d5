using System.Windows;
using System.Windows.Controls;
using VelreVan.LocalSip;
using VelreVan.P2p;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.P2p;

/// <summary>
/// Display the list of paired device with all relevant information
/// </summary>
public sealed class P2pDevicesPage : PhonePage
{
    public P2pDevicesPage(PhoneHost host) : base(host, PhoneScreen.Settings, PhoneUiElements.Id(PhoneUiElement.SettingsP2pDevices)) { }

    protected override string PageTitle => PhoneStrings.PpMyDevices;

    private PeerHub Peer => Host.Peer;

    /// <summary>
    /// Every Changed event rebuilds the whole list; Detach removes the handler, so a closed page
    /// stops rebuilding.
    /// </summary>
    protected override void Attach() => Peer.Changed += OnChanged;
    protected override void Detach() => Peer.Changed -= OnChanged;
    private void OnChanged() => Dispatcher.BeginInvoke(Render);

    /// <summary>
    /// Clear the whole body panel and creates a new stack panel with devices if needed
    /// or an empty one with a lonely add button if no device is paired
    /// </summary>
    protected override void Render()
    {
        Body.Children.Clear();
        var s = Peer.State;
        var stack = new StackPanel().TestId("p2p-devices");
        // Show empty screen with only a add button in case no device is paired
        if (s.Devices.Count == 0)
        {
            stack.Children.Add(new EmptyState { Title = PhoneStrings.PpDevicesEmpty });
            stack.Children.Add(Kit.Button(PhoneStrings.PpAdd, true, "p2p-devices-add-empty", Add));
        }
        // Else display row with all device and an add button in footer
        else
        {
            stack.Children.Add(Kit.Group(null, s.Devices.Select(Row)));
            stack.Children.Add(Kit.TextButton("＋ " + PhoneStrings.PpAdd, "p2p-devices-add", Add)
                .Tune(b => b.Margin = new System.Windows.Thickness(0, 12, 0, 0)));
        }

        Body.Children.Add(stack);
        // The removal hint is shown below both the empty and the filled list.
        Body.Children.Add(Kit.Caption(PhoneStrings.PpRemoveHint, 12));
    }

    /// <summary>
    /// Event handler when the add button is clicked
    /// </summary>
    private void Add() => Stack?.Push(new P2pAddDevicePage(Host));

    /// <summary>
    /// Create a single device row displaying its name, lamp name and reachability,
    /// including a context menu for calling or removing the device
    /// </summary>
    private UIElement Row(PeerDevice d)
    {
        // The lamp label always comes first, then reachability if there is any, then the
        // unverified mark, joined with " · ".
        List<string> caps = [PhoneStrings.Table.Get(LampBoard.LabelKey(d.Lamp))];
        var reach = P2pUi.ReachText(d.Reach);
        if (reach is not null)
        {
            caps.Add(reach);
        }
        if (!d.Verified)
        {
            caps.Add(PhoneStrings.PpUnverified);
        }

        // The detail page is opened by Hex, not by holding on to this device object.
        var row = Kit.NavRow(d.Shown, string.Join(" · ", caps), "p2p-device-row",
            () => Stack?.Push(new P2pDevicePage(Host, d.Hex)));

        // Right-click a device offers the same two things the page has.
        var menu = new ContextMenu();
        var invite = new MenuItem { Header = PhoneStrings.Call };
        invite.Click += (_, _) => Peer.Call(d.Hex);
        menu.Items.Add(invite);
        var remove = new MenuItem { Header = PhoneStrings.PpRemoveDevice };
        // Removal goes through the same confirmation that the device page uses.
        remove.Click += async (_, _) => await P2pDevicePage.ConfirmRemove(this, Peer, d);
        menu.Items.Add(remove);
        row.ContextMenu = menu;
        return row;
    }
}
