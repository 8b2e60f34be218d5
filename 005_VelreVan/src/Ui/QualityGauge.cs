using System.Windows;
using System.Windows.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The call quality sheet's gauge: the MOS score on its 1 to 4.5 scale as a bar, empty while the
/// call is still being measured.
/// </summary>
internal sealed class QualityGauge : ContentControl
{
    private const double Top = 4.5;
    private readonly ProgressBar _bar = new() { Minimum = 1, Maximum = Top, Height = 8 };
    private readonly TextBlock _value = new() { HorizontalAlignment = HorizontalAlignment.Right };
    private double? _mos;

    public QualityGauge()
    {
        var panel = new StackPanel();
        panel.Children.Add(_bar);
        panel.Children.Add(_value);
        Content = panel;
        Mos = null;
    }

    /// <summary>The score shown; null while measuring.</summary>
    public double? Mos
    {
        get => _mos;
        set
        {
            _mos = value;
            _bar.Value = value is { } v ? Math.Clamp(v, 1, Top) : _bar.Minimum;
            _value.Text = value is { } m ? m.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) : "—";
        }
    }
}
