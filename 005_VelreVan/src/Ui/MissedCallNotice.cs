using VelreVan.Strings;
using Garvora.Core.Support;
using Garvora.Platform;
using Garvora.Platform.Notifications;

namespace VelreVan.Ui;

/// <summary>
/// The Windows toast of a missed call, one per number (a new miss from the same number replaces
/// it), with "call back" and, where the phone belongs to a place, "remind later". A click comes
/// back as launch arguments that Parse turns into the number, the name and the action for
/// CallsHub.OnNoticeAction. Failing to notify is logged and swallowed.
/// </summary>
internal sealed class MissedCallNotice
{
    public const string Type = "missed";
    public const string CallbackAction = "callback", RemindAction = "remind";
    private const string Group = "missed";

    private readonly WindowsToastPresenter? _presenter;
    private readonly ICoreLog _log;
    private readonly HashSet<string> _shown = new(StringComparer.Ordinal);

    public MissedCallNotice(ICoreLog log)
    {
        _log = log;
        // Without a presenter the calls hub keeps working, only without missed-call toasts.
        try { _presenter = new WindowsToastPresenter("VelreVan", PhoneWindow.AppTitle, null, WindowsAppPaths.Package(), log); }
        catch (Exception e) when (e is not OutOfMemoryException) { log.Warn("notify", "toast пропущенных недоступен", e); }
    }

    public void Show(string number, string? name, bool canRemind, string? line)
    {
        if (_presenter is null || _presenter.Disabled) return;
        var data = new Dictionary<string, string> { ["type"] = Type, ["number"] = number };
        if (name is { Length: > 0 }) data["name"] = name;
        List<NotificationButton> buttons = [new(CallbackAction, PhoneStrings.IncCallback)];
        if (canRemind) buttons.Add(new(RemindAction, PhoneStrings.RemindLater));
        var who = name is { Length: > 0 } && name != number ? name + " · " + number : number;
        try
        {
            _presenter.Show(ToastXml.Build("phone", new AppNotification
            {
                Data = data,
                Title = PhoneStrings.IncBarMissed,
                Body = line is { Length: > 0 } ? who + "\n" + line : who,
                Buttons = buttons,
            }), Tag(number), Group, DateTimeOffset.UtcNow.AddHours(12));
            _shown.Add(number);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { _log.Warn("notify", "toast пропущенного не показан", e); }
    }

    public void Remove(string number)
    {
        _shown.Remove(number);
        try { _presenter?.Remove(Tag(number), Group); }
        catch (Exception e) when (e is not OutOfMemoryException) { _log.Warn("notify", "toast пропущенного не снят", e); }
    }

    /// <summary>The Calls tab is on screen: every missed call is seen.</summary>
    public void RemoveAll()
    {
        foreach (var number in _shown.ToList()) Remove(number);
    }

    private static string Tag(string number) => NotificationTag.For("missed:" + number);

    /// <summary>A click on one of our missed-call toasts: the number, the name (the number when
    /// the toast had none) and the action ("" for a click on the toast itself).</summary>
    public static (string Number, string Name, string Action)? Parse(IEnumerable<string> args)
    {
        var a = NotificationLaunch.FromArgs(args, "phone");
        if (a is null || a.Type != Type || !a.Data.TryGetValue("number", out var number) || number.Length == 0) return null;
        return (number, a.Data.TryGetValue("name", out var name) ? name : number, a.Action ?? "");
    }
}
