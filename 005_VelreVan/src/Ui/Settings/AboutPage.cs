/*
 * Builds the About screen from the block list that PhoneScreens returns for this screen, turning
 * each known block id into a control and skipping the rest. The version block shows the
 * application version together with the host's user agent. The technical-details block is a
 * disclosure whose body comes from Tech and whose open state is kept in a field between renders.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Core;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace VelreVan.Ui.Settings;

/// <summary>«О приложении»: версия и техническая информация.</summary>
public sealed class AboutPage : PhonePage
{
    /// <summary>
    /// Whether the technical-details disclosure was expanded; the disclosure's callback updates it,
    /// so a later Render recreates the disclosure in the same state.
    /// </summary>
    bool _techOpen;

    public AboutPage(PhoneShell shell) : base(shell, PhoneScreen.About, "settings_about_screen") { }

    protected override void Render()
    {
        // Render rebuilds the body from scratch, so calling it again never duplicates blocks.
        Body.Children.Clear();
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
            case "app_version":
                Border ver = Kit.Section(null, "app_version",
                    Kit.Text(PhoneStrings.AppVersion(Program.Version), "Garvora.Text.Section"),
                    Kit.Caption(PhoneHost.UserAgent));
                return ver;
            case "global.techDetails":
                Border group = Kit.Group(null, Kit.Disclosure(PhoneStrings.TechDetails, PhoneUiElements.Id(PhoneUiElement.GlobalTechDetails), Tech, _techOpen,
                    o => _techOpen = o));
                return group;
        }
        // Block ids this page does not handle give null, and Render leaves them out.
        return null;
    }

    UIElement Tech()
    {
        StackPanel body = new();
        body.Margin = new Thickness(16, 0, 16, 4);
        body.Children.Add(Kit.Text(PhoneStrings.PhoneState, "Garvora.Text.Section"));
        body.Children.Add(Kit.Caption(Shell.PresenceText(), 2));
        StackPanel lines = TechLines.Panel(Host);
        lines.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(lines.TestId("about_tech"));
        return body;
    }
}
