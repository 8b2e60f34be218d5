using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Strings;
using VelreVan.Tasks;
using Garvora.Platform;
using Garvora.Platform.Notifications;

namespace VelreVan.Ui.Tasks;

/// Тост на каждое новое задание. Кнопки ведут обратно в телефон, который раскрывает «Задание».
/// Теги toasts заданий имеют префикс `task:`, поэтому не совпадают с тегами других уведомлений.
public sealed class TaskToast
{
    /// <summary>
    /// Group name for task toasts; the presenter calls below pass Type instead, so this constant is
    /// not what the OS groups them under.
    /// </summary>
    public const string Group = "task";

    /// Тип toast в данных уведомления.
    public const string Type = "task";

    private readonly WindowsToastPresenter? _presenter;
    private readonly ICoreLog _log;
    /// <summary>
    /// Only ids added by Offer are tracked here; notes shown by Note are never recorded, so Keep
    /// and Clear do not remove them.
    /// </summary>
    private readonly HashSet<string> _shown = [];

    #pragma warning disable CA2000
    /// <summary>
    /// If the presenter cannot be created, the class still works but every Show and Remove becomes
    /// a no-op, leaving only the logged warning.
    /// </summary>
    public TaskToast(ICoreLog log)
    {
        _log = log;
        try
        {
            _presenter = new WindowsToastPresenter("VelreVan", PhoneWindow.AppTitle,
                package: WindowsAppPaths.Package(), log: log);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Warn("tasks", "toast недоступен", ex);
        }
    }
    #pragma warning restore CA2000

    public void Offer(string taskId, PhoneCallback? c, TaskTexts tx, bool silent)
    {
        // Empty name or details lines are dropped, so a callback with no details gives a
        // single-line body instead of a trailing newline.
        var who = c is null ? PhoneStrings.TaskNewGeneric : string.Join("\n", new[] { TaskTexts.Who(c), tx.Details(c) }.Where(s => !string.IsNullOrEmpty(s)));
        var notification = new AppNotification
        {
            Data = new Dictionary<string, string> { ["type"] = Type, ["task"] = taskId },
            Title = tx.Title(c),
            Body = who,
            Silent = silent,
            Buttons = TaskToastActions.OfferButtons.Select(b => new NotificationButton(b.action, PhoneStrings.Table.Get(b.key))).ToArray()
        };
        Show(taskId, notification);
        // The id is tracked even when Show returned early or failed, so a later Remove still tries
        // to clear it.
        _shown.Add(taskId);
    }

    public void Note(PhoneCallback c, string title, string text)
    {
        // The "note:" key gives the note its own tag, so it does not replace the offer toast of
        // the same task.
        Show("note:" + c.Id, new AppNotification
        {
            Data = new Dictionary<string, string> { ["type"] = Type, ["task"] = c.Id, ["note"] = "1" },
            Title = title,
            Body = text,
            Silent = true,
            Buttons = [new NotificationButton("edit", PhoneStrings.TaskAiFix)]
        });
    }

    /// Снять toast удалённых/уже взятых заданий — и из Центра уведомлений, не только со стола.
    /// `live` — задания, чьи toasts остаются.
    public void Keep(IReadOnlySet<string> live)
    {
        // ToList snapshots the ids first, because Remove mutates _shown during the loop.
        foreach (var id in _shown.Where(id => !live.Contains(id)).ToList())
            Remove(id);
    }

    /// Снять toast задания.
    public void Remove(string taskId)
    {
        // The id is forgotten before the OS call, so a failed removal is not retried by Keep or
        // Clear.
        _shown.Remove(taskId);
        try
        {
            _presenter?.Remove(Tag(taskId), Type);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log.Warn("tasks", "toast не снят", ex); }
    }

    public void Clear()
    {
        foreach (var id in _shown.ToList())
            Remove(id);
    }

    private void Show(string key, AppNotification n)
    {
        if (_presenter is null || _presenter.Disabled) return;
        try
        {
            // Toasts expire after 12 hours even if nothing removes them.
            _presenter.Show(ToastXml.Build("phone", n), Tag(key), Type, DateTimeOffset.UtcNow.AddHours(12));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log.Warn("tasks", "toast задания не показан", ex); }
    }

    // Префикс `task:` отделяет теги toasts заданий от других тегов того же приложения.
    public static string Tag(string key) => NotificationTag.For("task:" + key);

    /// Превращает toast-запуск обратно в клик по заданию.
    public static TaskToastActions.Click? Parse(IEnumerable<string> args)
    {
        var a = NotificationLaunch.FromArgs(args, "phone");
        return a is null ? null : TaskToastActions.FromLaunch(a.Type, a.Data, a.Action);
    }
}
