/*
 * Builds the UI for which app handles tel: links: a home-screen hint card, a settings row that
 * shows the current association with two buttons, and a dialog for emergency numbers. The
 * association is never stored here. Each render reads it again through TelLinkAssociation.Query.
 * The settings row also re-reads it whenever its window is activated, so a change made in system
 * settings shows when the user returns. Dismissing the hint is saved in prefs, and the caller's
 * rerender callback then drops the card.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Support;
using VelreVan.Handoff;
using VelreVan.Platform;
using VelreVan.Settings;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Рабочий стол на звонки телефона: подсказка на главной, строка в
/// настройках и окно «как назначить». Состояние берём из системы.
/// </summary>
public static class TelLinksUi
{
    public const string SettingsId = "settings.telLinks";
    public const string HintId = "home.telLinksHint";
    public const string SettingsSection = "settings_main";
    public const string SettingsAfter = "settings_call_help";

    /// <summary>не светим баннер поверх других проблем</summary>
    public static bool HintAfter(string blockId) =>
        blockId == "home.away" || blockId == "home.dnd";

    /// <summary>
    /// Handled and AskOnly map to fixed texts. Any other state names the competing app when Query
    /// reported one, and otherwise uses the generic "other app" text.
    /// </summary>
    public static string StateText(TelLinkStatus s) => s.State switch
    {
        TelLinkState.Handled => PhoneStrings.TelLinksHandled,
        TelLinkState.AskOnly => PhoneStrings.TelLinksAsk,
        _ => s.App is { } a ? PhoneStrings.TelLinksOther(a) : PhoneStrings.TelLinksOtherApp,
    };

    /// <summary>строка настроек: состояние и две кнопки</summary>
    public static UIElement SettingsRow(PhoneShell shell)
    {
        var log = shell.Host.Log;
        var state = Kit.Caption(StateText(TelLinkAssociation.Query()), 0)
            .TestId("tel-links-state");
        var panel = new StackPanel();
        panel.Children.Add(Kit.Text(PhoneStrings.TelLinksTitle, "Garvora.Text.Body", 0)
            .TestId(SettingsId));
        panel.Children.Add(state);
        var row = new WrapPanel { Margin = new Thickness(-14, 4, 0, 0) };
        row.Children.Add(Kit.TextButton(PhoneStrings.TelLinksOpenSystem, "tel-links-open",
            () => TelLinkAssociation.OpenSettings(log)));
        row.Children.Add(Kit.TextButton(PhoneStrings.TelLinksHowTo, "tel-links-how",
            () => _ = HowToAsync(shell)));
        panel.Children.Add(row);
        var box = new Border { Padding = new Thickness(16, 10, 16, 6), Child = panel };
        // The window is captured on Loaded so that Unloaded can unsubscribe from that same window.
        // Without this, the window would keep calling the handler after the row is removed.
        Window? window = null;
        box.Loaded += (_, _) =>
        {
            window = Window.GetWindow(box);
            if (window is not null) window.Activated += OnActivated;
        };
        box.Unloaded += (_, _) =>
        {
            if (window is not null) window.Activated -= OnActivated;
        };
        // A named local function is used so the delegate added in Loaded is the same one removed
        // in Unloaded.
        void OnActivated(object? _, EventArgs __) => state.Text = StateText(TelLinkAssociation.Query());
        return box.TestId("settings-tel-links");
    }

    public static Task HowToAsync(FrameworkElement anchor) =>
        GarvoraDialogs.AlertAsync(anchor, PhoneStrings.TelLinksTitle,
            string.Join("\n\n", PhoneStrings.TelLinksHowWindows, PhoneStrings.TelLinksWhat,
                PhoneStrings.TelLinksEmergencyNote));

    /// <summary>подсказка на главной: один раз, потом навсегда</summary>
    public static UIElement? HintCard(PhoneShell shell, Action rerender)
    {
        var prefs = shell.Host.Prefs;
        // Engine may be null. The comparison with true turns that null into false, so having no
        // engine counts as not being on a call.
        var onCall = shell.Host.Engine?.Calls.Any(c => c.IsActive) == true;
        // The saved flag and an active call both short-circuit, so Query and ShowHint only run
        // when neither applies.
        if (prefs.TelHintDismissed || onCall
            || !Handoff.TelLinks.ShowHint(prefs.TelHintDismissed,
                TelLinkAssociation.Query().State, onCall)) return null;
        var panel = new StackPanel();
        panel.Children.Add(Kit.Text(PhoneStrings.TelHintTitle, "Garvora.Text.Section", 0)
            .TestId(HintId));
        panel.Children.Add(Kit.Caption(PhoneStrings.TelHintText, 4));
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        row.Children.Add(Kit.Button(PhoneStrings.TelLinksOpenSystem, primary: true,
            "tel-links-hint-open", () =>
            {
                TelLinkAssociation.OpenSettings(shell.Host.Log);
                // Opening system settings also dismisses the hint, so acting on the card hides it
                // for good.
                Dismiss();
            }));
        var later = Kit.TextButton(PhoneStrings.TelHintDismiss, "tel-links-hint-dismiss", Dismiss);
        later.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(later);
        panel.Children.Add(row);
        var box = Kit.Card(panel);
        box.Padding = new Thickness(16, 12, 16, 12);
        return box.TestId("tel-links-hint");
        // Dismiss sets the saved flag before rerendering, so the next HintCard call returns null.
        void Dismiss()
        {
            prefs.TelHintDismissed = true;
            rerender();
        }
    }

    /// <summary>экстренные номера не набираем, окно объяснит</summary>
    public static async Task ShowEmergencyAsync(FrameworkElement anchor, string number, ICoreLog log)
    {
        log.Info("tel", "экстренный номер — не набираем, окно «с компьютера невозможно»");
        var text = Kit.Text(PhoneStrings.TelEmergencyText + "\n\n" + number, "Garvora.Text.Body", 0)
            .TestId("tel-emergency");
        text.TextWrapping = TextWrapping.Wrap;
        // Without Phone Link, the dialog only explains and has no secondary button. With it, the
        // user can choose to call via the phone or cancel.
        if (!await TelLinkAssociation.PhoneLinkAvailableAsync())
        {
            await GarvoraDialogs.ShowAsync(anchor, new GarvoraDialog
            {
                Title = PhoneStrings.TelEmergencyTitle, Content = text, ShowSecondary = false,
            });
            return;
        }
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.TelEmergencyTitle, Content = text,
            PrimaryText = PhoneStrings.TelEmergencyViaPhone,
            SecondaryText = PhoneStrings.Cancel, ShowSecondary = true,
            PrimaryTestId = "tel-emergency-via-phone",
        };
        // Only a true result, from the primary button, places the call through Phone Link.
        // Cancelling ends the method with nothing dialled.
        if (await GarvoraDialogs.ShowAsync(anchor, dialog))
            await TelLinkAssociation.CallViaPhoneLinkAsync(number, log);
    }
}
