/*
 * Shows the "don't remember this number" control and, after the user confirms, asks the model to
 * forget the number. The outcome and any failure come back through the model state and appear on
 * the next render.
 */
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.Calllog;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

// Удаление записей о номере.
public sealed partial class CallDetailView
{
    private Panel ForgetBlock(CallDetailState st)
    {
        var panel = new StackPanel { Margin = new(0, 4, 0, 0) };
        // Forgot has three states. Null shows the button, and true or false replaces the button
        // with the matching outcome text.
        if (st.Forgot is { } done)
        {
            panel.Children.Add(Kit.Text(done ? PhoneStrings.Forgotten : PhoneStrings.NotRemembered, "Garvora.Text.Body")
                .TestId("forget_done"));
        }
        else
        {
            panel.Children.Add(Kit.TextButton(PhoneStrings.DontRememberStaff, "forget_number", () => _ = ConfirmForgetAsync()));
        }
        // An offline failure shows the no-internet text, and any other failure appends the HTTP
        // status and error code to the load-failed text.
        if (st.ForgetFailed is { } why)
        {
            var t = Kit.Caption(why.Offline ? PhoneStrings.NoInternet : $"{PhoneStrings.LoadFailed} ({why.Status} {why.Code})");
            t.Foreground = Kit.Red;
            panel.Children.Add(t);
        }
        return panel;
    }

    private async Task ConfirmForgetAsync()
    {
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.DontRememberStaff,
            Content = Kit.Text(PhoneStrings.ForgetExplain, "Garvora.Text.Body"),
            PrimaryText = PhoneStrings.Apply,
            SecondaryText = PhoneStrings.Cancel,
            ShowSecondary = true,
        }.TestId("forget_confirm");
        // The forget request runs only when the primary button was chosen and a server model
        // exists. Safe ignores cancellation and logs API errors.
        if (await GarvoraDialogs.ShowAsync(_shell, dialog) && _model is not null)
        {
            Safe(_model.ForgetAsync);
        }
    }
}
