using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Garvora.UI.Controls;
using VelreVan.Api;
using VelreVan.Strings;
using VelreVan.Tasks;

namespace VelreVan.Ui.Tasks;

/// <summary>
/// The "add a task" form: number, name, comment and when the callback is due; Create sends the task
/// through the hub's service on the prefill's line. Declared nowhere in the tree; written from its
/// callers (TaskForms.Open, and TaskEditDialog, which sizes itself by <see cref="Sheet"/>), in the
/// manner of TaskEditDialog beside it.
/// </summary>
internal sealed class TaskFormDialog : GarvoraDialog
{
    private readonly TaskHub _hub;
    private readonly TaskPrefill _prefill;
    private readonly TextBox _phone = new() { MaxLength = 32 };
    private readonly TextBox _name = new() { MaxLength = 80 };
    private readonly TextBox _comment = new() { MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72 };
    private readonly ComboBox _due = new();
    private readonly TextBlock _error = Kit.Caption("", 6);
    private bool _saving;

    private TaskFormDialog(TaskHub hub, TaskPrefill p)
    {
        _hub = hub;
        _prefill = p;
        Title = PhoneStrings.FormTitle;
        PrimaryText = PhoneStrings.FormCreate;
        PrimaryTestId = "task_form_create";
        ShowSecondary = false;
        CloseTestId = "task_form_close";
        _phone.Text = p.Phone;
        _name.Text = p.Name;
        _phone.TestId("task_form_phone");
        _name.TestId("task_form_name");
        _comment.TestId("task_form_comment");
        _due.TestId("task_form_due");
        System.Windows.Automation.AutomationProperties.SetName(_phone, PhoneStrings.FormNumber);
        System.Windows.Automation.AutomationProperties.SetName(_name, PhoneStrings.FormName);
        System.Windows.Automation.AutomationProperties.SetName(_comment, PhoneStrings.FormComment);
        System.Windows.Automation.AutomationProperties.SetName(_due, PhoneStrings.FormDue);
        foreach (var (due, label) in new[]
        {
            (TaskDue.Rules, PhoneStrings.FormDueRules), (TaskDue.In30, PhoneStrings.FormInMin(30)),
            (TaskDue.In120, PhoneStrings.FormInHours(2)), (TaskDue.Today, PhoneStrings.FormDueToday),
        })
            _due.Items.Add(new ComboBoxItem { Content = label, Tag = due });
        // The first item is TaskDue.Rules, the same due that SaveAsync falls back to when nothing
        // usable is selected.
        _due.SelectedIndex = 0;
        _error.Foreground = Kit.Red;
        _error.Visibility = Visibility.Collapsed;

        var rows = new StackPanel();
        rows.Children.Add(Kit.Caption(PhoneStrings.FormNumber));
        rows.Children.Add(_phone);
        rows.Children.Add(Kit.Caption(PhoneStrings.FormName, 8));
        rows.Children.Add(_name);
        rows.Children.Add(Kit.Caption(PhoneStrings.FormComment, 8));
        rows.Children.Add(_comment);
        rows.Children.Add(Kit.Caption(PhoneStrings.FormDue, 8));
        rows.Children.Add(_due);
        rows.Children.Add(_error);
        // The form is as wide as the sheet but no more than 480; a sheet is never under 320 wide,
        // so the form is 320 to 480 wide. A 400-wide shell gives a 368 sheet and a 368 form.
        Content = new Border { Width = Math.Min(480, Sheet(hub.Shell).Width), Child = rows };
        this.TestId("task_form");
        // Create keeps the form open while the request runs; SaveAsync closes it on success.
        BeforePrimary = () =>
        {
            // A click while a request runs does nothing, so one Create never sends the draft
            // twice.
            if (!_saving) _ = SaveAsync();
            return false;
        };
    }

    /// <summary>Opens the form prefilled, over the hub's shell.</summary>
    public static void Open(TaskHub hub, TaskPrefill p)
        => GarvoraDialogs.ShowAsync(hub.Shell, new TaskFormDialog(hub, p));

    /// <summary>The size a task sheet takes over the shell: the shell less a margin, never under 320 wide.</summary>
    public static Size Sheet(PhoneShell shell)
        => new(Math.Max(320, shell.ActualWidth - 32), Math.Max(320, shell.ActualHeight - 32));

    private async Task SaveAsync()
    {
        // A number that does not normalize stops here, before the button is disabled and before
        // anything is sent.
        if (CallbackTaskDraft.NormalizedPhone(_phone.Text) is null)
        {
            ShowError(PhoneStrings.FormNumberInvalid);
            return;
        }
        // A line goes into the draft only when the prefill names its id; a missing line name is
        // sent as an empty string.
        var line = _prefill.CallLineId is { } id ? new TaskLine(id, _prefill.CallLine ?? "") : null;
        var due = _due.SelectedItem is ComboBoxItem { Tag: TaskDue d } ? d : TaskDue.Rules;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The prefill's location wins over the signed-in account's; the location is null when
        // neither has one.
        var draft = TaskForm.Draft(_phone.Text.Trim(), _prefill.LocationId ?? _hub.Shell.Host.Connector.Account?.LocationId,
            _name.Text.Trim(), _comment.Text.Trim(), line, "line", null, false, TaskWhen.Now, due, now,
            sourceCallId: _prefill.SourceCallId, origin: _prefill.Origin, sourceCallAtMs: _prefill.CallAtMs ?? 0)
            with { RequestId = _prefill.RequestId };
        // The flag and the disabled button hold only while the request is awaited; both are reset
        // before the result is read, so Create can be pressed again after an error.
        _saving = true;
        IsPrimaryEnabled = false;
        var result = await _hub.Service.CreateAsync(draft);
        _saving = false;
        IsPrimaryEnabled = true;
        switch (result)
        {
            case CallbackCaseResult.Ok:
                RequestClose(true);
                GarvoraToasts.Show(_hub.Shell, PhoneStrings.FormCreated);
                break;
            // A request queued for later also closes the form, with its own toast instead of the
            // success toast.
            case CallbackCaseResult.RetryLater:
                RequestClose(true);
                GarvoraToasts.Show(_hub.Shell, PhoneStrings.TaskQueued);
                break;
            // A rejection keeps the form and its input open and shows the server's code under the
            // fields.
            case CallbackCaseResult.Rejected r:
                ShowError(PhoneStrings.TaskFailed(r.Code));
                break;
            // Any other result shows its type name, so an unknown outcome is still visible to the
            // user.
            default:
                ShowError(PhoneStrings.TaskFailed(result.GetType().Name));
                break;
        }
    }

    private void ShowError(string text)
    {
        _error.Text = text;
        _error.Visibility = Visibility.Visible;
    }
}
