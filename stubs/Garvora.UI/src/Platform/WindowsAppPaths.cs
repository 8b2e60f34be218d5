// Stand-in for the maker's Windows platform kit (Garvora.Platform): the app's package identity, read
// from Windows (GetCurrentPackageFamilyName); an install without a package has none.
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

    /// <summary>Installed from a package outside the Store.</summary>
    Sideload,
}

public static class InstallChannels
{
    /// <summary>The install channel for a package family name (null without a package).</summary>
    public static InstallChannel Classify(string? familyName) =>
        string.IsNullOrEmpty(familyName) ? InstallChannel.Unpackaged : InstallChannel.Sideload;
}

/// <summary>The Windows push (WNS) channel of the app. It needs the Windows App SDK push
/// registration, which this stand-in does not have: <see cref="Current"/> is null, and the program
/// then relies on its permanent registration for incoming calls.</summary>
public sealed class EntraPushChannel
{
    private EntraPushChannel() { }

    public static EntraPushChannel? Current => null;

    public string Provider => "wns";

    public event Action<string>? ChannelChanged { add { } remove { } }

    public void Attach(Action<string> onRaw) { }

    public void Detach() { }

    public Task<string?> TokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);

}
