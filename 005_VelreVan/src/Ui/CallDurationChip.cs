using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using VelreVan.Calllog;
using VelreVan.Strings;
using VelreVan.UiModel;

namespace VelreVan.Ui;

/// <summary>The dossier's call-duration chip: a caption over the shared
/// <see cref="CallsRowMeta.Paren"/> paren pair. Informational — the rough
/// seconds badge of a call; it keeps a native <see cref="ToolTip"/> that a
/// click opens for a few seconds.</summary>
internal static class CallDurationChip
{
    public static Button? Of(int durationSec)
    {
        // A zero or negative duration gives no chip, so callers must handle a null result.
        string? label = durationSec > 0 ? "(" + CallsHub.Texts.Duration(durationSec) + ")" : null;
        if (label is null) return null;

        string hint = PhoneStrings.LogDurationHint;
        var tip = new ToolTip { Content = hint, Placement = PlacementMode.Bottom };
        // The variable is declared first so the click lambda can capture it. The lambda only runs
        // on a click, which comes after the assignment.
        Button b = null!;
        b = Kit.TextButton("", PhoneUiElements.Id(PhoneUiElement.CallDossierButton), () => Show(b, tip));
        b.Content = Kit.Caption(label, 0);
        b.Padding = new Thickness(4, 0, 4, 0);
        b.MinHeight = 24;
        b.VerticalAlignment = VerticalAlignment.Center;
        b.ToolTip = tip;
        // The accessible name joins the hint and the duration label with ": ".
        AutomationProperties.SetName(b, hint + ": " + label);
        return b;
    }

    // Clicking opens the tooltip and lets it outlive the click for three
    // seconds: the automatic ToolTipService lifetime closes the instant the
    // click's MouseLeave fires, so the explanation never had a chance to be
    // read.
    private static void Show(Button b, ToolTip tip)
    {
        // Opening the tooltip through IsOpen bypasses ToolTipService, so the anchor is set here.
        tip.PlacementTarget = b;
        tip.IsOpen = true;
        var hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // The timer stops on its first tick, so each click closes its tooltip exactly once.
        hide.Tick += (_, _) => { hide.Stop(); tip.IsOpen = false; };
        hide.Start();
    }
}
