/*
 * Shows a clickable auto-answer badge while the effective presence state calls for one, and hides
 * it otherwise. The badge listens to preference and shell data changes only while loaded, and
 * rebuilds itself on the UI dispatcher after each change. Clicking it opens the sound settings
 * page.
 */
using System.Windows;
using System.Windows.Controls;
using VelreVan.Home;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>Значок на странице «Звонки», пока включён автоответ: без него звонки принимаются молча.</summary>
public sealed class AutoAnswerBadge : ContentControl
{
    private readonly PhoneShell _shell;

    public AutoAnswerBadge(PhoneShell shell)
    {
        _shell = shell;
        Margin = new Thickness(0, 6, 0, 0);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the shared prefs and data
        // objects from holding a removed badge, and the immediate Update shows the current state
        // without waiting for a change.
        Loaded += (_, _) => { _shell.Host.Prefs.AutoAnswerChanged += OnChanged; _shell.Data.Changed += OnChanged; Update(); };
        Unloaded += (_, _) => { _shell.Host.Prefs.AutoAnswerChanged -= OnChanged; _shell.Data.Changed -= OnChanged; };
    }

    /// <summary>
    /// BeginInvoke queues Update on the badge's dispatcher, so controls are touched on their own
    /// thread whichever thread raised the event.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Update);

    /// <summary>Считается там же, где и само присутствие, чтобы значок не расходился с кнопками присутствия.</summary>
    private void Update()
    {
        if (!PresenceButtons.Effective(_shell.Host.Prefs.AutoAnswer, _shell.Data.Presence).Badge)
        {
            // Dropping the content and collapsing removes the badge from layout entirely, so it
            // takes no space.
            Content = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var icon = new GarvoraIcon { Glyph = "\uE717", Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(ForegroundProperty, "Garvora.Brand.Brand.Brush");
        row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = PhoneStrings.AaOnBadge, VerticalAlignment = VerticalAlignment.Center });
        var button = Kit.TextButton(PhoneStrings.AaOnBadge, PhoneUiElements.Id(PhoneUiElement.GlobalAutoAnswerBadge), () => _shell.Pages.Push(new Settings.SoundPage(_shell)));
        // The text label given to TextButton is replaced by the icon-and-text row.
        button.Content = row;
        button.Margin = new Thickness(-14, 0, 0, 0);
        Content = button;
        Visibility = Visibility.Visible;
    }
}
