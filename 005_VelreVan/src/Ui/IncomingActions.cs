using System.Windows;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The answer row, button by button.</summary>
internal static class IncomingActions
{
    /// <summary>The answer row on its own — deflect as <c>null</c> omits the transfer button.</summary>
    public static FrameworkElement Row(Action decline, Action answer, Action deflect = null,
        Action<FrameworkElement> declineMenu = null)
    {
        var row = new UniformButtonRow(deflect == null ? 2 : 3);
        row.Add(Decline(decline, declineMenu));
        if (deflect != null)
        {
            row.Add(Top(CallButtons.Big("transfer", Kit.Blue, PhoneStrings.Transfer, "call_deflect", deflect)));
        }
        row.Add(Top(CallButtons.Big("phone", Kit.Green, PhoneStrings.Answer, "call_answer", answer)));
        return row.Panel.TestId(PhoneUiElements.Id(PhoneUiElement.CallIncomingActions));
    }

    // Decline with a chevron: the primary button stays the primary button (single tap = decline), the chevron
    // opens the decline menu. A right-click on the button itself opens the same menu.
    public static FrameworkElement Decline(Action decline, Action<FrameworkElement> declineMenu)
    {
        var button = CallButtons.Big("callEnd", Kit.Red, PhoneStrings.Decline, "call_decline", decline);

        if (declineMenu == null)
        {
            return button;
        }
        button.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            declineMenu(button);
        };

        Button chevron = null;
        chevron = Kit.TextButton("▾", null, () => declineMenu(chevron));
        chevron.HorizontalAlignment = HorizontalAlignment.Center;
        chevron.Padding = new Thickness(10, 0, 10, 0);
        chevron.MinHeight = 0;
        chevron.ToolTip = PhoneStrings.IncDeclineCb;
        chevron.A11yName(PhoneStrings.IncDeclineCb);
        chevron.TestId(PhoneUiElements.Id(PhoneUiElement.CallDeclineCallback));

        var wrap = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var grid = Top(wrap);
        grid.Children.Add(button);
        grid.Children.Add(chevron);
        return grid;
    }

    public static T Top<T>(T e) where T : FrameworkElement { e.VerticalAlignment = VerticalAlignment.Top; return e; }
}

/// <summary>The uniform grid with a margin around each button that the answer row uses.</summary>
internal sealed class UniformButtonRow
{
    public UniformButtonRow(int columns)
    {
        Panel = new System.Windows.Controls.Primitives.UniformGrid { Columns = columns, Rows = 1 };
    }

    public System.Windows.Controls.Primitives.UniformGrid Panel { get; }

    public void Add(FrameworkElement e)
    {
        e.Margin = new Thickness(4);
        Panel.Children.Add(e);
    }
}
