/*
 * Builds the sheet for transferring a call on one line. A typed number goes to the transfer
 * callback, and so does the target of any lamp row on that line. The sheet itself never closes
 * after a transfer; only Cancel calls close, so closing after a transfer is left to the caller.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.LocalSip;
using VelreVan.Ui.Settings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The transfer sheet: a typed number, or one of the line's lamp rows (free ones first), one tap away.</summary>
internal sealed class LampTransferSheet : UserControl
{
    public LampTransferSheet(PhoneHost host, string lineId, string caller, Action<string> transfer, Action close)
    {
        this.TestId("transfer_sheet");
        var panel = new StackPanel();
        panel.Children.Add(Kit.Text(PhoneStrings.TransferWho, "Garvora.Text.Title"));
        if (caller.Length > 0)
        {
            panel.Children.Add(Kit.Caption(PhoneStrings.TransferCaller(caller)));
        }
        // An unknown line id gives null here, and the line caption is then skipped.
        var line = host.Local.Store.Find(lineId);
        if (line is not null)
        {
            panel.Children.Add(Kit.Caption($"{PhoneStrings.SaLampLine}: {line.Title}", 4));
        }
        panel.Children.Add(Kit.Caption(PhoneStrings.TransferDialNumber, 8));
        var box = new TextBox { FontSize = 16, MinHeight = 36 }.TestId("transfer_search");
        AutomationProperties.SetName(box, PhoneStrings.TransferDialNumber);
        panel.Children.Add(box);
        // The text is trimmed, and blank input does nothing, so neither Enter nor the button ever
        // sends an empty number.
        void TransferTyped()
        {
            var typed = box.Text.Trim();
            if (typed.Length > 0)
            {
                transfer(typed);
            }
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }
            TransferTyped();
            // Enter is marked handled so the key press goes no further once a transfer has been
            // sent.
            e.Handled = true;
        };
        panel.Children.Add(Kit.Button(PhoneStrings.SaActTransferBlind, true, "transfer_now_typed", TransferTyped).With(b => b.Margin = new(0, 8, 0, 8)));
        // OrderBy is stable, so free rows come first and each group keeps the order that Rows
        // returned.
        var lamps = host.Local.Rows().Where(r => r.LineId == lineId).OrderBy(r => r.Free ? 0 : 1).ToList();
        if (lamps.Count > 0)
        {
            panel.Children.Add(Kit.Label(PhoneStrings.SaBlfTitle, 8));
        }
        var rows = new List<UIElement>();
        foreach (var r in lamps)
        {
            // Each row's test id ends with its target, and its tap transfers to that target.
            rows.Add(Kit.NavRow(r.Name, $"{r.Target} · {PhoneStrings.Table.Get(LampBoard.LabelKey(r.State))}",
                $"{PhoneUiElements.Id(PhoneUiElement.BlfTransfer)}-{r.Target}",
                () => transfer(r.Target)));
        }
        if (rows.Count > 0)
        {
            panel.Children.Add(Kit.Group(null, rows));
        }
        panel.Children.Add(Kit.Caption(PhoneStrings.SaTransferOtherPbx, 8));
        panel.Children.Add(Kit.Button(PhoneStrings.Cancel, false, "transfer_cancel", close).With(b => b.Margin = new(0, 12, 0, 0)));
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = new Border { Padding = new(16, 12, 20, 16), Child = panel };
        Content = scroll;
        // Focus waits for Loaded so the box is part of the shown tree when it takes keyboard
        // focus.
        Loaded += (_, _) => box.Focus();
    }
}
