/*
 * Raises a Windows toast for a visitor knock only when the bound window is not visible, active and
 * unminimised, withdraws that toast by the knock's own tag once the knock is settled, and turns a
 * toast launch back into a knock id and action. The state is static and shared. Bind supplies the
 * window that Show checks. The toast presenter is built lazily by the first Post, and that build
 * is attempted at most once.
 */
using Garvora.Core.Support;
using System;
using System.Collections.Generic;
using VelreVan.Strings;
using VelreVan.Intercom;
using Garvora.Platform.Notifications;

namespace VelreVan.Ui;

/// <summary>
/// Уведомление Windows о запросе посетителя — когда окно не на экране.
/// </summary>
internal static class IntercomKnockNotice
{
    /// <summary>
    /// Type is written into the toast data by Of and must match in Parse, or a launch from the
    /// toast is ignored.
    /// </summary>
    public const string Type = "icom.knock";
    public const string AcceptAction = "accept";
    const string Group = "icom-knock";

    static WindowsToastPresenter? _presenter;
    /// <summary>
    /// Set before the presenter is constructed, so a constructor that throws is not retried on
    /// later knocks; _presenter then stays null and Post returns early.
    /// </summary>
    static bool _tried;
    static System.Windows.Window? _window;

    public static void Bind(System.Windows.Window window) => _window = window;

    public static (string Id, string Action)? Parse(string[] args)
    {
        var a = NotificationLaunch.FromArgs(args, "phone");
        // Yields null unless the launch has this Type and a non-empty knock id; the action is
        // passed through as parsed and only OnActivation compares it with AcceptAction.
        return a is not null && a.Type == Type && a.Data.TryGetValue("knock", out var id) && id.Length > 0
            ? (id, a.Action) : null;
    }

    /// <summary>Уведомление одного запроса — тег его собственный.</summary>
    public static AppNotification Of(IntercomKnockCard card) => new()
    {
        Data = new Dictionary<string, string> { ["type"] = Type, ["knock"] = card.Id },
        Title = PhoneStrings.CtrIsKnockTitle,
        Body = PhoneStrings.CtrIsKnockPushBody(card.Label),
        High = true,
        Buttons = new[] { new NotificationButton(AcceptAction, PhoneStrings.CtrIsKnockAccept) },
    };

    public static void Show(PhoneHost host, IntercomKnockCard card)
    {
        var window = _window;
        // With no bound window there is no dispatcher to check focus on, so the toast is posted
        // directly on the calling thread.
        if (window is null) { Post(host, card); return; }        // окна ещё нет — показать сразу
        // Visibility and focus are read on the window's UI thread, and only when the queued check
        // runs, not at the moment Show was called.
        window.Dispatcher.BeginInvoke(() =>
        {
            // Окно на экране — запрос видно в строке; иначе нужно уведомление.
            if (window.IsVisible && window.IsActive
                && window.WindowState != System.Windows.WindowState.Minimized) return;
            Post(host, card);
        });
    }

    /// <summary>Снять уведомление решённого запроса.</summary>
    public static void Remove(string knockId) { try { _presenter?.Remove(Tag(knockId), Group); } catch (Exception ex) when (ex is not OutOfMemoryException) { } }

    /// <summary>
    /// The tag is derived from the knock id, so Post and Remove address the same toast and removing
    /// one knock leaves others in the group untouched.
    /// </summary>
    static string Tag(string knockId) => NotificationTag.For("knock:" + knockId);

    static void Post(PhoneHost host, IntercomKnockCard card)
    {
        try
        {
            if (!_tried)
            {
                _tried = true;
                _presenter = new WindowsToastPresenter("VelreVan", PhoneWindow.AppTitle, null,
                                                       Garvora.Platform.WindowsAppPaths.Package(), host.Log);
            }
            // A disabled presenter silently suppresses the toast; a shown toast expires 60 seconds
            // after posting.
            if (_presenter is null || _presenter.Disabled) return;
            // Тег у каждого запроса свой.
            _presenter.Show(ToastXml.Build("phone", Of(card)), Tag(card.Id), Group,
                            DateTimeOffset.UtcNow.AddSeconds(60));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { host.Log.Warn("icom", "уведомление запроса посетителя не показано", ex); }
    }

    /// <summary>
    /// Нажатие на уведомление: сверить запрос и, если нажата «Принять», принять ещё звонящий запрос.
    /// </summary>
    public static void OnActivation(PhoneShell? shell, string knockId, string action)
    {
        var hub = shell?.Host.Knocks;
        if (hub is null) return;
        // Resync runs before the card is read, so the check below uses the card as it stands
        // afterwards; a knock that is no longer ringing or has a different id is not accepted.
        hub.Resync();
        if (action == AcceptAction)
        {
            var card = hub.Card;
            if (card is not null && card.State == IntercomKnockState.Ringing && card.Id == knockId)
                _ = IntercomKnockUi.AcceptAsync(shell!);
        }
    }
}
