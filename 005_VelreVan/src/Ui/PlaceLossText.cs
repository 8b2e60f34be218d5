using System.Windows;
using System.Windows.Controls;
using VelreVan.Device;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The one place that turns a <see cref="PlaceLoss"/> into words: a modal
/// plus an in-app banner offering re-pick / acknowledge.
/// </summary>
internal static class PlaceLossText
{
    /// <summary>What happened, worded off the server's own reason, so the
    /// operator knows whether someone removed them or the place went away.</summary>
    public static string Reason(PlaceLoss loss) => loss.Reason switch
    {
        PlaceLossReason.LocationDeleted => PhoneStrings.BrdPlaceLostDeleted,
        PlaceLossReason.StaffRemoved => PhoneStrings.BrdPlaceLostStaffRemoved,
        _ => PhoneStrings.BrdPlaceLostDeviceRevoked,
    };

    /// <summary>The modal. PRIMARY = pick another place;
    /// SECONDARY = acknowledge.</summary>
    public static GarvoraDialog Dialog(PlaceLoss loss) =>
        new GarvoraDialog
        {
            Title = PhoneStrings.BrdPlaceLostTitle(loss.LocationName),
            Content = Body(loss),
            PrimaryText = PhoneStrings.BrdPlaceLostPick,
            SecondaryText = PhoneStrings.BrdPlaceLostOk,
            PrimaryTestId = "place_lost_pick",
            SecondaryTestId = "place_lost_ok",
        }.TestId("place_lost_dialog");

    /// <summary>The banner variant: title in the danger colour plus the
    /// shared body.</summary>
    public static UIElement Banner(PlaceLoss loss)
    {
        // The 12 above and 4 below set the banner apart from the content around it.
        var stack = new StackPanel { Margin = new Thickness(0, 12, 0, 4) };
        // The danger colour is applied only to the title here. The body text keeps the default
        // brush.
        stack.Children.Add(
            Kit.Colored(Kit.Text(PhoneStrings.BrdPlaceLostTitle(loss.LocationName), "Garvora.Text.Body"),
                "Garvora.Brand.Danger.Brush"));
        // Body builds a new element on every call, so the banner and the dialog never share one
        // instance. A WPF element can have only one parent, so sharing one would fail.
        stack.Children.Add(Body(loss));
        return stack.TestId("place_lost_banner");
    }

    /// <summary>Reason + the consequence, shared by modal and banner.</summary>
    private static UIElement Body(PlaceLoss loss)
    {
        var body = new StackPanel();
        // The reason text wraps so a long localized string stays inside the panel's width instead
        // of being clipped.
        body.Children.Add(
            new TextBlock { Text = Reason(loss), TextWrapping = TextWrapping.Wrap }
                .TestId("place_lost_reason"));
        // The 6-unit top margin separates the consequence line from the reason above it.
        body.Children.Add(
            new TextBlock
            {
                Text = PhoneStrings.BrdPlaceLostNext,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            });
        return body;
    }
}
