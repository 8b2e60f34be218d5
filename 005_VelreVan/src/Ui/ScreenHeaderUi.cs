/*
 * Builds the horizontal row of header buttons for a screen from the header entries PhoneScreens
 * lists for it, keeping their order. An entry gets a button only when the screen's HeaderAction
 * returns an action for it, and clicking that button runs the action. Each button's screen-reader
 * name, and its tooltip or text, comes from Label, which maps known action keys to localized
 * strings and otherwise shows the raw key.
 */
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace VelreVan.Ui;

internal static class ScreenHeaderUi
{
    public static System.Windows.FrameworkElement Actions(IScreenHeader screen)
    {
        var row = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        foreach (PhoneScreenAction a in PhoneScreens.Header(screen.Screen))
        {
            // A "back" entry never gets a button here, even when the screen supplies an action for
            // it.
            if (a.Action == "back")
                continue;
            Action? run = screen.HeaderAction(a);
            if (run is null)
                continue;
            string label = Label(a);

            // The id a button exposes in UIA.
            string id = a.Action == "settings"
                ? PhoneUiElements.Id(PhoneUiElement.GlobalSettingsButton)
                : a.TestId ?? PhoneScreens.Id(screen.Screen) + "_" + a.Action;

            System.Windows.Controls.Button b;
            // An entry with a glyph becomes an icon button with a tooltip; an entry without one
            // becomes a text button.
            if (a.Glyph is { } glyph)
            {
                b = new System.Windows.Controls.Button
                {
                    Content = new GarvoraIcon { Glyph = glyph },
                    ToolTip = label
                };
                b.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
            }
            else
            {
                // The click action passed here is empty; the screen's action is attached below in
                // the same way for both kinds of button.
                b = Kit.TextButton(label, null, () => { });
                b.MinHeight = 0;
            }
            b.TestId(id).A11yName(label);

            b.Margin = new System.Windows.Thickness(4, 0, 0, 0);
            b.Click += (_, _) => run();
            row.Children.Add(b);
        }
        return row;
    }

    /// <summary>The name a screen reader tells a header button apart by.</summary>
    public static string Label(PhoneScreenAction a) => a.Action switch
    {
        "settings" => PhoneStrings.Settings,
        "search" => UiStrings.Search,
        "refresh" => UiStrings.Refresh,
        "share" => PhoneStrings.DiagShare,
        "more" => UiStrings.More,
        "done" => PhoneStrings.Done,
        "close" => UiStrings.Close,
        "back" => UiStrings.Back,
        _ => a.Action
    };
}
