using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Check;
using VelreVan.Diag;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The call help's sound card: what the last echo loop of the *43 check measured (delay,
/// what came back, loss, clarity), "measuring" while a run is on, and the button that starts one.</summary>
internal static class QualityCardView
{
    public static FrameworkElement Build(EchoLoopReport? loop, PhoneCheckRun? lastCheck, bool active, Action? start)
    {
        var box = new StackPanel();
        box.Children.Add(Kit.Label(PhoneStrings.CqLoopSection, 0));
        // A run that is going hides the previous results.
        if (active)
            box.Children.Add(Kit.Caption(PhoneStrings.CqMeasuring, 4).TestId("quality_measuring"));
        else if (loop is null)
            box.Children.Add(Kit.Caption(PhoneStrings.CqNone, 4).TestId("quality_none"));
        else
        {
            box.Children.Add(Kit.Caption(PhoneStrings.CqFromCheck(Time(loop.AtMs)), 4));
            // With no echo back, delay, jitter and clarity are left out. The returned count still
            // shows, for example "0 of 10".
            if (loop.Received == 0)
                box.Children.Add(Kit.Caption(PhoneStrings.CqNoEcho, 4).TestId("quality_no_echo"));
            else
            {
                if (loop.DelayMedianMs is { } ms)
                    box.Children.Add(Kit.InfoRow(PhoneStrings.CqLoopDelay,
                        PhoneStrings.CqDelayRange(Round(ms), Round(loop.DelayMinMs ?? ms), Round(loop.DelayMaxMs ?? ms))));
                if (loop.DelayJitterMs is { } jitter)
                    box.Children.Add(Kit.InfoRow(PhoneStrings.CqDelayJitter, PhoneStrings.CqMs(Round(jitter))));
                if (loop.SnrDb is { } snr)
                    box.Children.Add(Kit.InfoRow(PhoneStrings.CqSnr, PhoneStrings.CqDb(Round(snr))));
            }
            box.Children.Add(Kit.InfoRow(PhoneStrings.CqReturned, PhoneStrings.CqOfN(loop.Received, loop.Sent)));
        }
        // Without a loop report, the time of the last check still shows that a check ran.
        if (lastCheck is not null && loop is null && !active)
            box.Children.Add(Kit.Caption(PhoneStrings.CqFromCheck(Time(lastCheck.FinishedAtMs)), 4));
        // The measure button is hidden while a run is going, so a second run cannot be started.
        if (start is not null && !active)
        {
            var measure = Kit.Button(PhoneStrings.CqMeasure, false, "quality_measure", start);
            measure.Margin = new Thickness(0, 8, 0, 0);
            measure.HorizontalAlignment = HorizontalAlignment.Left;
            box.Children.Add(measure);
        }
        return Kit.Card(box, 12).TestId("quality_card");
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 42.5 shows 42 and 43.5 shows 44.
    /// </summary>
    private static string Round(double v) => Math.Round(v).ToString(CultureInfo.CurrentCulture);

    private static string Time(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("t", CultureInfo.CurrentCulture);
}
