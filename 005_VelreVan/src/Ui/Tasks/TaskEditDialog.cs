/*
 * A dialog for editing the name and comment of one callback task that is looked up by id in the
 * hub's service. While the dialog is loaded it listens to hub.Changed and rebuilds its whole body
 * in Render from the latest task snapshot. The two text boxes are created once and reused on every
 * render, so typed text survives rebuilds. Save and release each set a busy flag, re-render, await
 * the service, then close the dialog or show an error line. On a revision conflict it forces a hub
 * refresh and shows the task's current values beside the user's edits.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.UI.Controls;
using VelreVan.Api;
using VelreVan.Strings;
using VelreVan.Tasks;

namespace VelreVan.Ui.Tasks;

/// <summary>
/// Изменение задачи обратного звонка: имя и комментарий.
/// </summary>
internal sealed class TaskEditDialog : GarvoraDialog
{
    private readonly TaskHub _hub;
    private readonly string _taskId;
    private readonly TextBox _name = new() { MaxLength = 80 };
    private readonly TextBox _comment = new() { MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72 };
    private readonly ContentControl _body = new();
    /// <summary>
    /// Set on a revision conflict and never cleared, so every later render adds the line with the
    /// current values.
    /// </summary>
    private bool _conflict;
    /// <summary>
    /// While true, Render disables both buttons and shows "…" on the save button, which blocks a
    /// second click during an await.
    /// </summary>
    private bool _saving;
    private string? _error;
    /// <summary>
    /// Starts false and is set on the first render that finds the task. After that, hub changes no
    /// longer overwrite what the user typed.
    /// </summary>
    private bool _filled;

    private TaskEditDialog(TaskHub hub, string taskId)
    {
        _hub = hub;
        _taskId = taskId;
        Title = PhoneStrings.TaskEditTitle;
        ShowSecondary = false;
        CloseTestId = "task_edit_close";
        _name.TestId("task_edit_name");
        _comment.TestId("task_edit_comment");
        System.Windows.Automation.AutomationProperties.SetName(_name, PhoneStrings.FormName);
        System.Windows.Automation.AutomationProperties.SetName(_comment, PhoneStrings.FormComment);
        // The width is the smaller of 480 and the sheet width, so a 400-wide sheet gives 400.
        Content = new Border { Width = Math.Min(480, TaskFormDialog.Sheet(hub.Shell).Width), Child = _body };
        this.TestId("task_edit");
        // Subscribing in Loaded and unsubscribing in Unloaded stops the hub from calling Render on
        // a closed dialog. The direct Render call draws the form at once, without waiting for the
        // first Changed.
        Loaded += (_, _) =>
        {
            hub.Changed += Render;
            Render();
            // When the snapshot lacks the task, the returned task is discarded. The dialog relies
            // on a later Changed event to redraw it.
            if (Item() is null) _ = _hub.Service.EnsureAsync(_taskId);
        };
        Unloaded += (_, _) => hub.Changed -= Render;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The template's primary button is disabled and collapsed, and IsDefault is cleared so
        // Enter does not press it. Saving goes only through the body's own button.
        if (GetTemplateChild("PART_Primary") is Button primary)
        {
            primary.IsDefault = false;
            primary.IsEnabled = false;
            primary.Visibility = Visibility.Collapsed;
        }
    }

    public static void Open(TaskHub hub, string taskId)
        => GarvoraDialogs.ShowAsync(hub.Shell, new TaskEditDialog(hub, taskId));

    private PhoneCallback? Item()
    {
        return _hub.Service.Item(_taskId);
    }

    private void Render()
    {
        var rows = new StackPanel();
        var item = Item();
        if (item is null)
        {
            // Пустой снимок — загрузка или гонка: ждём, событие снимка перерисует форму.
            rows.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
            _body.Content = rows;
            return;
        }
        if (!_filled)
        {
            _name.Text = item.Name ?? "";
            _comment.Text = item.Comment ?? "";
            _filled = true;
        }

        rows.Children.Add(Kit.Text(TaskTexts.Who(item), "Garvora.Text.Section").TestId("task_edit_who"));
        if (CallbackTaskRules.NeedsManual(item))
            rows.Children.Add(Colored(Kit.Caption(PhoneStrings.TaskNeedsManual), Kit.Red));
        else if (CallbackTaskRules.Preparing(item))
        {
            // Задача ещё готовится — цвет бренда, не ошибка.
            var still = Kit.Caption(PhoneStrings.TaskEditAiStill);
            still.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            rows.Children.Add(still);
        }
        else if (CallbackTaskRules.AiFilled(item))
            rows.Children.Add(Kit.Caption(PhoneStrings.BadgeAiFilled));
        if (item.Preparation?.CallbackWish is { } wish)
            rows.Children.Add(Kit.Caption(PhoneStrings.TaskAiWish(wish)).TestId("task_edit_wish"));

        // A WPF element can have only one parent, and the boxes still sit in the previous render's
        // panel. Adding them without removing them first would throw.
        Detach(_name, _comment);
        rows.Children.Add(Kit.Caption(PhoneStrings.FormName, 8));
        rows.Children.Add(_name);
        rows.Children.Add(Kit.Caption(PhoneStrings.FormComment, 8));
        rows.Children.Add(_comment);
        if (_conflict)
        {
            // Не «конфликт ревизий» — показываем, что сейчас в задаче, а выбирает человек.
            var now = PhoneStrings.TaskEditNow(string.Join(" · ", new[] { item.Name is { Length: > 0 } n ? n : null, item.Comment is { Length: > 0 } m ? $"«{m}»" : null }.Where(s => s is not null)) is { Length: > 0 } s ? s : "—");
            rows.Children.Add(Kit.Caption(now, 6).TestId("task_edit_now"));
        }
        if (_error is { } err)
        {
            // Ошибка объявляется экранному диктору как живой регион.
            var line = Colored(Kit.Text(err, "Garvora.Text.Body", 6), Kit.Red).TestId("task_edit_error");
            System.Windows.Automation.AutomationProperties.SetLiveSetting(line, System.Windows.Automation.AutomationLiveSetting.Polite);
            rows.Children.Add(line);
        }
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        if (CallbackTaskRules.Preparing(item))
        {
            var release = Kit.Button(_hub.Texts.ReleaseLabel(item), false, "task_edit_release", () => _ = ReleaseAsync(item));
            release.Margin = new Thickness(0, 0, 8, 0);
            release.IsEnabled = !_saving;
            buttons.Children.Add(release);
        }
        // Both handlers capture the snapshot from this render, not a fresh lookup at click time.
        var save = Kit.Button(_saving ? "…" : PhoneStrings.TaskEditSave, primary: true, testId: "task_edit_save", onClick: () => _ = SaveAsync(item));
        save.IsEnabled = !_saving;
        buttons.Children.Add(save);
        rows.Children.Add(buttons);
        _body.Content = rows;
    }

    private async Task SaveAsync(PhoneCallback item)
    {
        var edit = CallbackTaskEdit.Of(item, _name.Text, _comment.Text);
        // When the edit reports Empty, the dialog closes without calling the service.
        if (edit.Empty)
        {
            RequestClose(true);
            return;
        }
        _saving = true;
        _error = null;
        // Rendering before the await shows the busy state while the request runs.
        Render();
        var result = await _hub.Service.EditContentAsync(item, edit);
        _saving = false;
        switch (result)
        {
            case CallbackCaseResult.Ok:
                RequestClose(true);
                GarvoraToasts.Show(_hub.Shell, PhoneStrings.TaskEditSaved);
                break;
            case CallbackCaseResult.RetryLater:
                RequestClose(true);
                GarvoraToasts.Show(_hub.Shell, PhoneStrings.TaskQueued);
                break;
            // This specific case must come before the general Rejected case, which would otherwise
            // catch it. The forced refresh updates the snapshot, so the final Render shows the
            // task's current values.
            case CallbackCaseResult.Rejected r when r.Code == "revision_conflict":
                _conflict = true;
                _error = PhoneStrings.TaskEditConflict;
                await _hub.RefreshAsync(force: true);
                break;
            case CallbackCaseResult.Closed:
                _error = PhoneStrings.TaskClosed;
                break;
            case CallbackCaseResult.Rejected r:
                _error = PhoneStrings.TaskFailed(r.Code);
                break;
            default:
                // Any other result type is reported by its class name.
                _error = PhoneStrings.TaskFailed(result.GetType().Name);
                break;
        }
        Render();
    }

    private async Task ReleaseAsync(PhoneCallback item)
    {
        _saving = true;
        Render();
        // The dialog closes once the release completes, and no result is inspected.
        await _hub.ReleaseAsync(item);
        _saving = false;
        RequestClose(true);
    }

    private static TextBlock Colored(TextBlock text, Brush brush)
    {
        text.Foreground = brush;
        return text;
    }

    private static void Detach(params FrameworkElement[] items)
    {
        foreach (var item in items)
            if (item.Parent is Panel parent) parent.Children.Remove(item);
    }
}
