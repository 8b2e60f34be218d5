/*
 * Renders the account screen. It always shows a header group saying who is signed in. The blocks
 * listed for this screen follow only when an account exists, and each id maps to the brand list,
 * brand disconnect rows, switch and disconnect rows for the place, or a sign-out-all button. While
 * the page is loaded it listens to the brand hub's Changed event and re-renders through the
 * dispatcher. Reconnect and disconnect await the host, adjust a notice field and call Render
 * again, so the brand block shows both the new state and the notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Core;
using VelreVan.Discovery;
using VelreVan.Device;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace VelreVan.Ui.Settings;

/// <summary>«Учётная запись»: что за устройство / места / выход.
/// «Подключиться к другому месту» — со страницы учётной записи.</summary>
public sealed class AccountPage : PhonePage
{
    private readonly Func<Task> _switchLocation;
    private readonly Func<Task>? _signOut;

    /// <summary>
    /// Message under the brand list: a disconnect sets it, a reconnect clears it, and any other
    /// re-render keeps it.
    /// </summary>
    string? _notice;

    public AccountPage(PhoneShell shell, Func<Task> switchLocation, Func<Task>? signOut = null)
        : base(shell, PhoneScreen.Account, "account_screen")
    {
        _switchLocation = switchLocation;
        _signOut = signOut;
        // Subscribing in Loaded and unsubscribing in Unloaded ties the hub subscription to the
        // page's time in the visual tree; a page loaded again subscribes again.
        Loaded += (_, _) => Host.BrandHub.Changed += OnBrands;
        Unloaded += (_, _) => Host.BrandHub.Changed -= OnBrands;
    }

    /// <summary>
    /// The hub's event does not rebuild the page directly; the rebuild is queued on the page's
    /// dispatcher.
    /// </summary>
    void OnBrands() => Dispatcher.BeginInvoke(Render);

    protected override void Render()
    {
        Body.Children.Clear();
        PhoneDeviceAccount? self = Host.Connector.Account;
        // The second row joins the location name and the internal-number text with " · ", dropping
        // empty parts; with no account that row argument is null.
        Body.Children.Add(Kit.Group("account_who",
            Kit.InfoRow(PhoneStrings.AppAccountTitle,
                self == null ? PhoneStrings.AppNotSignedIn : PhoneStrings.AppSignedInAs(self.DisplayName ?? self.LocationName)),
            self == null ? null : Kit.InfoRow(PhoneStrings.ThisPhone,
                string.Join(" · ", new[] { self.LocationName, PhoneStrings.InternalNumber(self.Extension) }
                    .Where(s => !string.IsNullOrEmpty(s))))));
        // Without an account only the header group is shown, and none of the screen's blocks are
        // built.
        if (self == null) return;
        foreach (PhoneScreenItem b in PhoneScreens.Blocks(Screen))
        {
            UIElement? el = Block(b);
            if (el != null) Body.Children.Add(el);
        }
    }

    UIElement? Block(PhoneScreenItem b)
    {
        switch (b.TestId)
        {
            case "account.brands": return BrandsBlock();
            case "account.brandDisconnect": return DisconnectBlock();
            case "account_device_disconnect":
                PhoneDeviceAccount? self = Host.Connector.Account;
                // The switch-location row is always present; the row for disconnecting from the
                // current place appears only if an account exists when this block is built.
                return Kit.Group(null,
                    Kit.NavRow(PhoneStrings.AppConnectAnother, null, "settings-switch-location",
                        () => SettingsPage.SwitchLocationAsync(Shell, _switchLocation)),
                    self == null ? null : Kit.NavRow(PhoneStrings.DisconnectFromPlace(self.LocationName), null,
                        "account_device_disconnect", () => Shell.DisconnectThisAsync()));
            case "account.signOutAll": return SignOutAllBlock();
        }
        return null;
    }

    /// <summary>Бренды учётки. Только во множестве или когда есть что сказать — одиночный вендор UI не меняется.</summary>
    IReadOnlyList<BrandOutcome> BrandList(out (Garvora.Core.Config.BrandCircuit, IReadOnlyList<string>)? question)
    {
        question = Host.BrandHub.ConsentQuestion(true);
        IReadOnlyList<BrandOutcome> rows = Host.BrandHub.Visible();
        // Gives an empty list when at most one brand is visible, no consent question is pending
        // and the host is not multi-brand. For example, one visible brand, no question and
        // MultiBrand false give nothing, while the same with MultiBrand true gives that one row.
        return rows.Count <= 1 && question == null && !Host.MultiBrand ? Array.Empty<BrandOutcome>() : rows;
    }

    /// <summary>
    /// Counts the connector's lines whose owner and location the host maps to this brand.
    /// </summary>
    int PlacesOf(string brand) => Host.Connector.Lines.Count(
        l => Host.BrandOfPlace(l.OwnerId, l.LocationId) == brand);

    UIElement? BrandsBlock()
    {
        IReadOnlyList<BrandOutcome> rows = BrandList(out (Garvora.Core.Config.BrandCircuit, IReadOnlyList<string>)? q);
        // The block is dropped only when there are neither rows nor a pending question; a question
        // alone still gives a group with the heading and the consent button.
        if (rows.Count == 0 && q == null) return null;
        List<UIElement> lines = new()
        {
            Kit.Label(PhoneStrings.MbAccountBrands, 8).TestId(BrandRows.Anchor(PhoneUiElement.AccountBrands))
        };
        foreach (BrandOutcome o in rows)
        {
            // Connected brands show their place count; any other status takes its text from
            // BrandRows, which also receives whether the hub is running.
            string? status = o.Status == BrandStatus.Connected
                ? PhoneStrings.MbAccountBrandPlaces(PlacesOf(o.Brand))
                : BrandRows.StatusText(o, Host.BrandHub.State.Running);
            StackPanel line = Kit.InfoRow(o.Brand, status);
            // When the info row's first child is a text label, it gets a per-brand anchor and an
            // automation name of the brand alone, or brand and status joined by " · ".
            if (line.Children.Count > 0 && line.Children[0] is TextBlock label)
            {
                label.TestId(BrandRows.Anchor(PhoneUiElement.AccountBrands, o.Brand));
                AutomationProperties.SetName(label, status == null ? o.Brand : o.Brand + " · " + status);
            }
            lines.Add(line);
            // While the hub is running, no sign-in or reconnect controls are offered.
            if (BrandHub.SignInOffered(o) && !Host.BrandHub.State.Running)
            {
                string brand = o.Brand;
                FrameworkElement entry = BrandRows.SignIn(brand, pw => Host.BrandHub.SignInBrandAsync(brand, pw),
                    "account-brand-signin");
                entry.Margin = new Thickness(16, 0, 16, 8);
                lines.Add(entry);
            }
            if (o.Status == BrandStatus.Error && !Host.BrandHub.State.Running)
            {
                Button again = BrandRows.Reconnect(o.Brand, ReconnectAsync, BrandRows.Anchor(PhoneUiElement.AccountBrandReconnect, o.Brand));
                again.Margin = new Thickness(16, 0, 16, 8);
                lines.Add(again);
            }
        }
        if (q is { } question)
        {
            Button ask = Kit.TextButton(PhoneStrings.MbConsentQuestion(string.Join(", ", question.Item2)),
                "account-brand-consent", () =>
                {
                    // Consent is recorded for the question's circuit, and brand startup is then
                    // started without awaiting it.
                    Host.BrandHub.SetConsent(question.Item1, true);
                    _ = Host.StartBrandsAsync();
                });
            ask.Margin = new Thickness(16, 0, 16, 8);
            lines.Add(ask);
        }
        if (_notice is { } notice) lines.Add(Kit.Caption(notice, 4).TestId("account-brand-notice"));
        return Kit.Group(PhoneUiElements.Id(PhoneUiElement.AccountBrands), lines);
    }

    /// <summary>Отключение бренда — когда их два и более.</summary>
    UIElement? DisconnectBlock()
    {
        // Only brands that are connected or still own at least one place count; with fewer than
        // two of them the block is omitted.
        List<BrandOutcome> brands = BrandList(out _).Where(o => o.Status == BrandStatus.Connected || PlacesOf(o.Brand) > 0).ToList();
        if (brands.Count < 2) return null;
        List<UIElement> lines = brands.Select(o => Kit.NavRow(PhoneStrings.MbBrandDisconnect(o.Brand), null,
            BrandRows.Anchor(PhoneUiElement.AccountBrandDisconnect, o.Brand), () => DisconnectAsync(o.Brand))).Cast<UIElement>().ToList();
        return Kit.Group(PhoneUiElements.Id(PhoneUiElement.AccountBrandDisconnect), lines);
    }

    async Task ReconnectAsync(string brand)
    {
        // The notice is cleared before awaiting, so the render after a reconnect shows no leftover
        // disconnect message.
        _notice = null;
        await Host.BrandHub.ReconnectAsync(brand);
        Render();
    }

    async Task DisconnectAsync(string brand)
    {
        await Host.DisconnectBrandAsync(brand);
        // The notice is set and the page re-rendered only after the disconnect completes; if the
        // host call throws, neither happens.
        _notice = PhoneStrings.MbBrandDisconnected(brand);
        Render();
    }

    UIElement? SignOutAllBlock()
    {
        if (_signOut == null || !Host.MultiBrand) return null;
        // Busy means any engine call is active; with no engine the comparison is false and the
        // button stays enabled. The state is fixed at render time.
        bool busy = Host.Engine?.Calls.Any(c => c.IsActive) == true;
        Button b = Kit.TextButton(PhoneStrings.MbSignOutAll, BrandRows.Anchor(PhoneUiElement.AccountSignOutAll), async () =>
        {
            if (!await GarvoraDialogs.ConfirmIrreversibleAsync(Shell, PhoneStrings.SignOutConfirm, PhoneStrings.MbSignOutAllConfirm,
                    PhoneStrings.SignOut, "account-sign-out-all-confirm")) return;
            // Only after confirmation is the page stack cleared, before the sign-out callback
            // runs; cancelling the dialog changes nothing.
            Shell.Pages.PopAll();
            await _signOut();
        });
        b.IsEnabled = !busy;
        b.Margin = new Thickness(16, 8, 16, 8);
        b.SetResourceReference(Control.ForegroundProperty, Theming.Brand.Danger);
        return Kit.Group(PhoneUiElements.Id(PhoneUiElement.AccountSignOutAll), b);
    }
}
