/*
 * Posts reminder notifications as Windows toasts with a "ring now" action, and withdraws them
 * again. The presenter is created once in the constructor. If creation throws, it stays null and
 * Enabled is false, so Show does nothing. Each presenter call catches every exception except
 * OutOfMemoryException and logs a warning instead. Toasts are addressed by ReminderNotice.Tag
 * within one shared group.
 */
using System.Windows;
using VelreVan.Contacts;
using VelreVan.Strings;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using Garvora.Core.Support;

namespace VelreVan.Ui;

/// <summary>
/// The scheduled-reminder notification: a Windows toast with "ring now".
/// Failing to notify is logged and swallowed.
/// </summary>
internal sealed class ReminderToast
{
    /// <summary>
    /// All reminder toasts share this group, and Remove relies on the same tag and group pair.
    /// </summary>
    private const string Group = "remind";
    private readonly WindowsToastPresenter? _presenter;
    private readonly ICoreLog _log;

    public ReminderToast(ICoreLog log)
    {
        _log = log;
        try
        {
            // If this throws, _presenter stays null for the object's lifetime; there is no later
            // retry.
            _presenter = new WindowsToastPresenter("VelreVan", PhoneWindow.AppTitle, null, WindowsAppPaths.Package(), log);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log.Warn("notify", "toast напоминаний недоступен", e);
        }
    }

    /// <summary>
    /// False both when the presenter is missing and when it reports itself disabled.
    /// </summary>
    public bool Enabled => _presenter is { Disabled: false };

    public void Show(ColleagueReminder r)
    {
        if (!Enabled) return;
        // Later gets a body with the colleague's name, Missed reuses the missed-call title, and
        // any other reason gets a null body.
        var body = r.Why switch
        {
            ReminderWhy.Later => PhoneStrings.RemindNotifBody(r.Name),
            ReminderWhy.Missed => PhoneStrings.WakeMissedTitle,
            _ => null,
        };
        try
        {
            // The null-forgiving operator rests on the Enabled check above.
            _presenter!.Show(
                ReminderNotice.Xml(r, PhoneStrings.RemindNotifTitle(r.Name), body, PhoneStrings.RemindCall),
                ReminderNotice.Tag(r), Group);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Warn("notify", "напоминание не показано", e);
        }
    }

    public void Remove(string id)
    {
        try
        {
            // Ids have the form "first/second"; splitting into at most two parts keeps later
            // slashes in the second part, so "a/b/c" gives "a" and "b/c". Ids without a slash
            // remove nothing.
            var parts = id.Split('/', 2);
            if (parts.Length == 2)
                _presenter?.Remove(ReminderNotice.Tag(new ColleagueReminder(parts[0], parts[1], "", 0, ReminderWhy.Later, false)), Group);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Warn("notify", "напоминание не снято", e);
        }
    }
}
