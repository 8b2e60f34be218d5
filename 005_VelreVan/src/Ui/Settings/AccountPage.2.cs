/*
 * Shows which account this phone is signed in as and, for a signed-in phone, the connect-another
 * and disconnect actions. Render always adds the account group first. It then returns early when
 * there is no account, so spec blocks render only while someone is connected.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.UiModel;

namespace VelreVan.Ui.Settings;

/// «Аккаунт». Что это за телефон — имя организации, локация, внутренний номер — и действия с ним:
/// «Подключить другой», «Отключить».
public sealed class AccountPage : PhonePage
{
    readonly Func<Task> _switchLocation;

    public AccountPage(PhoneShell shell, Func<Task> switchLocation) : base(shell, PhoneScreen.Account, "account_screen") => _switchLocation = switchLocation;

    protected override void Render()
    {
        Body.Children.Clear();
        var account = Host.Connector.Account;
        // The display name falls back to LocationName when null. The second row is null without an
        // account; otherwise it joins only the non-empty parts of location name and
        // internal-number text with " · ".
        Body.Children.Add(Kit.Group("account_who",
            [Kit.InfoRow(PhoneStrings.AppAccountTitle, account is null ? PhoneStrings.AppNotSignedIn : PhoneStrings.AppSignedInAs(account.DisplayName ?? account.LocationName)),
            account is null ? null : Kit.InfoRow(PhoneStrings.ThisPhone, string.Join(" · ", new[] { account.LocationName, PhoneStrings.InternalNumber(account.Extension) }.Where(s => !string.IsNullOrEmpty(s))))], 0));
        if (account is null) return;   // отключать нечего — кнопка ниже без вошедшего не нарисуется

        foreach (var it in PhoneScreens.Blocks(Screen))
            if (Block(it) is { } e) Body.Children.Add(e);
    }

    UIElement? Block(PhoneScreenItem it) => it.TestId switch
    {
        // «Подключить другой» и «Отключить» — одной группой.
        "account_device_disconnect" => Kit.Group(null,
            [Kit.NavRow(PhoneStrings.AppConnectAnother, null, "settings-switch-location", () => SettingsPage.SwitchLocationAsync(Shell, _switchLocation)),
            Host.Connector.Account is { } a ? Kit.NavRow(PhoneStrings.DisconnectFromPlace(a.LocationName), null, "account_device_disconnect", () => Shell.DisconnectThisAsync()) : null], 12),
        _ => null
    };
}
