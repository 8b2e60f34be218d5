using System.Globalization;
using System.Windows.Controls;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Settings › outbox: this user's writes that have not reached the server yet. Rejected ones come
/// first with why (Attention) and what can be done about them, or discard; waiting ones show when
/// they were made and when the next try is, with "send now".
/// </summary>
public sealed class OutboxPage : PhonePage
{
    public OutboxPage(PhoneShell shell) : base(shell, PhoneScreen.Settings, "settings_outbox_page") { }

    protected override string PageTitle => PhoneStrings.ObxTitle;

    /// <summary>How many writes are still waiting to be sent (rejected ones are counted apart).</summary>
    public static int Count(PhoneShell shell) => shell.Data.Pending.Count(a => !a.Rejected);

    protected override void Attach() => Host.Actions.Queue.Changed += OnChanged;

    protected override void Detach() => Host.Actions.Queue.Changed -= OnChanged;

    /// <summary>
    /// Queue.Changed may be raised off the UI thread, so the render is posted to the dispatcher.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Render);

    protected override void Render()
    {
        Body.Children.Clear();
        var all = Shell.Data.Pending;
        // An empty outbox shows only the empty caption and no "send now".
        if (all.Count == 0)
        {
            Body.Children.Add(Kit.Caption(PhoneStrings.ObxEmpty, 8).TestId("outbox_empty"));
            return;
        }
        // Rejected writes are listed before waiting ones. Each group keeps the order of Pending.
        var rejected = all.Where(a => a.Rejected).ToList();
        if (rejected.Count > 0)
        {
            Body.Children.Add(Kit.GroupLabel(PhoneStrings.ObxNeedsAttention, 8));
            foreach (var a in rejected) Body.Children.Add(Kit.Card(RejectedRow(a), 8));
        }
        var waiting = all.Where(a => !a.Rejected).ToList();
        if (waiting.Count > 0)
        {
            Body.Children.Add(Kit.GroupLabel(PhoneStrings.ObxWaitingSection, 16));
            foreach (var a in waiting) Body.Children.Add(Kit.Card(WaitingRow(a), 8));
            // "Send now" appears only when something is waiting. Rejected writes can only be acted
            // on or discarded.
            Body.Children.Add(Kit.Button(PhoneStrings.ObxSendNow, true, "outbox_send_now", () => _ = SendNowAsync()));
        }
    }

    private StackPanel RejectedRow(PendingAction a)
    {
        var row = new StackPanel().TestId($"outbox_rejected_{a.Id}");
        row.Children.Add(Kit.Text(Attention.Text(a)));
        // The fix button appears only when Attention offers an action for this write.
        if (Attention.ActionOf(Shell, a) is { } act)
            row.Children.Add(Kit.TextButton(act.Label, act.TestId, () => _ = act.Run()));
        row.Children.Add(Kit.TextButton(PhoneStrings.ObxDiscard, $"outbox_discard_{a.Id}", () => _ = DiscardAsync(a)));
        return row;
    }

    private StackPanel WaitingRow(PendingAction a)
    {
        var row = new StackPanel().TestId($"outbox_waiting_{a.Id}");
        row.Children.Add(Kit.Text(KindText(a)));
        row.Children.Add(Kit.Caption(PhoneStrings.ObxSince(Time(a.CreatedAt))));
        // The next try is shown only while it still lies ahead. A write that is already due shows
        // only when it was made.
        if (a.NextAttemptAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            row.Children.Add(Kit.Caption(PhoneStrings.ObxNextTry(Time(a.NextAttemptAt))));
        return row;
    }

    private static string KindText(PendingAction a)
    {
        // The label comes from the queued write when it can be read, else from the raw target.
        var label = QueuedWrite.Of(a)?.Label ?? a.Target;
        return a.Kind switch
        {
            PhoneActions.KindConnection => PhoneStrings.ObxKindConnection,
            PhoneActions.KindPlan => PhoneStrings.ObxKindPlan,
            PhoneActions.KindCallerSave => PhoneStrings.ObxKindContact(label),
            PhoneActions.KindPhonebook => PhoneStrings.ObxKindBookName(label),
            _ when a.Kind.StartsWith("callback.", StringComparison.Ordinal) => PhoneStrings.ObxKindCallback,
            _ => a.Kind,
        };
    }

    private static string Time(long unixMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    private async Task DiscardAsync(PendingAction a)
    {
        await Host.Actions.DismissAsync(a.Id);
        GarvoraToasts.Show(this, PhoneStrings.ObxDiscarded);
        // The page re-renders itself after the discard as well, since Render rebuilds from
        // scratch.
        Render();
    }

    private async Task SendNowAsync()
    {
        await Host.Actions.FlushAsync();
        Render();
    }
}
