/*
 * Builds the "more" context menu for an active call, opens it below the anchor button, and shows
 * media statistics on request. Items come from several providers, and each is added only when its
 * provider returns one. The technical-details item is always added last. Its click runs TechAsync,
 * which asks the engine for the call's stats and shows them as text in a dialog.
 */
using System.Windows;
using System.Windows.Controls;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace VelreVan.Ui;

internal static class CallMoreMenu {
  public static void Open(PhoneShell shell, CallView view, PhoneCallView c, Button anchor) {
    var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom }
      .TestId("call_more_menu");
    // A sound-check call gets only the technical-details item.
    if(!CheckHub.For(shell.Host).Sound.IsCheckCall(c.Id)) {
      PhoneShellFeatures.Features(shell).AddMoreItems(menu, c, view);
      if(CallTranslateHub.Of(shell).MenuItem(c, view) is { } t) menu.Items.Add(t);
      if(CallIntercomMenu.Of(shell).MenuItem(c) is { } icom) menu.Items.Add(icom);
      if(Tasks.TaskForms.LiveMenuItem(shell, c) is { } task) menu.Items.Add(task);
      if(SaveContactFlow.MenuItem(shell, c.Number, c.Name) is { } save) menu.Items.Add(save);
      if(Ring.ClaimDeskPhoneRow.MenuItem(shell.Host, view, c) is { } claim) menu.Items.Add(claim);
      // The separator is added only after at least one item, so the menu never opens with a bare
      // separator.
      if(menu.Items.Count > 0) menu.Items.Add(new Separator());
    }
    var def = new MenuItem { Header = PhoneStrings.TechDetails }.TestId("call_tech");
    // The view is passed as the dialog's anchor. The returned task is discarded, so the click
    // handler does not wait for the dialog.
    def.Click += (_, _) => _ = TechAsync(shell, view, c);
    menu.Items.Add(def);
    menu.IsOpen = true;
  }

  /// <summary>Технические сведения о медиаканале звонка — в отдельном диалоге.</summary>
  private static async Task TechAsync(PhoneShell shell, FrameworkElement anchor, PhoneCallView c) {
    // Without an engine nothing is shown.
    var e = shell.Host.Engine; if(e is null) return;
    var s = await e.StatsAsync(c.Id);
    var lines = new List<string>();
    if(s is not null) {
      lines.Add(PhoneStrings.ChkMediaPath(CallView.MediaPathWord(s.MediaPath)));
      if(s.Codec is { } co) lines.Add("codec: " + co);
      if(s.RttMs is { } r) lines.Add($"RTT: {r:0} ms");
      if(s.JitterMs is { } j) lines.Add($"jitter: {j:0.0} ms");
      // Missing counters read as 0, so this line appears whenever stats exist.
      lines.Add($"lost: {s.PacketsLost ?? 0} / recv: {s.PacketsReceived ?? 0}");
      if(s.IceState is { } ice) lines.Add("ICE: " + ice);
    }
    // When stats are null the list stays empty and the dialog shows a single dash.
    var body = Kit.Text(lines.Count == 0 ? "—" : string.Join("\n", lines), "Garvora.Text.Body").TestId(PhoneUiElements.Id(PhoneUiElement.GlobalTechDetails));
    await GarvoraDialogs.ShowAsync(anchor, new GarvoraDialog {
      Title = PhoneStrings.TechDetails, Content = body,
      PrimaryText = PhoneStrings.Done, ShowSecondary = false,
    });
  }
}
