using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.CallTranslate;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The hint that a ringing call will be translated automatically, and into which language.</summary>
internal static class TranslateAutoRow
{
    public static string Text(PhoneCallView call, string uiTag)
    {
        if (!call.IsRinging)
        {
            return null;
        }
        var hint = CallTranslateLogic.IncomingHint(call.TranslateAuto, uiTag);
        if (hint is not { } found)
        {
            return null;
        }
        var language = found.Item2;
        return language == null ? PhoneStrings.CtrIncomingAuto : PhoneStrings.CtrIncomingLang(language);
    }

    public static FrameworkElement For(PhoneCallView call, string uiTag)
    {
        var text = Text(call, uiTag);
        if (text == null)
        {
            return null;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.HorizontalAlignment = HorizontalAlignment.Center;
        row.Margin = new Thickness(0, 6, 0, 0);
        var icon = new GarvoraIcon { Glyph = "\uE774", FontSize = 12, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        var caption = Kit.Caption(text);
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        row.Children.Add(icon);
        row.Children.Add(caption);
        AutomationProperties.SetName(row, text);
        return row.TestId("call.translateAuto");
    }
}
