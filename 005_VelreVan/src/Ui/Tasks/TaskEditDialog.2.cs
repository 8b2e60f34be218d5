/*
 * Shows a dialog for editing the name and comment of one callback task, which it reads by id from
 * the hub's service on every render. Once loaded, it subscribes Render to the hub's Changed event
 * and, if the task is not yet available, calls the service's EnsureAsync without awaiting it.
 * Render rebuilds the whole body each time but reuses the two text boxes, which are prefilled from
 * the server's values only once. Save and release run asynchronously, with _saving disabling the
 * buttons. A revision conflict keeps the dialog open, refreshes the hub and shows the server's
 * current values next to the user's edits.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using VelreVan.Api;
using VelreVan.Strings;
using VelreVan.Tasks;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Tasks;

/// <summary>
/// <para>Der eigene Rückruftask editieren: KI-Name anzeigen, überschreiben.</para>
/// </summary>
internal sealed class TaskEditDialog : GarvoraDialog
{
    private readonly TaskHub _hub;
    private readonly string _taskId;
    /// <summary>
    /// Both text boxes live as long as the dialog, so typed text survives every rebuild of the
    /// body.
    /// </summary>
    private readonly TextBox _name = new() { MaxLength = 80 };
    private readonly TextBox _comment = new() { MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72 };

    private readonly ContentControl _body = new();
    /// <summary>
    /// Set only by a revision conflict and never cleared; while true, Render adds a line with the
    /// server's current name and comment.
    /// </summary>
    private bool _conflict;
    private bool _saving;
    private string? _error;
    /// <summary>
    /// Without this guard, a render caused by a hub change would overwrite what the user has typed.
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
        AutomationProperties.SetName(_name, PhoneStrings.FormName);
        AutomationProperties.SetName(_comment, PhoneStrings.FormComment);
        Content = new Border
        {
            Width = Math.Min(480, TaskFormDialog.Sheet(hub.Shell).Width),
            Child = _body,
        };
        this.TestId("task_edit");
        Loaded += (_, _) =>
        {
            // Pairing this with the Unloaded handler stops the hub from calling Render once the
            // dialog is gone.
            hub.Changed += Render;
            Render();
            // The task is discarded, so the progress bar stays until some later Render finds the
            // item.
            if (Item() is null) _ = _hub.Service.EnsureAsync(_taskId);
        };
        Unloaded += (_, _) => hub.Changed -= Render;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Primary") is Button primary)
        {
            // Clearing IsDefault also stops Enter from activating the hidden button.
            primary.IsDefault = false;
            primary.IsEnabled = false; // Speichern läuft über den Button im Inhalt
            primary.Visibility = Visibility.Collapsed;
        }
    }

    public static void Open(TaskHub hub, string taskId) =>
        GarvoraDialogs.ShowAsync(hub.Shell, new TaskEditDialog(hub, taskId));

    private PhoneCallback? Item() => _hub.Service.Item(_taskId);

    private void Render()
    {
        StackPanel column = new();
        PhoneCallback? item = Item();
        if (item is null)
        {
            // Prefilling waits here, so the boxes are first filled from whichever render first
            // sees the item.
            column.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
            _body.Content = column;
            return;
        }

        // Einmalig mit dem Stand des Servers vorbelegen
        if (!_filled)
        {
            _name.Text = item.Name ?? "";
            _comment.Text = item.Comment ?? "";
            _filled = true;
        }

        column.Children.Add(Kit.Text(TaskTexts.Who(item), "Garvora.Text.Section").TestId("task_edit_who"));
        // Only one status caption appears: manual handling wins over preparing, which wins over
        // AI-filled.
        if (CallbackTaskRules.NeedsManual(item))
        {
            column.Children.Add(Colored(Kit.Caption(PhoneStrings.TaskNeedsManual), Kit.Red));
        }
        else if (CallbackTaskRules.Preparing(item))
        {
            TextBlock caption = Kit.Caption(PhoneStrings.TaskEditAiStill);
            caption.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            column.Children.Add(caption);
        }
        else if (CallbackTaskRules.AiFilled(item))
        {
            column.Children.Add(Kit.Caption(PhoneStrings.BadgeAiFilled));
        }

        if (item.Preparation?.CallbackWish is { } wish)
        {
            column.Children.Add(Kit.Caption(PhoneStrings.TaskAiWish(wish)).TestId("task_edit_wish"));
        }

        // A WPF element may have only one logical parent, so the reused boxes must leave the
        // previous column before joining the new one.
        Detach(_name, _comment);
        column.Children.Add(Kit.Caption(PhoneStrings.FormName, 8));
        column.Children.Add(_name);
        column.Children.Add(Kit.Caption(PhoneStrings.FormComment, 8));
        column.Children.Add(_comment);

        // Konflikt: den aktuellen Stand des Servers anzeigen
        if (_conflict)
        {
            // Name "Ana" and comment "call back" give "Ana · «call back»"; empty parts are
            // dropped, and if both are empty the "—" below is shown.
            string now = string.Join(" · ",
                new[] { string.IsNullOrEmpty(item.Name) ? null : item.Name, string.IsNullOrEmpty(item.Comment) ? null : $"«{item.Comment}»" }.Where(s => s is not null));
            column.Children.Add(Kit.Caption(PhoneStrings.TaskEditNow(now.Length > 0 ? now : "—"), 6).TestId("task_edit_now"));
        }

        if (_error is { } error)
        {
            TextBlock note = Colored(Kit.Text(error, "Garvora.Text.Body", 6), Kit.Red).TestId("task_edit_error");
            // Polite lets screen readers announce the error without cutting off other speech.
            AutomationProperties.SetLiveSetting(note, AutomationLiveSetting.Polite);
            column.Children.Add(note);
        }

        WrapPanel actions = new() { Margin = new Thickness(0, 10, 0, 0) };
        if (CallbackTaskRules.Preparing(item))
        {
            Button release = Kit.Button(_hub.Texts.ReleaseLabel(item), false, "task_edit_release", () => _ = ReleaseAsync(item));
            release.Margin = new Thickness(0, 0, 8, 0);
            release.IsEnabled = !_saving;
            actions.Children.Add(release);
        }

        // Each render makes new buttons that capture the item seen in that render.
        Button save = Kit.Button(_saving ? "…" : PhoneStrings.TaskEditSave, true, "task_edit_save", () => _ = SaveAsync(item));
        save.IsEnabled = !_saving;
        actions.Children.Add(save);
        column.Children.Add(actions);
        _body.Content = column;
    }

    private async Task SaveAsync(PhoneCallback item)
    {
        CallbackTaskEdit edit = CallbackTaskEdit.Of(item, _name.Text, _comment.Text);
        // With nothing changed, the dialog closes without calling the service.
        if (edit.Empty) { RequestClose(true); return; }
        // Rendering before the await disables both buttons and shows "…", so a second click cannot
        // start another save.
        _saving = true; _error = null; Render();
        CallbackCaseResult result = await _hub.Service.EditContentAsync(item, edit);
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
            // The switch takes the first matching case, so this must stay above the general
            // Rejected case.
            case CallbackCaseResult.Rejected { Code: "revision_conflict" }:
                _conflict = true; _error = PhoneStrings.TaskEditConflict;
                // The final Render then shows the refreshed server values; _filled is already
                // true, so the user's input stays in the boxes.
                await _hub.RefreshAsync(force: true); // den aktuellen Stand holen
                break;
            case CallbackCaseResult.Closed:
                _error = PhoneStrings.TaskClosed;
                break;
            case CallbackCaseResult.Rejected rejected:
                _error = PhoneStrings.TaskFailed(rejected.Code);
                break;
            default:
                // Any other result kind is reported by its type name.
                _error = PhoneStrings.TaskFailed(result.GetType().Name);
                break;
        }
        Render();
    }

    private async Task ReleaseAsync(PhoneCallback item)
    {
        _saving = true; Render();
        // No result is checked; once the hub's release completes, the dialog closes.
        await _hub.ReleaseAsync(item);
        _saving = false;
        RequestClose(true);
    }

    private static TextBlock Colored(TextBlock text, System.Windows.Media.Brush brush)
    {
        text.Foreground = brush;
        return text;
    }

    private static void Detach(params FrameworkElement[] items)
    {
        // Only parents that are Panels are handled; an element with any other parent is left where
        // it is.
        foreach (FrameworkElement item in items) if (item.Parent is Panel parent) parent.Children.Remove(item);
    }
}
