/*
 * Builds the monitoring card for the current monitor session, shown only while a session exists.
 * It reads state from the hub's monitor and wires buttons back to its Retry, Dismiss, Stop and
 * SwitchMode calls. A finished session shows close, plus retry for some failures. An ongoing one
 * shows stop and, once active, one button per other mode. Switching to any mode except Listen
 * first asks the user to confirm in a dialog.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Board;
using VelreVan.SelfServe;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace VelreVan.Ui.SelfServe;

internal static class MonitorBarUi
{
  public static Border? Build(PbxHub hub, DependencyObject dialogHost)
  {
    var session = hub.Monitor.Session;
    // No session means no card at all, so callers must handle a null result.
    if (session is null) return null;
    var panel = new StackPanel();
    // The mode's own label is shown only while the session is active with no mode change pending;
    // every other phase shows the session's status text instead.
    var label = session.Phase == MonitorPhase.Active && session.PendingMode is null
      ? MonitorText.Label(session.Mode, SsText.T)
      : SsText.T(session.StatusKey);
    panel.Children.Add(Kit.Text(label, "Garvora.Text.Section").TestId("monitor.status"));
    if (session.ModeErrorCode is { } modeError)
      panel.Children.Add(Kit.Caption(SsText.T(MonitorText.FailureKey(modeError))));
    var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
    if (session.IsFinal)
    {
      // Retry is offered only for a network failure that happened before a command id came back.
      if (session.Phase == MonitorPhase.Failed && session.CommandId is null && session.ErrorCode == "network")
        row.Children.Add(Kit.Button(PhoneStrings.Retry, true, "monitor.retry", hub.Monitor.Retry));
      row.Children.Add(Kit.TextButton(UiStrings.Close, "monitor.dismiss", hub.Monitor.Dismiss));
    }
    else
    {
      var stop = Kit.Button(SsText.T("brdMonStop"), true, "monitor.stop", hub.Monitor.Stop);
      stop.Margin = new Thickness(0, 0, 8, 0);
      row.Children.Add(stop);
      if (session.Phase == MonitorPhase.Active)
        foreach (var mode in MonitorModes.All)
        {
          if (mode == session.Mode) continue;
          var button = Kit.Button(SsText.T(MonitorModes.LabelKey(mode)), false,
            "monitor.mode." + MonitorModes.Id(mode),
            () => _ = SwitchAsync(hub, dialogHost, mode));
          // Mode buttons stay disabled while a switch is still waiting for an answer, and also
          // when the gate rejects the mode for the current board view.
          button.IsEnabled = !session.PendingMode.HasValue
            && MonitorGate.Allowed(mode, hub.Board.View);
          button.Margin = new Thickness(0, 0, 8, 0);
          row.Children.Add(button);
        }
    }
    panel.Children.Add(row);
    return Kit.Card(panel).TestId("monitor.bar");
  }

  static async Task SwitchAsync(PbxHub hub, DependencyObject dialogHost, PhoneSsMonitorMode mode)
  {
    // Listen switches at once; every other mode needs the confirmation dialog to return true.
    if (mode != PhoneSsMonitorMode.Listen
      && !await ConfirmModeAsync(dialogHost, mode)) return;
    hub.Monitor.SwitchMode(mode);
  }

  /// <summary>
  /// Barge gets its own warning text, and any other mode gets the whisper text; the mode label
  /// serves as both title and confirm button.
  /// </summary>
  public static Task<bool> ConfirmModeAsync(DependencyObject dialogHost, PhoneSsMonitorMode mode)
    => GarvoraDialogs.ShowAsync(dialogHost, new GarvoraDialog
    {
      Title = SsText.T(MonitorModes.LabelKey(mode)),
      Content = new TextBlock
      {
        Text = SsText.T(mode == PhoneSsMonitorMode.Barge
          ? "brdMonConfirmBarge" : "brdMonConfirmWhisper"),
        TextWrapping = TextWrapping.Wrap,
      },
      PrimaryText = SsText.T(MonitorModes.LabelKey(mode)),
    }.TestId("monitor.confirm." + MonitorModes.Id(mode)));
}
