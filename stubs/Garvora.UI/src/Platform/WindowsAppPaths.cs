// Stand-in for the maker's Windows platform kit (Garvora.Platform): the app's package identity, read
// from Windows (GetCurrentPackageFamilyName; an install without a package has none), its install
// channel, and its Windows push channel.
using System.Runtime.InteropServices;
using System.Text;

namespace Garvora.Platform;

/// <summary>The package the app runs from; <see cref="FamilyName"/> is null without a package.</summary>
public sealed record PackageIdentity(string? FamilyName)
{
    public bool IsPackaged => FamilyName != null;
}

public static class WindowsAppPaths
{
    private static PackageIdentity? _package;

    /// <summary>The identity of the running app's package (read once).</summary>
    public static PackageIdentity Package() => _package ??= new PackageIdentity(ReadFamilyName());

    private const int AppModelErrorNoPackage = 15700;
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref uint length, StringBuilder? name);

    private static string? ReadFamilyName()
    {
        try
        {
            uint length = 0;
            var rc = GetCurrentPackageFamilyName(ref length, null);
            if (rc == AppModelErrorNoPackage || rc != ErrorInsufficientBuffer || length == 0) return null;
            var name = new StringBuilder((int)length);
            return GetCurrentPackageFamilyName(ref length, name) == 0 && name.Length > 0 ? name.ToString() : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}

/// <summary>How the app was installed.</summary>
public enum InstallChannel
{
    /// <summary>Run without a package (a plain copy or an installer).</summary>
    Unpackaged,

    /// <summary>Installed from the Store.</summary>
    Store,

    /// <summary>Installed from a package outside the Store.</summary>
    Sideload,
}

public static class InstallChannels
{
    /// <summary>The install channel of the running app (whose package family name is given; null
    /// without a package), from the signature of its package.</summary>
    public static InstallChannel Classify(string? familyName)
    {
        if (string.IsNullOrEmpty(familyName)) return InstallChannel.Unpackaged;
        try
        {
            return Windows.ApplicationModel.Package.Current.SignatureKind == Windows.ApplicationModel.PackageSignatureKind.Store
                ? InstallChannel.Store
                : InstallChannel.Sideload;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return InstallChannel.Sideload;
        }
    }
}

/// <summary>The app's Windows push (WNS) channel. Windows gives one only to a packaged app, so
/// <see cref="Current"/> is null without a package; the program then relies on its permanent
/// registration for incoming calls.</summary>
public sealed class EntraPushChannel
{
    private static EntraPushChannel? _current;
    private readonly object _lock = new();
    private Windows.Networking.PushNotifications.PushNotificationChannel? _channel;
    private Action<string>? _onRaw;
    private string? _uri;

    private EntraPushChannel() { }

    public static EntraPushChannel? Current =>
        WindowsAppPaths.Package().IsPackaged ? _current ??= new EntraPushChannel() : null;

    public string Provider => "wns";

    /// <summary>Raised with the new channel address when Windows hands out another one.</summary>
    public event Action<string>? ChannelChanged;

    /// <summary>Delivers the text of each raw push to <paramref name="onRaw"/>.</summary>
    public void Attach(Action<string> onRaw)
    {
        lock (_lock) _onRaw = onRaw;
        _ = TokenAsync();
    }

    public void Detach()
    {
        lock (_lock)
        {
            _onRaw = null;
            if (_channel != null) _channel.PushNotificationReceived -= OnPush;
        }
    }

    /// <summary>The channel address, opening the channel when needed; null when Windows gives none.</summary>
    public async Task<string?> TokenAsync(CancellationToken ct = default)
    {
        Windows.Networking.PushNotifications.PushNotificationChannel channel;
        try
        {
            channel = await Windows.Networking.PushNotifications.PushNotificationChannelManager
                .CreatePushNotificationChannelForApplicationAsync().AsTask(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
        {
            return null;
        }
        string? changed = null;
        lock (_lock)
        {
            if (!ReferenceEquals(_channel, channel))
            {
                if (_channel != null) _channel.PushNotificationReceived -= OnPush;
                _channel = channel;
                _channel.PushNotificationReceived += OnPush;
            }
            if (_uri != null && _uri != channel.Uri) changed = channel.Uri;
            _uri = channel.Uri;
        }
        if (changed != null) ChannelChanged?.Invoke(changed);
        return channel.Uri;
    }

    private void OnPush(Windows.Networking.PushNotifications.PushNotificationChannel sender,
        Windows.Networking.PushNotifications.PushNotificationReceivedEventArgs e)
    {
        if (e.NotificationType != Windows.Networking.PushNotifications.PushNotificationType.Raw) return;
        Action<string>? onRaw;
        lock (_lock) onRaw = _onRaw;
        if (onRaw == null) return;
        e.Cancel = true;
        onRaw(e.RawNotification.Content);
    }
}
