/*
 * Builds the About screen from the screen spec's block list, turning each known block id into an
 * element and skipping unknown ones. The version block shows the app version and the host user
 * agent. The technical-details block is a collapsible group whose body comes from Tech.
 */
using System.Windows;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Layout;

namespace VelreVan.Ui.Settings;

/// «О приложении»: блоки по спецификации экрана.
public sealed class AboutPage : PhonePage
{
    public AboutPage(PhoneShell shell) : base(shell, PhoneScreen.About, "settings_about_screen") { }

    /// <summary>
    /// Open state of the technical-details disclosure. The toggle callback writes it back, so the
    /// next Render restores the group as the user left it.
    /// </summary>
    bool _techOpen;

    protected override void Render()
    {
        // Clearing first stops repeated renders from stacking duplicate blocks.
        Body.Children.Clear();
        foreach (var it in PhoneScreens.Blocks(Screen))
            if (Block(it) is { } e) Body.Children.Add(e);
    }

    UIElement? Block(PhoneScreenItem it) => it.TestId switch
    {
        "app_version" => Kit.Section(null, "app_version",
            [Kit.Text(PhoneStrings.AppVersion(Program.Version), "Garvora.Text.Section"), Kit.Caption(PhoneHost.UserAgent)]),
        "global.techDetails" => Kit.Group(null,
            [Kit.Disclosure(PhoneStrings.TechDetails,
                PhoneUiElements.Id(PhoneUiElement.AboutTechnicalDetailsBody), Tech, _techOpen, open => _techOpen = open)], 12),
        _ => null
    };

    /// Технические детали: состояние телефона и строки диагностики.
    UIElement Tech()
    {
        var panel = new StackPanel { Margin = new(16, 0, 16, 4) };
        panel.Children.Add(Kit.Text(PhoneStrings.PhoneState, "Garvora.Text.Section"));
        panel.Children.Add(Kit.Caption(Shell.PresenceText(), 2));
        var lines = TechLines.Panel(Host);
        lines.Margin = new(0, 8, 0, 0);
        panel.Children.Add(lines.TestId("about_tech"));
        return panel;
    }
}
