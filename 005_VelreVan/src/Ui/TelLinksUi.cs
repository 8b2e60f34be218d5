/*
 * Builds the WPF pieces for tel: link handling: a settings row that shows which app takes tel:
 * links, a dismissible hint card for the home screen, and a dialog for emergency numbers. Each
 * piece reads the current association from TelLinkAssociation.Query() and turns it into words with
 * StateText. The settings row refreshes that text whenever its window is activated, for as long as
 * the row is loaded. The hint card is not shown during an active call or once it has been
 * dismissed. The emergency dialog never dials the number itself and offers a phone-link call only
 * when one is available.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.Handoff;
using VelreVan.Platform;
using VelreVan.Settings;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Полоска «позвонить с компьютера» — настройки и подсказка.
/// </summary>
public static class TelLinksUi
{
    public const string SettingsId = "settings.telLinks";

    public const string HintId = "home.telLinksHint";

    public const string SettingsSection = "settings_main";

    public const string SettingsAfter = "settings_call_help";

    /// <summary>Подсказка — после блоков «нет на месте» и «не беспокоить».</summary>
    public static bool HintAfter(string blockId) =>
        blockId == "home.away" || blockId == "home.dnd";

    /// <summary>Словами — чем занят тел:.</summary>
    public static string StateText(TelLinkStatus s) => s.State switch
    {
        TelLinkState.Handled => PhoneStrings.TelLinksHandled,
        TelLinkState.Ask => PhoneStrings.TelLinksAsk,
        _ => s.App is { } n
            ? PhoneStrings.TelLinksOther(n)
            : PhoneStrings.TelLinksOtherApp,
    };

    /// <summary>
    /// Строчка в настройках: состояние, кнопки «открыть настройки системы» и «как устроить».
    /// </summary>
    public static UIElement SettingsRow(PhoneShell shell)
    {
        var log = shell.Host.Log;

        // сам возвращаемся: пользователь мог пройти в настройки ОС и вернуться
        var state = Kit.Caption(StateText(TelLinkAssociation.Query()), 0).TestId("tel-links-state");
        // The handler is held in a variable so that Unloaded can remove the same delegate instance
        // that Loaded added. A new lambda would not match it, and the subscription would stay on
        // the window.
        EventHandler onActivated = (_, _) => { state.Text = StateText(TelLinkAssociation.Query()); };
        var content = new StackPanel();
        content.Children.Add(Kit.Text(PhoneStrings.TelLinksTitle, "Garvora.Text.Body", 0)
            .TestId(SettingsId));
        content.Children.Add(state);
        var buttons = new WrapPanel { Margin = new Thickness(-14, 4, 0, 0) };
        buttons.Children.Add(Kit.TextButton(PhoneStrings.TelLinksOpenSystem, "tel-links-open",
            () => TelLinkAssociation.OpenSettings(log)));
        buttons.Children.Add(Kit.TextButton(PhoneStrings.TelLinksHowTo, "tel-links-how",
            () => _ = HowToAsync(shell)));
        content.Children.Add(buttons);

        var box = new Border { Padding = new Thickness(16, 10, 16, 6), Child = content };

        // Вернулись из настроек ОС — обновляем состояние при активации окна.
        {
            // The window is captured when the row loads, so Unloaded detaches from that same
            // window instead of looking it up again after the row has left the tree.
            Window? window = null;
            box.Loaded += (_, _) =>
            {
                window = Window.GetWindow(box);
                if (window is not null) window.Activated += onActivated;
            };
            box.Unloaded += (_, _) =>
            {
                if (window is not null) window.Activated -= onActivated;
            };
        }
        return box.TestId("settings-tel-links");
    }

    /// <summary>Как настроить — словами.</summary>
    public static Task HowToAsync(FrameworkElement anchor) => GarvoraDialogs.AlertAsync(anchor,
        PhoneStrings.TelLinksTitle,
        string.Join("\n\n",
            PhoneStrings.TelLinksHowWindows,
            PhoneStrings.TelLinksWhat,
            PhoneStrings.TelLinksEmergencyNote));

    /// <summary>
    /// Подсказка на главном экране. Во время звонка не показываем.
    /// Скрыли — больше не показываем.
    /// </summary>
    public static UIElement? HintCard(PhoneShell shell, Action rerender)
    {
        var prefs = shell.Host.Prefs;
        // Подсказка не перекрывает звонок.
        var active = shell.Host.Engine?.Calls.Any(c => c.IsActive) ?? false;
        // This check skips querying the system association when the hint is already dismissed or a
        // call is active.
        if (prefs.TelHintDismissed || active) return null;

        // TelLinks.ShowHint also gets the current association state, so the card is shown or
        // hidden according to which app takes tel: links now.
        if (!TelLinks.ShowHint(prefs.TelHintDismissed, TelLinkAssociation.Query().State, active))
            return null;

        // Both buttons share this action. It sets the persisted flag first and then calls
        // rerender, so when the caller rebuilds the screen, HintCard returns null at the first
        // check.
        Action dismissHint = () =>
        {
            prefs.TelHintDismissed = true;
            rerender();
        };
        var content = new StackPanel();
        content.Children.Add(Kit.Text(PhoneStrings.TelHintTitle, "Garvora.Text.Section", 0)
            .TestId(HintId));
        content.Children.Add(Kit.Caption(PhoneStrings.TelHintText, 4));
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(Kit.Button(PhoneStrings.TelLinksOpenSystem, true, "tel-links-hint-open",
            () =>
            {
                TelLinkAssociation.OpenSettings(shell.Host.Log);
                // Открыли настройки — подсказка больше не нужна.
                dismissHint();
            }));
        var dismiss = Kit.TextButton(PhoneStrings.TelHintDismiss, "tel-links-hint-dismiss",
            dismissHint);
        dismiss.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(dismiss);
        content.Children.Add(row);
        var box = Kit.Card(content, 12);
        box.Padding = new Thickness(16, 12, 16, 12);
        return box.TestId("tel-links-hint");
    }

    /// <summary>
    /// Shows the emergency-number notice with the number appended. It never dials the number
    /// directly and offers a phone-link call only when one is available.
    /// </summary>
    public static async Task ShowEmergencyAsync(FrameworkElement anchor,
        string number, ICoreLog log)
    {
        log.Info("tel", "экстренный номер — не набираем, окно «с компьютера невозможно»");
        var text = Kit.Text(PhoneStrings.TelEmergencyText + "\n\n" + number, "Garvora.Text.Body", 0)
            .TestId("tel-emergency");

        text.TextWrapping = TextWrapping.Wrap;

        // Without phone link, the dialog shows information only and has a single button, and the
        // method ends after it closes.
        if (!await TelLinkAssociation.PhoneLinkAvailableAsync())
        {
            await GarvoraDialogs.ShowAsync(anchor, new GarvoraDialog
            {
                Title = PhoneStrings.TelEmergencyTitle,
                Content = text,
                ShowSecondary = false,
            });
            return;
        }

        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.TelEmergencyTitle,
            Content = text,
            PrimaryText = PhoneStrings.TelEmergencyViaPhone,
            SecondaryText = PhoneStrings.Cancel,
            ShowSecondary = true,
            PrimaryTestId = "tel-emergency-via-phone",
        };

        // ShowAsync returns true only when the primary "via phone" button is chosen. Cancel leaves
        // the number undialled.
        if (await GarvoraDialogs.ShowAsync(anchor, dialog))
            await TelLinkAssociation.CallViaPhoneLinkAsync(number, log);
    }
}
