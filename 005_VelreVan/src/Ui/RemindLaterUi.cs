/*
 * Builds the "remind me later" controls for a directory entry: context-menu items, a standalone
 * button and a card of pending reminders that refreshes itself. Every entry point first checks
 * ReminderBook.Offer and sends the request through the reminder book of the shell's ContactsHub.
 * Remind shows any error the book returns as a toast. PendingHost listens to the book's Changed
 * event only while it is loaded, and rebuilds the whole card on each change.
 */
using System.Windows;
using System.Windows.Controls;
using VelreVan.Contacts;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>"Remind me later": the menu item, the button, the pending-reminders block and the confirmation.</summary>
internal static class RemindLaterUi
{
    public static void AddMenuItems(PhoneShell shell, ContextMenu menu, Api.PhoneDirectoryEntry e)
    {
        // When the entry isn't offered, no items are added at all, so the cancel item is skipped
        // too.
        if (!ReminderBook.Offer(e)) return;
        var reminders = ContactsHub.Of(shell).Reminders;
        var remind = new MenuItem { Header = PhoneStrings.RemindLater };
        remind.TestId(PhoneUiElements.Id(PhoneUiElement.ColleagueRemindLater));
        remind.Click += (_, _) => Remind(shell, e.Extension, e.Name);
        menu.Items.Add(remind);

        // The cancel item appears only if a pending reminder for this extension is already in
        // Here; only the first match is used.
        var current = reminders.Here.FirstOrDefault(r => r.Extension == e.Extension);
        if (current is null) return;
        var cancel = new MenuItem { Header = PhoneStrings.RemindCancel };
        cancel.TestId("remind-cancel");
        cancel.Click += (_, _) =>
        {
            // Cancels by the id captured when the menu was built, not by looking the extension up
            // again.
            reminders.Cancel(current.Id);
            GarvoraToasts.Show(shell, PhoneStrings.RemindCancelled);
        };
        menu.Items.Add(cancel);
    }

    public static Button? Button(PhoneShell shell, Api.PhoneDirectoryEntry e, Action? after = null)
    {
        // A null return lets callers leave the button out of their layout.
        if (!ReminderBook.Offer(e)) return null;
        return Kit.TextButton("⏰ " + PhoneStrings.RemindLater, PhoneUiElements.Id(PhoneUiElement.ColleagueRemindLater), () =>
        {
            Remind(shell, e.Extension, e.Name);
            // Runs after Remind whether or not an error toast was shown.
            after?.Invoke();
        });
    }

    public static void Remind(PhoneShell shell, string extension, string name)
    {
        // A non-null result is an error message for the user; null means the reminder was
        // accepted.
        var error = ContactsHub.Of(shell).Reminders.Remind(extension, name, ReminderWhy.Later);
        if (error != null) GarvoraToasts.Show(shell, error);
    }

    /// <summary>Reminders still pending, with cancel / ring now. It is refreshed whenever the reminders change.</summary>
    public static ContentControl PendingHost(PhoneShell shell)
    {
        var host = new ContentControl();
        var book = ContactsHub.Of(shell).Reminders;
        // Replaces the whole content; PendingCard returns null for an empty list, which leaves the
        // host blank.
        void refresh() => host.Content = PendingCard(shell);
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the handler attached only
        // while the control is shown. The immediate refresh picks up reminders that changed while
        // it was unloaded.
        host.Loaded += (_, _) =>
        {
            book.Changed += refresh;
            refresh();
        };
        host.Unloaded += (_, _) => book.Changed -= refresh;
        return host;
    }

    private static UIElement? PendingCard(PhoneShell shell)
    {
        var book = ContactsHub.Of(shell).Reminders;
        var list = book.Here;
        if (list.Count == 0) return null;
        var stack = new StackPanel();
        foreach (var r in list)
        {
            // Each row's lambdas capture that iteration's reminder, so cancel and ring act on
            // their own row.
            var cancel = Kit.TextButton(PhoneStrings.RemindCancel, "remind-cancel", () => book.Cancel(r.Id));
            var ring = Kit.Button(PhoneStrings.RemindCall, true, "remind-call", () => book.Call(r));
            stack.Children.Add(Kit.Row(new TextBlock { Text = "⏰", Width = 28, VerticalAlignment = VerticalAlignment.Center },
                PhoneStrings.RemindPending(r.Name, PhoneReminders.ClockTime(r.DueAt)), null, cancel, ring));
        }
        return Kit.Card(stack, 0).TestId("remind-pending");
    }
}
