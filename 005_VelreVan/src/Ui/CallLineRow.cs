using System.Windows;
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The line a call runs on (its label and number), and the title of a ringing call.</summary>
internal static class CallLineRow
{
    /// <summary>The incoming call's title: the place it rings at, when the call names one.</summary>
    public static string IncomingTitle(PhoneCallView call) =>
        call.Place is { Length: > 0 } place ? PhoneStrings.WorkCallAt(place) : PhoneStrings.IncomingWorkCall;

    /// <summary>The line row under the caller, or null when the call carries no line.</summary>
    public static FrameworkElement? For(PhoneCallView call)
    {
        if (CallLine.Full(call.Line, call.LineNumber) is not { Length: > 0 } text)
            return null;
        var row = Kit.Caption(text, 2);
        row.HorizontalAlignment = HorizontalAlignment.Center;
        row.TextAlignment = TextAlignment.Center;
        row.TextWrapping = TextWrapping.Wrap;
        return row;
    }
}
