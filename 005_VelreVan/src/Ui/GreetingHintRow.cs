using System.Windows;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The stated purpose of the dialed line, shown so the call is answered in its words.</summary>
internal static class GreetingHintRow
{
    /// <summary>The hint row, or null when the line states no purpose.</summary>
    public static FrameworkElement? For(string? hint)
    {
        if (string.IsNullOrWhiteSpace(hint))
            return null;
        var row = Kit.Caption(PhoneStrings.IncGreetingHint(hint), 4);
        row.TextAlignment = TextAlignment.Center;
        row.TextWrapping = TextWrapping.Wrap;
        return row;
    }
}
