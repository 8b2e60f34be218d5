/*
 * Shows a badge button only when PresenceButtons.Effective reports Badge for the current
 * auto-answer preference and presence. The control rebuilds its content whenever either one
 * changes, and it stays subscribed only while loaded. Pressing the badge pushes the sound settings
 * page.
 */
using System.Windows.Controls;
using VelreVan.Home;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Бейдж «Автоответ включён» под заголовком Главной: виден, только когда
/// автоответ действует; нажатие открывает настройки звука.
/// </summary>
public sealed class AutoAnswerBadge : ContentControl
{
    readonly PhoneShell _shell;

    public AutoAnswerBadge(PhoneShell shell)
    {
        _shell = shell;
        Margin = new System.Windows.Thickness(0, 6, 0, 0);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Subscribes on Loaded and unsubscribes on Unloaded, so an unloaded badge holds no
        // handlers. The immediate Update reflects the state at load time.
        Loaded += (_, _) => { _shell.Host.Prefs.AutoAnswerChanged += OnChanged; _shell.Data.Changed += OnChanged; Update(); };
        Unloaded += (_, _) => { _shell.Host.Prefs.AutoAnswerChanged -= OnChanged; _shell.Data.Changed -= OnChanged; };
    }

    /// <summary>
    /// Queues Update on the control's dispatcher rather than running it inline, so content is
    /// rebuilt on the UI thread.
    /// </summary>
    void OnChanged() => Dispatcher.BeginInvoke(Update);

    void Update()
    {
        // When no badge applies, the content is dropped and the control collapses, taking no
        // layout space.
        if (!PresenceButtons.Effective(_shell.Host.Prefs.AutoAnswer, _shell.Data.Presence).Badge)
        {
            Content = null;
            Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var icon = new GarvoraIcon
        {
            Glyph = "\uE717",
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // A dynamic resource reference, so the icon colour follows later resource changes.
        icon.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = PhoneStrings.AaOnBadge, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        // The label passed here is then replaced by the icon-and-text panel, while the test id and
        // the click action stay.
        var button = Kit.TextButton(PhoneStrings.AaOnBadge, PhoneUiElements.Id(PhoneUiElement.SettingsQuickBehavior),
            () => _shell.Pages.Push(new Settings.SoundPage(_shell)));
        button.Content = content;
        button.Margin = new System.Windows.Thickness(-14, 0, 0, 0);
        Content = button;
        Visibility = System.Windows.Visibility.Visible;
    }
}
