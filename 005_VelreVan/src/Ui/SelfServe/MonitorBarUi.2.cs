/*
 * Builds the monitor bar card from the hub's current monitor session, or returns null when there
 * is none. The status line, an optional failure caption and a row of actions are all derived fresh
 * from the session on each call. A final session offers Close and, for one network failure case,
 * Retry. A live session offers Stop, plus one button for each other mode once connected. Mode
 * buttons go through SwitchAsync, which asks for confirmation before any mode other than Listen
 * and only then calls the hub's SwitchMode.
 */
using VelreVan.Board;
using VelreVan.SelfServe;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace VelreVan.Ui.SelfServe;

/// <summary>
/// The monitor's bar over the board: status text and one mode control
/// per alternative (controls, not radio semantics), null while no
/// monitor exists.
/// </summary>
internal static class MonitorBarUi
{
    /// <summary>
    /// The mode-change confirmation — a two-option choice, no Cancel: the
    /// bar keeps the line and offers every mode again.
    /// </summary>
    public static Task<bool> ConfirmModeAsync(DependencyObject? dialogHost, PhoneSsMonitorMode mode)
        => GarvoraDialogs.ShowAsync(
            dialogHost,
            new GarvoraDialog
            {
                Title = SsText.T(MonitorModes.LabelKey(mode)),
                Content = new TextBlock
                {
                    Text = SsText.T(mode == PhoneSsMonitorMode.Barge ? "brdMonConfirmBarge" : "brdMonConfirmWhisper"),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryText = SsText.T(MonitorModes.LabelKey(mode))
            }.TestId("monitor.confirm." + MonitorModes.Id(mode)));

    public static Border? Build(PbxHub hub, DependencyObject? dialogHost)
    {
        var session = hub.Monitor.Session;
        if (session is null)
        {
            return null;
        }
        var stack = new StackPanel();

        // While connecting, failed or with a mode change still pending, the session's own status
        // key is shown; only a settled connected session shows its mode's label. For example,
        // Connected with PendingMode Barge still shows StatusKey.
        var status = session.Phase != MonitorPhase.Connected || session.PendingMode is not null
            ? SsText.T(session.StatusKey)
            : MonitorText.Label(session.Mode, SsText.T);
        stack.Children.Add(Kit.Text(status, "Garvora.Text.Section", 0).TestId("monitor.status"));

        // A rejected mode change leaves the session connected, so its error appears as a caption
        // under the status rather than replacing it.
        if (session.ModeErrorCode is { } error)
        {
            stack.Children.Add(Kit.Caption(SsText.T(MonitorText.FailureKey(error)), 0));
        }

        var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // A final session can no longer be stopped, so it only offers Close and possibly Retry.
        if (session.IsFinal)
        {
            // The one retry the board holds for "Tap to try again".
            if (session.Phase == MonitorPhase.Failed && session.CommandId is null &&
                session.ErrorCode == "network")
            {
                actions.Children.Add(Kit.Button(PhoneStrings.Retry, true, "monitor.retry", hub.Monitor.Retry));
            }
            actions.Children.Add(Kit.TextButton(UiStrings.Close, "monitor.dismiss", hub.Monitor.Dismiss));
        }
        else
        {
            var stop = Kit.Button(SsText.T("brdMonStop"), true, "monitor.stop", hub.Monitor.Stop);
            stop.Margin = new Thickness(0, 0, 8, 0);
            actions.Children.Add(stop);
            if (session.Phase == MonitorPhase.Connected)
            {
                foreach (var mode in MonitorModes.All)
                {
                    // The current mode gets no button, so each button offered is a real change.
                    if (mode == session.Mode)
                    {
                        continue;
                    }
                    var button = Kit.Button(
                        SsText.T(MonitorModes.LabelKey(mode)), false,
                        "monitor.mode." + MonitorModes.Id(mode),
                        () => _ = SwitchAsync(hub, dialogHost, mode));
                    // All mode buttons stay disabled while one change is in flight, so a second
                    // change cannot be sent before the first resolves; the gate also checks each
                    // mode against the live board view.
                    button.IsEnabled = session.PendingMode is null &&
                        MonitorGate.Allowed(mode, hub.Board.View);
                    button.Margin = new Thickness(0, 0, 8, 0);
                    actions.Children.Add(button);
                }
            }
        }
        stack.Children.Add(actions);
        return Kit.Card(stack, 0).TestId("monitor.bar");
    }

    private static async Task SwitchAsync(PbxHub hub, DependencyObject? dialogHost, PhoneSsMonitorMode mode)
    {
        // Listen switches immediately; Barge and Whisper need the dialog's primary choice first,
        // and declining leaves the session untouched.
        if (mode != PhoneSsMonitorMode.Listen && !await ConfirmModeAsync(dialogHost, mode))
        {
            return;
        }
        hub.Monitor.SwitchMode(mode);
    }
}
