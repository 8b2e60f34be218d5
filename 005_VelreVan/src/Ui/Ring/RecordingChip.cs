/*
 * Builds a pill with a red dot and a label that starts collapsed and, while it is loaded,
 * re-checks its visibility on every hub change. It is shown only when the same call in the
 * engine's current list is talking, the view allows the element, no manual recording is reported
 * for the call, and the board says the call is being recorded.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.UI.Controls;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.UiModel;

namespace VelreVan.Ui.Ring;

/// <summary>"Recording" pill on the active call — shows while this call is talking and being recorded. A manual recording (the user's pause/resume override) keeps it hidden.</summary>
internal sealed class RecordingChip : Border
{
    private readonly RingHub _hub;
    private readonly PhoneCallView _call;

    /// <summary>True for a call that is under a manual recording; the pill then stays hidden.</summary>
    public static Func<string, bool>? ManualRecording { get; set; }

    private RecordingChip(RingHub hub, PhoneCallView call)
    {
        _hub = hub;
        _call = call;
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(10, 3, 10, 3);
        Margin = new Thickness(0, 4, 0, 0);
        HorizontalAlignment = HorizontalAlignment.Left;
        SetResourceReference(BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "●", Foreground = Kit.Red, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(Kit.Text(PhoneStrings.RecChip, "Garvora.Text.Body"));
        Child = row;
        ToolTip = PhoneStrings.RecChipHint;
        this.TestId(PhoneUiElements.Id(PhoneUiElement.CallRecordingChip));
        AutomationProperties.SetName(this, PhoneStrings.RecChip);
        AutomationProperties.SetHelpText(this, PhoneStrings.RecChipHint);
        Visibility = Visibility.Collapsed;
        // Subscribing on Loaded and removing the handler on Unloaded means the hub's event
        // references the chip only while it is in the visual tree; the immediate Render picks up
        // any state that changed before loading.
        Loaded += (_, _) =>
        {
            _hub.Changed += Render;
            Render();
        };
        Unloaded += (_, _) => _hub.Changed -= Render;
    }

    public static FrameworkElement For(PhoneShell shell, PhoneCallView call) => new RecordingChip(RingHub.Of(shell), call);

    private void Render()
    {
        // The call is looked up again by Id; if there is no engine or the call is gone, live is
        // null and the pill collapses.
        PhoneCallView? live = _hub.Shell.Host.Engine?.Calls.FirstOrDefault(c => c.Id == _call.Id);
        // The hook yields a nullable bool, so a null hook or a false result both pass the != true
        // test; && stops at the first failing condition.
        var recorded = live is { IsTalking: true } && _hub.View.Visible(PhoneUiElement.CallRecordingChip, true) &&
                       ManualRecording?.Invoke(_call.Id) != true && _hub.Board.Recording(_call.Id, _call.RingKey);
        Visibility = recorded ? Visibility.Visible : Visibility.Collapsed;
    }
}
