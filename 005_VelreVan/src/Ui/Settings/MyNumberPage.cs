/*
 * Builds the "this phone" settings page from the screen's configured blocks and keeps one reused
 * control for the this-phone section so it can be redrawn on its own. Attach subscribes to engine
 * and data change events, which post RenderThisPhone to the UI thread, and Detach removes the same
 * handlers. Render rebuilds every block and then fills that section.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Device;
using VelreVan.Strings;
using VelreVan.UiModel;

namespace VelreVan.Ui.Settings;

/// <summary>
/// Settings group "My phone": this phone (reconnect / connect another), working hours, plan, devices and groups.
/// </summary>
public sealed class MyNumberPage(PhoneShell shell, Func<Task> switchLocation) : PhonePage(shell, PhoneScreen.Settings, "my_extension")
{
    private readonly Func<Task> _switchLocation = switchLocation;

    /// <summary>
    /// Created once so that change events only replace its Content instead of rebuilding the whole
    /// body.
    /// </summary>
    private readonly ContentControl _thisPhone = new();

    public override Action? HeaderAction(PhoneScreenAction a) =>
        a.Action == "refresh" ? () => _ = RefreshAsync() : null;

    protected override void Attach()
    {
        // With no engine, only data changes trigger a redraw; Detach must mirror these
        // subscriptions.
        if (Host.Engine is { } engine) { engine.Changed += OnChanged; engine.CloudChanged += OnChanged; }
        Shell.Data.Changed += OnChanged;
    }

    protected override void Detach()
    {
        if (Host.Engine is { } engine) { engine.Changed -= OnChanged; engine.CloudChanged -= OnChanged; }
        Shell.Data.Changed -= OnChanged;
    }

    /// <summary>
    /// Change events may arrive off the UI thread, so the redraw is posted to the dispatcher.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(RenderThisPhone);

    protected override void Render()
    {
        Body.Children.Clear();
        foreach (var b in PhoneScreens.Blocks(Screen))
        {
            if (Block(b) is { } view)
            {
                Body.Children.Add(view);
            }
        }

        RenderThisPhone();
    }

    /// <summary>
    /// Unknown test ids give null and Render skips them; the other cards are created new on each
    /// render.
    /// </summary>
    private UIElement? Block(PhoneScreenItem b) => b.TestId switch
    {
        "this_phone" => _thisPhone,
        "home.hours" => new HoursCard(Shell),
        "settings.myPlan" => new PlanEntryCard(Shell),
        "home.devices" => new DevicesCard(Shell),
        "home.groups" => new QueuesCard(Shell),
        _ => null,
    };

    private void RenderThisPhone()
    {
        var account = Host.Connector.Account;
        // Prefers the extension from fetched data and falls back to the account's.
        var ext = Shell.Data.Extension?.Extension ?? account?.Extension;
        var reconnect = Kit.Button(PhoneStrings.AppReconnect, false, "this_phone_reconnect",
            () => _ = Host.Engine?.ReregisterAsync(TimeSpan.FromSeconds(10)));
        reconnect.IsEnabled = Host.Engine != null;
        var another = Kit.Button(PhoneStrings.AppConnectAnother, false, "this_phone_switch_location",
            () => _ = SettingsPage.SwitchLocationAsync(Shell, _switchLocation));
        another.Margin = new Thickness(8, 0, 0, 0);
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(reconnect);
        buttons.Children.Add(another);
        // The caption drops null or empty parts, so a location alone appears without a separator.
        _thisPhone.Content = Kit.Section(PhoneStrings.ThisPhone, "this_phone",
            Kit.Text(Shell.PresenceText()),
            Kit.Caption(string.Join(" · ", new[] { ext == null ? null : PhoneStrings.InternalNumber(ext), account?.LocationName }
                .Where(s => !string.IsNullOrEmpty(s)))),
            CloudLineUi.SettingsRow(Host.Engine?.CloudSnapshot, Host.Cloud?.Config == null ? null : ext),
            buttons);
    }

    private async Task RefreshAsync()
    {
        // Both refreshes start before the await, so they run concurrently.
        await Task.WhenAll(Shell.Data.RefreshExtensionAsync(), HomeData.For(Shell).RefreshAsync());
    }
}
