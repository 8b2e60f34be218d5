// Stand-in for the maker's Windows platform kit (Garvora.Platform.Notifications): shows the app's
// toasts through Windows (ToastNotificationManager). An install without a package registers its
// app user model id under HKCU\Software\Classes\AppUserModelId so Windows shows its name.
using Garvora.Core.Support;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Garvora.Platform.Notifications;

public sealed class WindowsToastPresenter
{
    private readonly string _appId;
    private readonly PackageIdentity _package;
    private readonly ICoreLog _log;
    private readonly ToastNotifier _notifier;

    /// <param name="appId">The app user model id of an install without a package.</param>
    /// <param name="displayName">The name Windows shows on the toasts of such an install.</param>
    /// <param name="iconPath">An icon file for such an install, or null.</param>
    public WindowsToastPresenter(string appId, string displayName, string? iconPath, PackageIdentity package, ICoreLog log)
    {
        _appId = appId;
        _package = package;
        _log = log;
        if (!package.IsPackaged) RegisterAppId(appId, displayName, iconPath);
        _notifier = package.IsPackaged
            ? ToastNotificationManager.CreateToastNotifier()
            : ToastNotificationManager.CreateToastNotifier(appId);
    }

    /// <summary>Whether the user or the system turned the app's toasts off.</summary>
    public bool Disabled
    {
        get
        {
            try { return _notifier.Setting != NotificationSetting.Enabled; }
            catch (Exception e) when (e is not OutOfMemoryException) { return true; }
        }
    }

    /// <summary>Shows the toast; a toast with the same tag and group replaces it.</summary>
    public void Show(string xml, string tag, string group, DateTimeOffset? expires = null)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        var toast = new ToastNotification(doc) { Tag = tag, Group = group };
        if (expires is { } at) toast.ExpirationTime = at;
        _notifier.Show(toast);
    }

    /// <summary>Takes the toast with the tag and group out of the action centre.</summary>
    public void Remove(string tag, string group)
    {
        try
        {
            if (_package.IsPackaged) ToastNotificationManager.History.Remove(tag, group);
            else ToastNotificationManager.History.Remove(tag, group, _appId);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Write(CoreLogLevel.Warning, "toast", "removing a toast failed: " + e.Message);
        }
    }

    private void RegisterAppId(string appId, string displayName, string? iconPath)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + appId);
            key.SetValue("DisplayName", displayName);
            if (iconPath != null) key.SetValue("IconUri", iconPath);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            _log.Write(CoreLogLevel.Warning, "toast", "registering the app id failed: " + e.Message);
        }
    }
}
