using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Strings;
using VelreVan.Tasks;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using Garvora.UI.Notifications;

namespace VelreVan.Ui.Tasks;

/// <summary>The phone lives in the tray, so the window MIGHT be closed when a
/// task arrives — answer from the notification instead of requiring the UI.
/// One toast per task id (re-posting the same id REPLACES it, so a repeat can
/// never stack); remember the shown ids and drop a toast once the task
/// resolves elsewhere.</summary>
public sealed class TaskToast
{
    public const string Group = "task", Type = "task";

    private readonly WindowsToastPresenter _presenter;
    private readonly ICoreLog _log;
    private readonly HashSet<string> _shown = [];

    public TaskToast(ICoreLog log)
    {
        _log = log;
        // If construction throws, _presenter stays null. Show then does nothing and Remove skips
        // the presenter, so the phone keeps working without toasts.
        try { _presenter = new("VelreVan", PhoneWindow.AppTitle, null, WindowsAppPaths.Package(), log); }
        catch (Exception x) when (x is not OutOfMemoryException) { log.Warn("tasks", "toast недоступен", x); }
    }

    public void Offer(string taskId, PhoneCallback c, TaskTexts tx, bool silent)
    {
        // Empty parts are dropped before joining, so a missing detail leaves only the Who line,
        // with no blank line or trailing newline.
        var body = c is null
            ? PhoneStrings.TaskNewGeneric
            : string.Join("\n", new[] { TaskTexts.Who(c), tx.Details(c) }.Where(s => !string.IsNullOrEmpty(s)));
        Show(taskId, new()
        {
            Data = new Dictionary<string, string> { ["type"] = Type, ["task"] = taskId },
            Title = tx.Title(c), Body = body, Silent = silent,
            Buttons = [.. TaskToastActions.OfferButtons.Select(
                b => new NotificationButton(b.Action, PhoneStrings.Table.Get(b.Key)))],
        });
        // The id is recorded even when Show was skipped, so Keep and Clear still forget it; Remove
        // tolerates a missing presenter.
        _shown.Add(taskId);
    }

    /// <summary>A fyi task: one line, one button, and the tag is distinct
    /// from the task's ("note:" prefix) so it does not replace the task's own
    /// toast. Skipped when there is no toast to show.</summary>
    public void Note(PhoneCallback c, string title, string text) => Show("note:" + c.Id, new()
    {
        Data = new Dictionary<string, string> { ["type"] = Type, ["task"] = c.Id, ["note"] = "1" },
        Title = title, Body = text, Silent = true,
        Buttons = [new NotificationButton("edit", PhoneStrings.TaskAiFix)],
    });

    /// <summary>Drop the toasts whose task is no longer live — the operator
    /// handled it elsewhere, so do not ring on a gone question.</summary>
    public void Keep(IReadOnlySet<string> live)
    {
        // Snapshot with ToList, because Remove mutates _shown while we iterate.
        foreach (var id in _shown.Where(i => !live.Contains(i)).ToList())
            Remove(id);
    }

    public void Remove(string taskId)
    {
        // Forget the id first, so a missing presenter or a failed removal never leaves it behind
        // for Keep or Clear to retry.
        _shown.Remove(taskId);
        try
        {
            _presenter?.Remove(Tag(taskId), Group);
        }
        catch (Exception x) when (x is not OutOfMemoryException) { _log.Warn("tasks", "toast не снят", x); }
    }

    public void Clear()
    {
        // Snapshot for the same reason as Keep: Remove edits _shown.
        foreach (var id in _shown.ToList()) Remove(id);
    }

    private void Show(string key, AppNotification n)
    {
        if (_presenter is null || _presenter.Disabled) return;
        try
        {
            _presenter.Show(ToastXml.Build("phone", n), Tag(key), Group,
                DateTimeOffset.UtcNow.AddHours(12));
        }
        catch (Exception x) when (x is not OutOfMemoryException) { _log.Warn("tasks", "toast задания не показан", x); }
    }

    /// <summary>
    /// Task 42 gets tag "task:42" and its note gets "task:note:42", so the two never replace each
    /// other.
    /// </summary>
    public static string Tag(string key) => NotificationTag.For("task:" + key);

    /// <summary>Resolve a launch activation from OUR toast. Null when the
    /// arguments carry no activation.</summary>
    public static TaskToastActions.Click? Parse(IEnumerable<string> args)
    {
        var a = NotificationLaunch.FromArgs(args, "phone");
        return a is null ? null : TaskToastActions.FromLaunch(a.Type, a.Data, a.Action);
    }
}
