/*
 * Opens the More menu for a call, anchored under the given button. Unless the call belongs to the
 * sound check, it first adds the feature items and then the optional translate, ticket,
 * save-contact and desk-phone items, each left out when its builder returns null. A separator goes
 * in only if at least one of them was added. The technical details item always comes last, and
 * clicking it loads the call's media stats and shows them in a dialog.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.Ui.Ring;
using VelreVan.Ui.Tasks;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The call screen's More menu: the call's extra actions and its technical details.</summary>
internal static class CallMoreMenu
{
    public static void Open(PhoneShell shell, CallView view, PhoneCallView c, Button anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom }
            .TestId("call_more_menu");
        // A sound check's call offers only the technical details.
        if (!CheckHub.For(shell.Host).Sound.IsCheckCall(c.Id))
        {
            PhoneShellFeatures.Features(shell).AddMoreItems(menu, c, view);
            var translate = CallTranslateHub.Of(shell).MenuItem(c, view);
            if (translate != null) menu.Items.Add(translate);
            var ticket = TaskForms.LiveMenuItem(shell, c);
            if (ticket != null) menu.Items.Add(ticket);
            var save = SaveContactFlow.MenuItem(shell, c.Number, c.Name);
            if (save != null) menu.Items.Add(save);
            var deskPhone = ClaimDeskPhoneRow.MenuItem(shell.Host, view, c);
            if (deskPhone != null) menu.Items.Add(deskPhone);
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        }

        var tech = new MenuItem { Header = PhoneStrings.TechDetails }.TestId("call_tech");
        // The click handler discards the task, so the menu closes without waiting for the stats to
        // load.
        tech.Click += (_, _) => _ = TechAsync(shell, view, c);
        menu.Items.Add(tech);
        menu.IsOpen = true;
    }

    private static async Task TechAsync(PhoneShell shell, FrameworkElement anchor, PhoneCallView c)
    {
        var engine = shell.Host.Engine;
        // Without an engine, no dialog appears at all.
        if (engine is null) return;
        var stats = await engine.StatsAsync(c.Id);
        var lines = new List<string>();
        // Null stats still open the dialog, which then shows a dash. Optional values are left out,
        // and missing packet counts show as 0. For example, an RTT of 42.6 reads "RTT: 43 ms".
        if (stats is not null)
        {
            lines.Add(PhoneStrings.ChkMediaPath(CallView.MediaPathWord(stats.MediaPath)));
            if (stats.Codec is { } codec) lines.Add("codec: " + codec);
            if (stats.RttMs is { } rtt) lines.Add($"RTT: {rtt:0} ms");
            if (stats.JitterMs is { } jitter) lines.Add($"jitter: {jitter:0.0} ms");
            lines.Add($"lost: {stats.PacketsLost ?? 0} / recv: {stats.PacketsReceived ?? 0}");
            if (stats.IceState is { } ice) lines.Add("ICE: " + ice);
        }
        var text = Kit.Text(lines.Count == 0 ? "—" : string.Join("\n", lines), "Garvora.Text.Body");
        text.TestId(PhoneUiElements.Id(PhoneUiElement.TroubleCodes));
        await GarvoraDialogs.ShowAsync(anchor,
            new GarvoraDialog { Title = PhoneStrings.TechDetails, Content = text, PrimaryText = PhoneStrings.Done, ShowSecondary = false });
    }
}
