using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using Garvora.UI.Controls;
using static Garvora.UI.Controls.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// A hold-to-confirm button. The widget never answers the question "has it
/// been held long enough?" itself: a timer reads the button's pressed state
/// and hands it to <see cref="PbxHoldGesture"/>, which decides.
/// </summary>
internal sealed class PmHoldButton : StackPanel
{
    private readonly Button _button;
    private readonly ProgressBar _bar;
    private readonly TextBlock _hint;
    /// <summary>
    /// 40 ms gives 25 samples a second of the pressed state, which sets how smoothly the bar fills.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly PbxHoldGesture _gesture = new();

    public PmHoldButton(string label, string testId, Action confirmed)
    {
        // The bar shares the gesture's scale, where Progress runs from 0 to 1 and reaches 1 when
        // the hold is complete.
        _bar = new ProgressBar { Height = 3, Minimum = 0, Maximum = 1, Value = 0,
                                 Margin = new Thickness(0, 2, 0, 0) };
        // The click handler does nothing, so the action fires only through the gesture, never on a
        // plain click.
        _button = Kit.Button(label, false, testId, () => { });
        _button.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        AutomationProperties.SetHelpText(_button, SsText.T("pmHoldToConfirm"));
        _button.ToolTip = SsText.T("pmHoldToConfirm");
        _hint = Caption(SsText.T("pmHoldToConfirm"), 2).TestId(testId + "_hint");
        _hint.Visibility = Visibility.Collapsed;
        _bar.Visibility = Visibility.Collapsed;

        Margin = new Thickness(0, 6, 8, 0);
        HorizontalAlignment = HorizontalAlignment.Left;     // a bar never runs the column
        Children.Add(_button);
        Children.Add(_bar);
        Children.Add(_hint);

        // A click before the hold is complete shows the hint.
        _button.Click += (_, _) =>
        {
            if (_gesture.Progress < 1) _hint.Visibility = Visibility.Visible;
        };
        _timer.Tick += (_, _) =>
        {
            var fire = _gesture.Tick(DateTimeOffset.UtcNow, _button.IsPressed);
            // The bar is hidden whenever no hold is in progress, so an idle button shows no empty
            // bar.
            _bar.Visibility = _gesture.Progress > 0 ? Visibility.Visible : Visibility.Collapsed;
            _bar.Value = _gesture.Progress;
            if (_gesture.ReleasedEarly) _hint.Visibility = Visibility.Visible;
            if (fire)
            {
                _hint.Visibility = Visibility.Collapsed;
                confirmed();
            }
        };
        // The timer runs only while the button is in the visual tree, so a removed button stops
        // sampling and a re-added one resumes.
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>The one control button — its <c>AutomationId</c> is <c>testId</c>.</summary>
    public Button Button => _button;
}
