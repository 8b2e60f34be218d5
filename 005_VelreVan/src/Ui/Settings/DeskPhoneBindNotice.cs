/*
 * Handles desk-phone binding requests that arrive through launch arguments or notification
 * actions. DetachAsync runs the detach call against the host API within a 20-second budget, maps
 * the result to a message, and ShowOutcome posts that message as a silent toast in place of the
 * previous one. The static helpers either reset the page stack to the desk-phones page for the
 * request's phone or open the request's admin URL in an external browser. The toast presenter is
 * created once in the constructor; if that fails, a warning is logged and outcomes are logged but
 * not shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Garvora.Core.Support;
using VelreVan.DeskPhones;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using Garvora.UI.Localization;
using VelreVan.Strings;
using VelreVan.Ui.SelfServe;

namespace VelreVan.Ui.Settings;

/// <summary>Запрос привязки собственного телефона: разбор аргументов запуска, отвязка из уведомления
/// с показом итога, переход к «Несколько телефонов» и к странице администрирования.</summary>
public sealed class DeskPhoneBindNotice
{
    /// <summary>
    /// Toast group used both to show outcome toasts and to remove the previous one.
    /// </summary>
    public const string Group = "deskphone";
    static readonly TimeSpan Budget = TimeSpan.FromSeconds(20);

    private readonly PhoneHost _host;
    private readonly ICoreLog _log;
    /// <summary>
    /// Null when constructing the presenter threw; ShowOutcome then returns without showing
    /// anything.
    /// </summary>
    private readonly WindowsToastPresenter? _presenter;
    private string? _lastTag;
    /// <summary>
    /// Counter appended to each tag so that repeated outcomes for the same request differ. For
    /// example, the second outcome for phone P with no message id uses "deskphone:P:2".
    /// </summary>
    private int _seq;

    public DeskPhoneBindNotice(PhoneHost host, ICoreLog log)
    {
        _host = host;
        _log = log;
        try { _presenter = new WindowsToastPresenter("VelreVan", PhoneWindow.AppTitle, null, WindowsAppPaths.Package(), log); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { log.Warn("deskphones", "toast недоступен", ex); }
    }

    /// <summary>Запрос привязки из аргументов запуска; null — обычный запуск.</summary>
    public static DeskPhoneBindPush? Parse(IEnumerable<string> args) => DeskPhoneBindPush.FromArgs(args);

    public async Task DetachAsync(DeskPhoneBindPush p)
    {
        DeskPhoneNoticeOutcome r;
        try
        {
            using CancellationTokenSource cts = new(Budget);
            // Hitting the 20-second budget or an IO error turns into a Failed outcome; any other
            // exception reaches the caller, and then no toast is shown.
            r = await DeskPhoneNoticeDetach.RunAsync(_host.Api, p, cts.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            r = new DeskPhoneNoticeOutcome(DeskPhoneNoticeResult.Failed, null);
        }
        _log.Info("deskphones", $"«Отвязать» из уведомления {p.PhoneId}: {r.Result}");
        // A detached result names the label when known, falling back to the phone id; any result
        // other than Detached or NotMine shows the generic failure text.
        string text = r.Result switch
        {
            DeskPhoneNoticeResult.Detached => PhoneStrings.DphDetached(r.Label ?? p.PhoneId),
            DeskPhoneNoticeResult.NotMine => PhoneStrings.DphNotMine,
            _ => PhoneStrings.DphNoticeDetachFailed,
        };
        ShowOutcome(p, text);
    }

    /// <summary>Итог отвязки — еще один toast в той же группе: предыдущий снимается, новый живет 12 ч.</summary>
    void ShowOutcome(DeskPhoneBindPush p, string text)
    {
        if (_presenter == null || _presenter.Disabled) return;
        Dictionary<string, string> data = new() { ["type"] = "work-chat", ["alert"] = "pbx.phone" };
        if (p.OwnerId != null) data["ownerId"] = p.OwnerId;
        if (p.LocationId != null) data["loc"] = p.LocationId;
        if (p.PhoneId != null) data["phoneId"] = p.PhoneId;
        try
        {
            // The previous outcome toast is removed before the new one is shown, and _lastTag is
            // replaced only once Show returns without throwing.
            if (_lastTag != null) _presenter.Remove(_lastTag, Group);
            string tag = NotificationTag.For($"deskphone:{p.MessageId ?? p.PhoneId}:{++_seq}");
            _presenter.Show(
                ToastXml.Build("phone", new AppNotification
                {
                    Data = data, Title = PhoneStrings.DphTitle, Body = text, Silent = true,
                }),
                tag, Group, DateTimeOffset.UtcNow.AddHours(12));
            _lastTag = tag;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Warn("deskphones", "итог отвязки не показан", ex);
        }
    }

    /// <summary>Стек сброшен и заложен в «Несколько телефонов» с телефоном из запроса.</summary>
    public static void Open(PhoneShell shell, DeskPhoneBindPush p)
    {
        shell.Pages.PopAll();
        shell.Pages.Push(new MyDeskPhonesPage(shell, p.OwnerId, p.LocationId, p.PhoneId));
    }

    /// <summary>Открывает страницу администрирования во внешнем браузере.</summary>
    public static void OpenAdmin(PhoneHost host, DeskPhoneBindPush p)
    {
        string? url = p.AdminUrl(host.Auth.Sessions.Brand.AdminWebBase, GarvoraLanguage.Current);
        // When AdminUrl gives null, nothing is opened.
        if (url != null) PbxHub.OpenExternal(url);
    }
}
