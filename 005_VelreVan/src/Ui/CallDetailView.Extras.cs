/*
 * Builds the number action menu and the two kinds of caller-card block for the call detail page.
 * OpenMenu reads the number and name that SetMenu last stored in _menu, so the same menu serves
 * both the local view and the server view. The card builders reuse Block from the main partial,
 * and RenderBody decides which card, if any, is shown.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Contacts;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

// Карточки звонящего и меню действий с номером.
public sealed partial class CallDetailView
{
    private void OpenMenu()
    {
        // HeaderAction offers the menu only when a number is stored, and this return keeps
        // OpenMenu from building anything without one.
        if (_menu.Number is not { } number)
        {
            return;
        }
        var name = _menu.Name;
        // MousePoint placement opens the menu at the cursor, and PlacementTarget is set to the
        // view just before IsOpen.
        var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint }.TestId("detail_menu");
        var copy = new MenuItem { Header = PhoneStrings.CopyNumber }.TestId("detail_copy");
        copy.Click += (_, _) =>
        {
            System.Windows.Clipboard.SetText(number);
            GarvoraToasts.Show(this, PhoneStrings.NumberCopied);
        };
        menu.Items.Add(copy);
        // The shell features append their own items for reaching the number, after the copy item
        // and before the reminder.
        PhoneShellFeatures.Features(_shell).AddWaysMenuItem(menu, number, name);
        // The reminder item is offered only while the connector has an account.
        if (_shell.Host.Connector.Account is not null)
        {
            var remind = new MenuItem { Header = PhoneStrings.RemindLater }.TestId("detail_remind");
            remind.Click += (_, _) =>
            {
                // When no name is known, the number is used as the reminder title. A non-null
                // result is shown as a toast, and null shows nothing.
                var where = ContactsHub.Of(_shell).Reminders.Remind(number, name ?? number, ReminderWhy.Later);
                if (where is not null)
                {
                    GarvoraToasts.Show(this, where);
                }
            };
            menu.Items.Add(remind);
        }
        menu.PlacementTarget = this;
        menu.IsOpen = true;
    }

    private UIElement PaCallerBlock(PaCallerCard card)
    {
        var block = Block("detail_caller_card", PhoneStrings.CallerCard, out var inner);
        inner.Children.Add(Kit.Text(card.Name, "Garvora.Text.Section"));
        // Company and label are joined with " · " and blank parts are skipped. With only a company
        // the caption is just the company, and with both blank the string is empty and no caption
        // is added.
        var sub = string.Join(" · ", new[] { card.Company, card.Label }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (sub.Length > 0)
        {
            inner.Children.Add(Kit.Caption(sub));
        }
        // The data age is now minus card.AtMs, clamped at zero, so a timestamp slightly in the
        // future reads as zero age instead of a negative duration.
        var age = Math.Max(0L, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - card.AtMs);
        inner.Children.Add(Kit.Caption(PhoneStrings.PaSourcePbx + " · " + PhoneStrings.PaDataAge(Kit.Duration(TimeSpan.FromMilliseconds(age))))
            .TestId("caller_card_source"));
        if (card.Minimal)
        {
            inner.Children.Add(Kit.Caption(PhoneStrings.PaReasonNeedsCloud).TestId("caller_card_minimal"));
        }
        return block;
    }

    private UIElement CallerCard(PhoneCallerCard card)
    {
        var block = Block("detail_caller_card", PhoneStrings.CallerCard, out var inner);
        if (card.Counterparty is { } counterparty)
        {
            inner.Children.Add(Kit.Text(counterparty.Name, "Garvora.Text.Section"));
        }
        // The call count appears only when it is positive and the server entry has a peer number
        // to name in the text.
        if (card.LastCalls > 0 && Entry?.PeerNumber is { } number)
        {
            inner.Children.Add(Kit.Caption(PhoneStrings.CallsWithNumber(number) + ": " + card.LastCalls));
        }
        // Only the first two visits and the first two orders are listed.
        foreach (var visit in card.VisitList.Take(2))
        {
            inner.Children.Add(Kit.Caption(visit.At + " · " + visit.Status));
        }
        foreach (var order in card.OrderList.Take(2))
        {
            // Each order line is the local short date, the total with up to two decimals, and "№"
            // with the order number, and any missing part is left out. For example, a total of
            // 1250.5 and number 17 give "<date> · 1250.5 · №17".
            var at = order.AtMs is { } ms
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
                : "";
            var total = order.Total is { } sum ? $" · {sum:0.##}" : "";
            inner.Children.Add(Kit.Caption(at + total + (order.Number is { } no ? " · №" + no : "")));
        }
        if (card.OpenCallbacks > 0)
        {
            inner.Children.Add(Kit.Caption(PhoneStrings.NeedCallBack + ": " + card.OpenCallbacks));
        }
        return block;
    }
}
