/*
 * Builds the small status parts of the UI. These are a freshness caption from a FreshnessNote, a
 * card for offline actions that were rejected or are still waiting, a "changing…" row with undo,
 * and a dialog that asks whether to apply a stale availability change. Times are formatted by
 * FreshnessNote.ShortTime against the current UTC time and the current culture. The pending card
 * reads the shell's pending list and sends its buttons to the host actions and shell data. The
 * stale dialog's answer is passed to ConfirmWaitingAsync.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.Core.Support;
using VelreVan.Cache;
using VelreVan.Api;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.Ui.Tasks;
using Garvora.UI.Controls;
using VelreVan.UiModel;

namespace VelreVan.Ui;

/// <summary>
/// Строка свежести данных: «обновлено HH:mm» мелким шрифтом, при сбое загрузки — причина.
/// Не модально.
/// </summary>
internal static class Freshness
{
    /// <summary>
    /// The value is in milliseconds: 60000 ms is one minute. A waiting action younger than this
    /// stays out of PendingBanner.
    /// </summary>
    public const long WaitingVisibleAfterMs = 60000;

    public static TextBlock? Line(FreshnessNote? note, double top = 2)
    {
        if (note is null) return null; // данных ещё нет
        // Every kind except Failed reads AtMs with a non-null assertion, so those notes must carry
        // a time.
        var text = note.Kind switch
        {
            FreshnessKind.CachedCopy => PhoneStrings.WorkCachedCopy(Time(note.AtMs!.Value)),
            FreshnessKind.Failed => Reason(note),
            _ => PhoneStrings.WorkUpdatedAt(Time(note.AtMs!.Value)),
        };
        var block = Kit.Caption(text, top);
        // Warning notes turn red. The automation name set below carries the same words for screen
        // readers.
        if (note.Warning) block.Foreground = Kit.Red;
        block.TestId("freshness");
        AutomationProperties.SetName(block, text); // не только цветом: экранный диктор читает слова
        return block;
    }

    private static string Reason(FreshnessNote n)
    {
        // Офлайн — «Нет связи», а не «Не удалось загрузить» с кодом.
        if (n.Error is { Offline: true }) return PhoneStrings.NoInternet;
        // The error code is used when it is non-empty, otherwise the numeric status. For example,
        // an empty code with status 503 gives LoadFailed + " · 503", with digits in invariant
        // form.
        return n.Error switch
        {
            null => PhoneStrings.LoadFailed,
            var e => PhoneStrings.LoadFailed + " · "
                + (e.Code.Length > 0 ? e.Code : e.Status.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        };
    }

    private static string Time(long ms) => FreshnessNote.ShortTime(ms, DateTimeOffset.UtcNow, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Действия, выбранные офлайн: отклонённые — с «Продолжить» и «Закрыть»; ждущие связи дольше
    /// минуты — одной строкой с «Отправить сейчас».
    /// </summary>
    public static UIElement? PendingBanner(PhoneShell shell)
    {
        var all = shell.Data.Pending;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var decided = all.Where(a => a.Rejected).ToList();
        // Только что записанные (меньше минуты) здесь не показываются.
        var inFlight = all.Count(a => !a.Rejected && now - a.CreatedAt >= WaitingVisibleAfterMs);
        // With nothing to show the caller gets null rather than an empty card.
        if (decided.Count == 0 && inFlight == 0) return null;

        var stack = new StackPanel();
        // Заголовок — только если есть отклонённые: одни ждущие идут строкой.
        if (decided.Count > 0) stack.Children.Add(Kit.Text(PhoneStrings.AttnTitle, "Garvora.Text.Section").TestId("attention_title"));
        foreach (var act in decided)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Продолжить — действие Дома; закрыть — убрать строку.
            var fix = Attention.ActionOf(shell, act);
            // Some rejected actions have no fix, and then the row offers only dismiss.
            if (fix is not null) actions.Children.Add(Kit.TextButton(fix.Label, fix.TestId, () => RunSafe(shell, fix.Run)));
            // The test id includes the action id, so every row's button stays unique.
            actions.Children.Add(Kit.TextButton(PhoneStrings.WorkDismiss, "pending_dismiss_" + act.Id, () => shell.Host.Actions.DismissAsync(act.Id)));
            // The buttons are docked right before the message is added, so the message, as the
            // last child, fills the remaining width.
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
            var msg = Kit.Caption(Attention.Text(act));
            msg.TextWrapping = System.Windows.TextWrapping.Wrap;
            msg.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(msg.TestId("attention_row_" + act.Id));
            stack.Children.Add(row);
        }
        if (inFlight > 0)
        {
            // The extra top margin appears only when rejected rows sit above the waiting line.
            var line = new DockPanel { Margin = new Thickness(0, decided.Count > 0 ? 8 : 0, 0, 0) };
            var sendNow = Kit.TextButton(PhoneStrings.AttnSendNow, "pending_send_now",
                () => shell.Data.FlushWaitingAsync(true));
            DockPanel.SetDock(sendNow, Dock.Right);
            line.Children.Add(sendNow);
            var status = Kit.Text("🕓 " + PhoneStrings.WorkWaitingForNetwork(inFlight), "Garvora.Text.Body");
            status.TextWrapping = System.Windows.TextWrapping.Wrap;
            status.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(status);
            stack.Children.Add(line);
        }
        var block = Kit.Card(stack, 8);
        block.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        // The group's label repeats the visible text: the title followed by every rejected
        // action's text, or only the waiting count.
        var label = decided.Count > 0
            ? PhoneStrings.AttnTitle + " · " + string.Join(" · ", decided.Select(Attention.Text))
            : PhoneStrings.WorkWaitingForNetwork(inFlight);
        return TaskGroup.Of(block, "pending_actions", label);
    }

    /// <summary>Сбой действия строки не теряется молча — пишется в журнал.</summary>
    private static async Task RunSafe(PhoneShell shell, Func<Task> run)
    {
        // Failures other than OutOfMemoryException are logged with just the exception type name
        // and are not rethrown, so the button never sees them.
        try { await run(); }
        catch (Exception e) when (e is not OutOfMemoryException) { shell.Host.Log.Warn("attention", "действие строки: " + e.GetType().Name); }
    }

    /// <summary>
    /// «Меняю…» с «Отменить» — строка ожидания после Применить, пока ответ не пришёл.
    /// </summary>
    public static UIElement Waiting(string factText, Action cancel)
    {
        // The undo button is docked right, and the red message wraps in the remaining space.
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var undo = Kit.TextButton(PhoneStrings.Undo, "availability_waiting_undo", cancel);
        undo.MinHeight = 32;
        DockPanel.SetDock(undo, Dock.Right);
        row.Children.Add(undo);
        var waiting = PhoneStrings.ChangeWaiting(factText);
        var msg = Kit.Text(waiting, "Garvora.Text.Body");
        msg.Foreground = Kit.Red;
        msg.TextWrapping = System.Windows.TextWrapping.Wrap;
        msg.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(msg);
        return TaskGroup.Of(row, "availability_waiting", waiting);
    }

    /// <summary>
    /// Устаревшая очередь: «Применить всё равно?» — с отметкой времени выбора. «Не нужно» отбрасывает.
    /// </summary>
    public static async Task AskStaleAsync(PhoneShell shell, AvailabilityIntent stale)
    {
        // A Pause intent reads as step away or come back, depending on On. Any other kind reads as
        // do not disturb turned on or off.
        var what = stale.Kind == AvailabilityKind.Pause
            ? stale.On ? PhoneStrings.StepAway : PhoneStrings.ComeBack
            : PhoneStrings.Dnd + ": " + (stale.On ? PhoneStrings.TurnOn : PhoneStrings.TurnOff);
        var dlg = new GarvoraDialog
        {
            Title = what,
            Content = Kit.Text(PhoneStrings.StaleChangeAsk(what, Time(stale.At)), "Garvora.Text.Body"),
            PrimaryText = PhoneStrings.Apply,
            SecondaryText = PhoneStrings.NotNeeded,
            // Стабильные идентификаторы для тестов — не зависят от перевода текстов.
            PrimaryTestId = "stale_change_apply",
            SecondaryTestId = "stale_change_drop",
            CloseOnBackdrop = false,
        };
        dlg.TestId("stale_change");
        var apply = await GarvoraDialogs.ShowAsync(shell, dlg);
        // Whatever the dialog returns goes straight to the shell data as the apply decision, so
        // both apply and drop are handled there.
        await shell.Data.ConfirmWaitingAsync(stale, apply);
    }
}
