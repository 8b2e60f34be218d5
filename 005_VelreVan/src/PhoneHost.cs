using System.IO;
using Garvora.Auth;
using Garvora.Auth.Sessions;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Peer;
using Garvora.Voip.Rtc;
using Garvora.Voip.Windows;
using VelreVan.Api;
using VelreVan.Cache;
using VelreVan.Calls;
using VelreVan.Offline;
using VelreVan.P2p;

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
public sealed class PhoneHost : IDisposable
{
    private readonly FileSecretStore _secrets;
    private nint _rtcParent;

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
        _secrets = new FileSecretStore(Path.Combine(layout.Root, "secrets"));
        Auth = new AuthServices(new ContourSessions(http, _secrets), http);
        // The API root is the signed-in brand's, from the brand settings.
        Api = new PhoneApi(http, () => Auth.Sessions.Brand.ApiBase, IdTokenAsync);
        PbxManage = new PbxManageApi(http, () => Auth.Sessions.Brand.ApiBase, IdTokenAsync, PbxManageApi.AppFor(Program.Version));
        Pa = new PaLocalProfile(new FilePaProfileStore(Path.Combine(layout.Root, "pa-profile.json")));
        // A cached copy of PBX data is read only under the grant the PA lease gives.
        Cache = new PhoneCache(new FilePhoneCacheStore(Path.Combine(layout.Root, "cache")), copyAllowed: Pa.Allows);
        Peer = new PeerHub(new PeerHubOptions
        {
            Dir = Path.Combine(layout.Root, "p2p"),
            Secrets = () => _secrets,
            // The node starts only after EnablePeerAsync has the media page running.
            Media = () => new RtcPeerMediaFactory(Media ?? throw new InvalidOperationException("media not started")),
            DefaultName = () => Environment.MachineName,
            Log = m => Log.Info("p2p", m),
        });
    }

    public PhoneDataLayout Layout { get; }

    public ICoreLog Log { get; }

    /// <summary>The sign-in sessions and the brand's storage.</summary>
    public AuthServices Auth { get; }

    public WakeTraces WakeTraces { get; } = new();

    /// <summary>The cloud API of the phone.</summary>
    public PhoneApi Api { get; }

    /// <summary>The PBX manage plane of the cloud API.</summary>
    public PbxManageApi PbxManage { get; }

    /// <summary>This device's PA binding and lease, kept across starts.</summary>
    public PaLocalProfile Pa { get; }

    /// <summary>Whether the cloud is reachable, for the PA's offline mode.</summary>
    public PaCloudCircuit Circuit { get; } = new();

    /// <summary>Cached directory, log and reference data under the data folder.</summary>
    public PhoneCache Cache { get; }

    /// <summary>The WebRTC media of the hidden WebView2 page; null until a window hands in its parent.</summary>
    public RtcMediaFactory? Media { get; private set; }

    /// <summary>Calls between the user's own devices.</summary>
    public PeerHub Peer { get; }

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

    /// <summary>Starts the media page once, in a hidden WebView2 under <paramref name="rtcParentHwnd"/>.</summary>
    private async Task<RtcMediaFactory> MediaAsync(nint rtcParentHwnd)
    {
        _rtcParent = rtcParentHwnd;
        if (Media is { } media) return media;
        var rtc = await WebView2RtcHost.CreateAsync(rtcParentHwnd, Path.Combine(Layout.Root, "webview2"), m => Log.Info("rtc", m));
        return Media ??= new RtcMediaFactory(rtc, m => Log.Info("rtc", m));
    }

    /// <summary>Turns the calls between own devices on and starts their node; false when it could not start.</summary>
    public async Task<bool> EnablePeerAsync(nint rtcParentHwnd)
    {
        await MediaAsync(rtcParentHwnd);
        if (!Peer.Enabled) Peer.Update(s => s with { Enabled = true });
        else Peer.Start();
        return Peer.Enabled && !Peer.State.KeyError;
    }

    /// <summary>The same from a page, under the media parent the window handed in last.</summary>
    public Task<bool> EnablePeerFromUiAsync() => EnablePeerAsync(_rtcParent);

    /// <summary>The main session's id token; null when nobody is signed in.</summary>
    private async Task<string?> IdTokenAsync(CancellationToken ct)
    {
        try { return await Auth.Sessions.CurrentIdTokenAsync(ct); }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>The main session's id token, for the intercom's own links; throws when nobody is signed in.</summary>
    public Task<string> IntercomTokenAsync(CancellationToken ct) => Auth.Sessions.CurrentIdTokenAsync(ct);

    /// <summary>Ends the main session.</summary>
    public async Task SignOutAsync()
    {
        await Auth.Sessions.SignOutAsync();
        Sub = null;
    }

    public void Dispose()
    {
        Peer.Dispose();
        Media?.Dispose();
    }
}
