using VelreVan.Calls;
using VelreVan.Strings;
using Garvora.Core.Support;
using Garvora.Platform;
using Garvora.Platform.Notifications;

namespace VelreVan.Ui;

/// <summary>
/// The Windows toast of a ringing call, one per call id, with answer, decline and details. Show
/// answers false when no toast can be shown, so the window takes over. A click comes back as
/// launch arguments that Parse turns into the call id and the action for PhoneWindow.
/// </summary>
internal sealed class IncomingToast
{
    public const string Type = "incoming";
    private const string Group = "incoming";

    private readonly WindowsToastPresenter? _presenter;
    private readonly ICoreLog _log;
    private readonly Dictionary<string, (PhoneCallView Call, bool Silent, string? Line, string? Translate)> _shown = new(StringComparer.Ordinal);

    public IncomingToast(ICoreLog log)
    {
        _log = log;
        try { _presenter = new WindowsToastPresenter("VelreVan", PhoneWindow.AppTitle, null, WindowsAppPaths.Package(), log); }
        catch (Exception e) when (e is not OutOfMemoryException) { log.Warn("call", "toast входящего недоступен", e); }
    }

    /// <summary>Shows the toast of a ringing call; silent when the app rings itself or is muted.</summary>
    public bool Show(PhoneCallView call, bool silent, string? line, string? translate)
    {
        if (!Post(call, silent, line, translate, null)) return false;
        _shown[call.Id] = (call, silent, line, translate);
        return true;
    }

    /// <summary>The caller was looked up while ringing: the same toast again with the name and why.</summary>
    public void UpdateCaller(PhoneCallView call, string? reason)
    {
        if (!_shown.TryGetValue(call.Id, out var s)) return;
        _shown[call.Id] = (call, s.Silent, s.Line, s.Translate);
        // The update replaces the toast under the same tag and never rings again.
        Post(call, true, s.Line, s.Translate, reason);
    }

    public void Remove(string callId)
    {
        _shown.Remove(callId);
        try { _presenter?.Remove(Tag(callId), Group); }
        catch (Exception e) when (e is not OutOfMemoryException) { _log.Warn("call", "toast входящего не снят", e); }
    }

    private bool Post(PhoneCallView call, bool silent, string? line, string? translate, string? reason)
    {
        if (_presenter is null || _presenter.Disabled) return false;
        var body = string.Join("\n", new[] { call.Name is { Length: > 0 } && call.Name != call.Number ? call.Number : null, line, reason, translate }
            .Where(s => !string.IsNullOrEmpty(s)));
        try
        {
            _presenter.Show(ToastXml.Build("phone", new AppNotification
            {
                Data = new Dictionary<string, string> { ["type"] = Type, ["call"] = call.Id },
                Title = call.Name ?? call.Number,
                Body = body,
                Silent = silent,
                High = true,
                Buttons =
                [
                    new NotificationButton("answer", PhoneStrings.Answer),
                    new NotificationButton("decline", PhoneStrings.Decline),
                    new NotificationButton("details", PhoneStrings.IncDosTitle),
                ],
            }), Tag(call.Id), Group, DateTimeOffset.UtcNow.AddMinutes(2));
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Warn("call", "toast входящего не показан", e);
            return false;
        }
    }

    private static string Tag(string callId) => NotificationTag.For("call:" + callId);

    /// <summary>A click on one of our incoming-call toasts: the call id and the button (null for
    /// a click on the toast itself).</summary>
    public static (string CallId, string? Action)? Parse(IEnumerable<string> args)
    {
        var a = NotificationLaunch.FromArgs(args, "phone");
        if (a is null || a.Type != Type || !a.Data.TryGetValue("call", out var id) || id.Length == 0) return null;
        return (id, string.IsNullOrEmpty(a.Action) ? null : a.Action);
    }
}
