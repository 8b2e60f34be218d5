using System.Windows;
using System.Windows.Automation;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>Under the answer row of a ringing call: decline it on every device of the line.</summary>
internal static class DeclineAllRow
{
    /// <summary>The row, or null when the call is not ringing here.</summary>
    public static UIElement? For(PhoneCallView call, Action declineAll)
    {
        if (call.Outgoing || !call.IsRinging)
            return null;
        var button = Kit.TextButton(PhoneStrings.IncDeclineAll, PhoneUiElements.Id(PhoneUiElement.CallDeclineAll), declineAll);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.Margin = new Thickness(0, 8, 0, 0);
        AutomationProperties.SetName(button, PhoneStrings.IncDeclineAllA11y);
        return button;
    }
}
