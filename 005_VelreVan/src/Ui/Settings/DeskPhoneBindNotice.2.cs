/*
 * Handles desk phone notification actions: it parses launch arguments, runs a time-limited detach
 * and reports its outcome in a follow-up toast, and opens the My phones page or the location's web
 * admin page. The toast presenter is created once in the constructor. If that throws, the
 * presenter stays null and outcome toasts are skipped. A new outcome toast replaces the previous
 * one through the remembered tag.
 */
using System.IO;
using System.Runtime.InteropServices;
using Garvora.Core.Support;
using VelreVan.DeskPhones;
using VelreVan.Strings;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using Garvora.UI.Localization;

namespace VelreVan.Ui.Settings;

/// Уведомления о настольных телефонах: «Отвязать» из уведомления и тост с его итогом, переход
/// в «Мои телефоны» и в веб-панель площадки.
public sealed class DeskPhoneBindNotice
{
    public const string Group = "deskphone";

    /// <summary>
    /// Time limit for one detach request. When it runs out, the cancellation is reported as a
    /// failed detach.
    /// </summary>
    static readonly TimeSpan Budget = TimeSpan.FromSeconds(20);

    readonly PhoneHost _host;
    readonly ICoreLog _log;
    readonly WindowsToastPresenter? _presenter;
    /// <summary>
    /// Tag of the last outcome toast shown, removed before the next one is shown.
    /// </summary>
    string? _lastTag;
    /// <summary>
    /// Counter appended to each tag so every outcome toast gets a distinct tag.
    /// </summary>
    int _seq;

    public DeskPhoneBindNotice(PhoneHost host, ICoreLog log)
    {
        _host = host;
        _log = log;
        try
        {
            _presenter = new WindowsToastPresenter("VelreVan", PhoneWindow.AppTitle, package: WindowsAppPaths.Package(), log: log);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log.Warn("deskphones", "toast недоступен", ex);
        }
    }

    /// Разбор аргументов запуска из уведомления.
    public static DeskPhoneBindPush? Parse(IEnumerable<string?> args) => DeskPhoneBindPush.FromArgs(args);

    /// «Отвязать» из уведомления. Итог показывается отдельным тостом.
    public async Task DetachAsync(DeskPhoneBindPush p)
    {
        DeskPhoneNoticeOutcome outcome;
        try
        {
            using var cts = new CancellationTokenSource(Budget);
            outcome = await DeskPhoneNoticeDetach.RunAsync(_host.Api, p, cts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // Only cancellation (including the timeout) and IO errors become Failed; any other
            // exception reaches the caller and no toast is shown.
            outcome = new(DeskPhoneNoticeResult.Failed, null);
        }
        _log.Info("deskphones", $"«Отвязать» из уведомления {p.PhoneId}: {outcome.Result}");
        var text = outcome.Result switch
        {
            DeskPhoneNoticeResult.Detached => PhoneStrings.DphDetached(outcome.Label ?? p.PhoneId),
            DeskPhoneNoticeResult.NotMine => PhoneStrings.DphNotMine,
            _ => PhoneStrings.DphNoticeDetachFailed
        };
        ShowOutcome(p, text);
    }

    void ShowOutcome(DeskPhoneBindPush p, string text)
    {
        if (_presenter is null || _presenter.Disabled) return;
        var data = new Dictionary<string, string>
        {
            ["type"] = "work-chat", ["alert"] = "pbx.phone"
        };
        if (p.OwnerId is { } o) data["ownerId"] = o;
        if (p.LocationId is { } ln) data["loc"] = ln;
        if (p.PhoneId is { } ph) data["phoneId"] = ph;
        try
        {
            // Removing the previous toast first keeps older outcomes from piling up in the group.
            if (_lastTag is { } prev) _presenter.Remove(prev, Group);
            // With MessageId "m1", two outcomes give tags built from "deskphone:m1:1" and then
            // "deskphone:m1:2". When MessageId is null, the phone id takes its place.
            var tag = NotificationTag.For($"deskphone:{p.MessageId ?? p.PhoneId}:{++_seq}");
            _presenter.Show(
                ToastXml.Build("phone", new AppNotification
                {
                    Data = data, Title = PhoneStrings.DphTitle, Body = text, Silent = true
                }), tag, Group, DateTimeOffset.UtcNow.AddHours(12));
            _lastTag = tag;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Warn("deskphones", "итог отвязки не показан", ex);
        }
    }

    /// Открыть «Мои телефоны» по уведомлению: pop + push.
    public static void Open(PhoneShell shell, DeskPhoneBindPush p)
    {
        // Clearing the stack first leaves the phones page as the only page, wherever the user was.
        shell.Pages.PopAll();
        shell.Pages.Push(new MyDeskPhonesPage(shell, p.OwnerId, p.LocationId, p.PhoneId));
    }

    /// Открыть в браузере веб-панель на странице площадки из уведомления.
    public static void OpenAdmin(PhoneHost host, DeskPhoneBindPush p)
    {
        var url = p.AdminUrl(host.Auth.Sessions.Brand.AdminWebBase, GarvoraLanguage.Current);
        // AdminUrl can return null, and then nothing is opened.
        if (url is not null)
            Ui.SelfServe.PbxHub.OpenExternal(url);
    }
}
