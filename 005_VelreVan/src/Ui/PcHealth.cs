using Garvora.Core.Support;
using Garvora.Platform;
using Garvora.Platform.Notifications;
using Garvora.Voip;
using VelreVan.Push;

namespace VelreVan.Ui;

/// <summary>What the push registration reports about this PC: whether the app's toasts are on and
/// whether a microphone is there. Either stays unknown (null) when it cannot be read.</summary>
internal static class PcHealth
{
    public static async Task<PhonePushHealth?> ReadAsync(PhoneHost host, CancellationToken ct)
    {
        bool? notifications = null;
        try { notifications = !new WindowsToastPresenter("VelreVan", PhoneWindow.AppTitle, null, WindowsAppPaths.Package(), host.Log).Disabled; }
        catch (Exception e) when (e is not OutOfMemoryException) { host.Log.Warn("wake", "toasts: " + e.Message); }
        bool? mic = null;
        if (host.Media is { } media)
        {
            try { mic = (await media.DevicesAsync().WaitAsync(ct)).Any(d => d.IsInput); }
            catch (Exception e) when (e is InvalidOperationException or TimeoutException or VoipException) { }
        }
        return new PhonePushHealth(notifications, mic);
    }
}
