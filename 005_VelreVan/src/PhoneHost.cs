using System.IO;
using Garvora.Auth;
using Garvora.Auth.Sessions;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using VelreVan.Calls;

namespace VelreVan.Ui;

/// <summary>The app's data folder and its log folder.</summary>
public sealed record PhoneDataLayout(string Root, string Logs)
{
    /// <summary>%LOCALAPPDATA%\VelreVan, with the logs in its "logs" folder.</summary>
    public static PhoneDataLayout Default()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelreVan");
        return new PhoneDataLayout(root, Path.Combine(root, "logs"));
    }
}

/// <summary>
/// The phone's parts, created and joined once at start: the log, the sign-in sessions, the stores under
/// the app's data folder, and the hooks the windows set.
/// </summary>
public sealed class PhoneHost
{
    /// <summary>The SIP User-Agent, also shown in About.</summary>
    public static string UserAgent => "VelreVan/" + Program.Version;

    /// <summary>The social sign-in comes back as a link of the app's own protocol.</summary>
    public static class Social
    {
        public const string Scheme = PhoneCore.Protocol;
    }

    public PhoneHost() : this(PhoneDataLayout.Default()) { }

    public PhoneHost(PhoneDataLayout layout)
    {
        Layout = layout;
        Directory.CreateDirectory(layout.Root);
        Log = new FileCoreLog(Path.Combine(layout.Logs, "phone.log"));
        var http = new GarvoraHttpClient();
        Auth = new AuthServices(new ContourSessions(http, new FileSecretStore(Path.Combine(layout.Root, "secrets"))), http);
    }

    public PhoneDataLayout Layout { get; }

    public ICoreLog Log { get; }

    /// <summary>The sign-in sessions and the brand's storage.</summary>
    public AuthServices Auth { get; }

    public WakeTraces WakeTraces { get; } = new();

    /// <summary>The signed-in person's subject, known after <see cref="CurrentSubAsync"/>; null when nobody is.</summary>
    public string? Sub { get; private set; }

    /// <summary>Whether the window shows a signed-in phone (set by the window).</summary>
    public bool SignedIn { get; set; }

    /// <summary>The brand of the main session (the default brand before sign-in).</summary>
    public string MainBrand => Auth.Sessions.Brand.Domain;

    /// <summary>Runs an action on the UI thread (set by the window).</summary>
    public Action<Action> OnUi { get; set; } = run => run();

    /// <summary>Drops this device's push registration (set by the window).</summary>
    public Func<Task>? DropPush { get; set; }

    /// <summary>Uploads the push registration again (set by the window).</summary>
    public Func<Task>? ResyncPush { get; set; }

    /// <summary>Shows the sign-in screen (set by the window; may be called from any thread).</summary>
    public Action? RequestSignIn { get; set; }

    /// <summary>The main session's subject, or null when nobody is signed in or the token can't be had.</summary>
    public async Task<string?> CurrentSubAsync()
    {
        if (!await Auth.Sessions.IsSignedInAsync()) return Sub = null;
        try { Sub = Jwt.Claim(await Auth.Sessions.CurrentIdTokenAsync(), "sub"); }
        catch (UnauthorizedAccessException) { Sub = null; }
        return Sub;
    }

    /// <summary>Ends the main session.</summary>
    public async Task SignOutAsync()
    {
        await Auth.Sessions.SignOutAsync();
        Sub = null;
    }
}
