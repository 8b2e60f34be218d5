using System.IO;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Sessions;
using Garvora.Core.Config;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Peer;
using Garvora.Voip;
using Garvora.Voip.Cloud;
using Garvora.Voip.Rtc;
using Garvora.Voip.Windows;
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.Cache;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.DeskPhones;
using VelreVan.Device;
using VelreVan.Diag;
using VelreVan.Discovery;
using VelreVan.Intercom;
using VelreVan.LocalSip;
using VelreVan.Offline;
using VelreVan.P2p;
using VelreVan.Ring.Signals;
using VelreVan.Session;
using VelreVan.Settings;
using VelreVan.UiModel;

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
public sealed partial class PhoneHost : IDisposable
{
    private readonly FileSecretStore _secrets;
    private readonly ContourSessions _contours;
    private readonly CallReporter _reports;
    private nint _rtcParent;
    private SipUserAgent? _ua;
    private PhoneUiRole _role = PhoneUiRole.Unknown;
    private DiscoveryCredential? _heldCredential;
    private readonly Func<BrandCtx, PhoneApi> _brandApi;
    private Action<Action> _engineUi = run => run();
    private readonly CancellationTokenSource _life = new();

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
        _sipLog = new FileCoreLog(Path.Combine(layout.Logs, "sip-trace.log"));
        var http = new GarvoraHttpClient();
        _secrets = new FileSecretStore(Path.Combine(layout.Root, "secrets"));
        _contours = new ContourSessions(http, _secrets);
        Auth = new AuthServices(_contours, http);
        // The API root is the signed-in brand's, from the brand settings.
        Api = new PhoneApi(http, () => Auth.Sessions.Brand.ApiBase, IdTokenAsync);
        _brandApi = ctx => new PhoneApi(http, () => ctx.ApiBase, async ct => await ctx.TokenAsync(false, ct));
        PbxManage = new PbxManageApi(http, () => Auth.Sessions.Brand.ApiBase, IdTokenAsync, PbxManageApi.AppFor(Program.Version));
        Prefs = new PhonePrefs(Path.Combine(layout.Root, PhonePrefs.FileName));
        Pa = new PaLocalProfile(new FilePaProfileStore(Path.Combine(layout.Root, "pa-profile.json")));
        // A cached copy of PBX data is read only under the grant the PA lease gives.
        Cache = new PhoneCache(new FilePhoneCacheStore(Path.Combine(layout.Root, "cache")), copyAllowed: Pa.Allows);
        Connector = new PhoneDeviceConnector(Api, new PhoneDeviceStore(_secrets), log: m => Log.Info("device", m),
            profile: Pa, circuit: Circuit, apiFor: BrandApi);
        Person = new PersonSession(new PersonStore(Path.Combine(layout.Root, PersonStore.FileName)), new PersonPorts(
            Line: () => Connector.Account is { } a ? (a.OwnerId, a.LocationId, Connector.DeviceId) : null,
            // A line of another brand is disconnected through that brand's API, as the connector does.
            Disconnect: async (p, ct) => (await ((Connector.Lines.FirstOrDefault(a => a.OwnerId == p.OwnerId && a.LocationId == p.LocationId)?.Brand is { } b
                ? BrandApi(b) : null) ?? Api).DeviceDisconnectAsync(p.OwnerId, p.LocationId, p.DeviceId,
                PhoneApi.NewRequestId(), ct)).Ok,
            DropLine: () => { Engine?.HangupAll(); Connector.Forget(); if (Engine is { } e) _engineUi(e.Register); },
            Personal: sub =>
            [
                WipeStep.Sync("prefs", () => Prefs.ForgetPersonal(sub)),
                WipeStep.Sync("cache", Cache.Clear),
                WipeStep.Sync("calllog", Calllog.Clear),
                WipeStep.Sync("ops", Ops.Clear),
                new WipeStep("push", () => DropPush?.Invoke() ?? Task.CompletedTask),
            ],
            Lines: () => Connector.Lines.Select(a => (a.OwnerId, a.LocationId, Connector.DeviceId)).ToList()),
            m => Log.Info("person", m));
        BrandHub = new BrandHub(_contours, _brandApi,
            Path.Combine(layout.Root, "brands.json"), m => Log.Info("brands", m));
        Calllog = new PbxCalllogPush(new JsonFilePbxCalllogStore(Path.Combine(layout.Root, "calllog")),
            () => Sub is { } sub && Connector.Account is { } a
                ? new PbxCalllogBinding(sub, a.OwnerId, a.LocationId, a.Transport.Calllog?.Push ?? false, a.Brand)
                : null,
            log: m => Log.Info("calllog", m));
        PaData = new PaDataHub(
            () => Sub is { } sub && Connector.Account is { } a
                ? new PaDataScope(sub, a.OwnerId, a.LocationId, PhoneDeviceConnector.BindingOf(a))
                : null,
            Pa, Cache, Calllog, log: m => Log.Info("pa", m));
        Ops = new PaOpsEngine(() => Sub is { } sub && Connector.Account is { } a ? sub + "|" + PhoneDeviceConnector.LineKey(a) : null,
            new ApiPaOpsCloud(this), new FilePaOpsStore(Path.Combine(layout.Root, "pa-ops.json")), log: m => Log.Info("pa-ops", m));
        Actions = new PhoneActions(send => new OfflineQueue(new JsonFilePendingStore(Path.Combine(layout.Root, "outbox.json")), send),
            Api, () => Sub);
        Availability = new AvailabilityQueue(async i =>
        {
            if (i.Kind == AvailabilityKind.Dnd) await Api.SetMyDndAsync(i.OwnerId, i.LocationId, i.On);
            else await Api.SetMyPauseAsync(i.OwnerId, i.LocationId, i.On);
        });
        Claims = new FreePhoneClaims((r, ct) => Api.MyDeskPhoneClaimAsync(r, ct),
            call => Engine?.PlaceOf(call.Id) is { } place && Connector.Find(place) is { } a ? (a.OwnerId, a.LocationId) : null);
        Local = new LocalSipHub(new LocalLineStore(layout.Root, new LocalLineSecrets(_secrets, "secret", persistent: true)),
            _ => new SipUserAgent(new StartedMedia(this), m => Log.Info("sip-local", m)), m => Log.Info("sip-local", m));
        Intercom = new IntercomHub(Api, IntercomPlaceAsync, () => Media, IntercomTokenAsync,
            new SecretStoreIntercomSecrets(_secrets), m => Log.Info("icom", m));
        Talk = new TalkHub(Api, IntercomPlaceAsync, () => Media, IdTokenAsync, log: m => Log.Info("talk", m));
        Solo = new SoloHub(Api, IntercomPlaceAsync, () => Media,
            () => new SoloDeviceChoice(Prefs.AudioInput, Prefs.AudioOutput, Prefs.SoloGuestInput, Prefs.SoloGuestOutput),
            () => Prefs.Language, m => Log.Info("solo", m));
        Rings = new RingSignals(Api, Path.Combine(layout.Root, "rings"), () => Connector.Account, () => Prefs.Language,
            () => Prefs.PbxRingSignals, m => Log.Info("rings", m));
        Rings.LoadFromDisk();
        var outboxPath = Path.Combine(layout.Root, "call-reports.json");
        _reports = new CallReporter(
            new CallReportOutbox(() => File.Exists(outboxPath) ? File.ReadAllText(outboxPath) : null,
                json => File.WriteAllText(outboxPath, json)),
            (body, ct) => Api.DeviceCallReportAsync(body, ct),
            rk => Connector.Lines.FirstOrDefault(a => a.ConnectionId == rk) is { } a
                ? new CallReportBinding(a.OwnerId, a.LocationId, Connector.DeviceId, a.ConnectionId)
                : null,
            async ct => Connector.Account is { } a
                ? (await Api.DeviceStatusDatedAsync(a.OwnerId, a.LocationId, Connector.DeviceId, ct)).ServerDate
                : null,
            () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            () => Environment.TickCount64,
            m => Log.Info("report", m));
        // A pass that could not send asks for another one later.
        _reports.RetryRequested += ms => _ = Task.Delay(TimeSpan.FromMilliseconds(ms), _life.Token)
            .ContinueWith(t => t.IsCompletedSuccessfully ? FlushCallReportsAsync() : Task.CompletedTask).Unwrap();
        Peer = new PeerHub(new PeerHubOptions
        {
            Dir = Path.Combine(layout.Root, "p2p"),
            Secrets = () => _secrets,
            // The node starts only after EnablePeerAsync has the media page running.
            Media = () => new RtcPeerMediaFactory(Media ?? throw new InvalidOperationException("media not started")),
            DefaultName = () => Environment.MachineName,
            Log = m => Log.Info("p2p", m),
        });
        View = PhoneUiPrefs.Initial(_role);
    }

    public PhoneDataLayout Layout { get; }

    public ICoreLog Log { get; }

    private readonly ICoreLog _sipLog;

    /// <summary>Whether the SIP agents' frames have been traced to sip-trace.log, the second log of the support report.</summary>
    public bool SipTrace => File.Exists(Path.Combine(Layout.Logs, "sip-trace.log"));

    /// <summary>The sign-in sessions and the brand's storage.</summary>
    public AuthServices Auth { get; }

    public WakeTraces WakeTraces { get; } = new();

    /// <summary>The cloud API of the phone.</summary>
    public PhoneApi Api { get; }

    /// <summary>The PBX manage plane of the cloud API.</summary>
    public PbxManageApi PbxManage { get; }

    /// <summary>The settings of this PC, in the data folder.</summary>
    public PhonePrefs Prefs { get; }

    /// <summary>This device's PA binding and lease, kept across starts.</summary>
    public PaLocalProfile Pa { get; }

    /// <summary>Whether the cloud is reachable, for the PA's offline mode.</summary>
    public PaCloudCircuit Circuit { get; } = new();

    /// <summary>Cached directory, log and reference data under the data folder.</summary>
    public PhoneCache Cache { get; }

    /// <summary>This PC's places (lines) at the PBX.</summary>
    public PhoneDeviceConnector Connector { get; }

    /// <summary>The signed-in person's traces on this PC: arrival, sign-out and revocation.</summary>
    public PersonSession Person { get; }

    /// <summary>The brands (contours) of the same login, found by discovery.</summary>
    public BrandHub BrandHub { get; }

    /// <summary>The PBX call log pushed over the phone line.</summary>
    public PbxCalllogPush Calllog { get; }

    /// <summary>The PA data of the active place: directory, state, callers.</summary>
    public PaDataHub PaData { get; }

    /// <summary>Availability operations through the PA with the cloud as fallback.</summary>
    public PaOpsEngine Ops { get; }

    /// <summary>The PA phone channel the board, monitor and coach use.</summary>
    public PaPhoneChannel PaChannel { get; } = new();

    /// <summary>Actions waiting for the network (call-backs, saved connections, callers), played back in order.</summary>
    public PhoneActions Actions { get; }

    /// <summary>Pause and Do Not Disturb toggled while offline, played back once the network is back.</summary>
    public AvailabilityQueue Availability { get; }

    /// <summary>Claims of a free desk phone for a ringing call.</summary>
    public FreePhoneClaims Claims { get; }

    /// <summary>The PBX ring signals of this PC's places, cached under the data folder.</summary>
    public RingSignals Rings { get; }

    /// <summary>The SIP lines the user enters for servers of their own.</summary>
    public LocalSipHub Local { get; }

    /// <summary>The intercom of the active place.</summary>
    public IntercomHub? Intercom { get; }

    /// <summary>Where this PC's intercom stand keeps its place, lock and sound, in the host's secret store.</summary>
    public KioskStore Kiosks => new(_secrets);

    /// <summary>The intercom rooms of the active place.</summary>
    public TalkHub? Talk { get; }

    /// <summary>The stand-alone intercom with a second speaker.</summary>
    public SoloHub? Solo { get; }

    /// <summary>The WebRTC media of the hidden WebView2 page; null until a window hands in its parent.</summary>
    public RtcMediaFactory? Media { get; private set; }

    /// <summary>The call engine; null until a window starts it.</summary>
    public PhoneEngine? Engine { get; private set; }

    /// <summary>The cloud line of the engine, over the media page; null before the signed-in engine starts.</summary>
    public CloudLine? Cloud => Engine?.Cloud;

    /// <summary>Calls between the user's own devices.</summary>
    public PeerHub Peer { get; }

    /// <summary>What the windows show, for the signed-in person.</summary>
    public PhoneUiPrefs View { get; private set; }

    /// <summary><see cref="View"/> changed.</summary>
    public event Action? ViewChanged;

    /// <summary>The main session was revoked or erased on the contour's side; the argument is whose it was.</summary>
    public event Action<string>? SessionRevoked;

    /// <summary>The signed-in person's subject, known after <see cref="CurrentSubAsync"/>; null when nobody is.</summary>
    public string? Sub { get; private set; }

    /// <summary>Whether the window shows a signed-in phone (set by the window).</summary>
    public bool SignedIn { get; set; }

    /// <summary>The brand of the main session (the default brand before sign-in).</summary>
    public string MainBrand => Auth.Sessions.Brand.Domain;

    /// <summary>Whether the places of this login come from more than one brand.</summary>
    public bool MultiBrand => BrandHub.MultiBrand(Connector.Lines.Select(a => a.Brand ?? ""));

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

    // ── the view ──

    /// <summary>Sets and keeps the view of the signed-in person.</summary>
    public void SetView(PhoneUiPrefs view)
    {
        View = view;
        if (Sub is { } sub) Prefs.SaveView(sub, view);
        ViewChanged?.Invoke();
    }

    /// <summary>The view kept on this PC for the signed-in person, under the role last known.</summary>
    public void LoadViewLocal()
    {
        if (Sub is not { } sub) return;
        View = Prefs.View(sub, _role);
        ViewChanged?.Invoke();
    }

    /// <summary>The role from the cloud, and the view under it.</summary>
    public async Task LoadViewAsync()
    {
        _role = PhoneRoles.RoleOf(await Api.StaffMeAsync());
        LoadViewLocal();
    }

    // ── brands and places ──

    /// <summary>Looks for the brands of this login; a password given is held for a second pass after a consent.</summary>
    public async Task StartBrandsAsync(DiscoveryCredential? credential = null)
    {
        if (credential != null) _heldCredential = credential;
        var state = await BrandHub.RunAsync(_heldCredential);
        if (BrandHub.ConsentQuestion() == null) _heldCredential = null;
        Log.Info("brands", "поиск: " + state.All.Count);
    }

    /// <summary>Forgets the password held for the consent question.</summary>
    public void DropHeldCredential() => _heldCredential = null;

    /// <summary>Disconnects a brand: its session and its places on this PC.</summary>
    public async Task DisconnectBrandAsync(string brand)
    {
        foreach (var a in Connector.Lines.Where(a => BrandOfPlace(a.OwnerId, a.LocationId) == brand).ToList())
            await Connector.DisconnectAsync(PhoneDeviceConnector.LineKey(a));
        await BrandHub.DisconnectBrandAsync(brand);
    }

    /// <summary>The brand a place of this PC belongs to; null when the place is not connected here.</summary>
    public string? BrandOfPlace(string ownerId, string locationId) =>
        Connector.Lines.FirstOrDefault(a => a.OwnerId == ownerId && a.LocationId == locationId) is { } a
            ? string.IsNullOrEmpty(a.Brand) ? BrandHub.MainBrand ?? MainBrand : a.Brand
            : null;

    /// <summary>The owner to name in a request when it is not the signed-in account's own; else null.</summary>
    public string? ForeignOwner(string ownerId, string? locationId = null)
    {
        var token = Auth.Sessions.LastKnownIdToken;
        var own = token == null ? null : Jwt.Claim(token, "custom:ownerId") ?? Jwt.Claim(token, "sub");
        return own == null || own == ownerId ? null : ownerId;
    }

    /// <summary>The brand line shown with a call when the places come from more than one brand.</summary>
    public string? CallBrandLine(PhoneCallView call)
    {
        if (!MultiBrand || Engine?.PlaceOf(call.Id) is not { } place || Connector.Find(place) is not { } a) return null;
        return BrandOfPlace(a.OwnerId, a.LocationId);
    }

    /// <summary>The places this PC may connect to, of the main brand and of the others found.</summary>
    public async Task<PhonePlacesResult?> PlacesAsync()
    {
        var client = new PhoneSsClient(PhoneSsClient.WindowsChannel, Program.Version, Prefs.Language);
        var main = await Api.PhonePlacesAsync(Connector.DeviceId, client);
        if (main == null) return null;
        var others = await BrandHub.OtherPlacesAsync(Connector.DeviceId, client);
        return main with
        {
            Places = [.. main.Places, .. others.SelectMany(b => b.Value.Select(p => p with { Brand = b.Key }))],
        };
    }

    /// <summary>The locations of the signed-in account, for a server without the places list.</summary>
    public async Task<IReadOnlyList<PhoneLocation>> LocationsAsync()
    {
        var owner = await Auth.Sessions.CurrentOwnerIdAsync() ?? "";
        var sub = await CurrentSubAsync() ?? "";
        return await PhoneLocations.LoadAsync(owner, sub, async key =>
        {
            try { return await Auth.Storage.DownloadTextAsync(Auth.Sessions.Brand.DataBucket, key); }
            catch (System.Net.Http.HttpRequestException) { return null; }
        }, () => Api.StaffMeAsync());
    }

    /// <summary>Connects this PC to a place; <paramref name="asView"/> makes it the active one.</summary>
    public Task<ConnectOutcome> ConnectPlaceAsync(string ownerId, PhoneLocation location, string brand, string label, bool asView) =>
        Connector.ConnectAsync(ownerId, location, label, asView: asView, brand: brand.Length > 0 ? brand : null);

    /// <summary>The cloud API of another brand's places, built as BrandHub builds it; null for the main brand or an unknown one.</summary>
    public PhoneApi? BrandApi(string brand) =>
        brand != (BrandHub.MainBrand ?? MainBrand) && Brands.ByDomain(brand) is { } info
            ? _brandApi(BrandCtx.Of(info, (contour, force, ct) => _contours.IdTokenAsync(contour, force, ct)))
            : null;

    // ── calls ──

    /// <summary>Starts the media page under the window and the call engine over it.</summary>
    public async Task<PhoneEngine> StartEngineAsync(nint rtcParentHwnd, Action<Action> ui)
    {
        var media = await MediaAsync(rtcParentHwnd);
        var engine = StartSipEngine(ui);
        if (engine.Cloud == null)
        {
            // The cloud line follows the places of this PC: at once, then every ten minutes.
            var cloud = new CloudLine(media, IdTokenAsync, log: m => Log.Info("cloud", m));
            engine.AttachCloud(cloud);
            var service = new PhoneCloudLineService(Api, () => Connector.DeviceId, cloud, m => Log.Info("cloud", m));
            _ = service.RunAsync(async ct => await Api.PhonePlacesAsync(Connector.DeviceId,
                new PhoneSsClient(PhoneSsClient.WindowsChannel, Program.Version, Prefs.Language), ct), _life.Token);
        }
        return engine;
    }

    /// <summary>
    /// A SIP agent over the direct path and the cloud relay (a grant for the line's device account); both paths write
    /// every frame to the SIP trace.
    /// </summary>
    private SipUserAgent SipAgent(Func<PhoneDeviceAccount?> account)
    {
        Action<string> trace = m => _sipLog.Info("sip", m);
        var relay = new RelaySipConnector(new DeviceRelayGrants(Api, account, m => Log.Info("relay", m)),
            new ClientWebSocketRelaySockets());
        return new SipUserAgent(new StartedMedia(this), m => Log.Info("sip", m),
            connector: new TracingSipConnector(new SocketSipConnector(), trace), relay: new TracingRelayConnector(relay, trace));
    }

    /// <summary>The call engine; its calls take their media from the page once a window has started it.</summary>
    public PhoneEngine StartSipEngine(Action<Action> ui)
    {
        if (Engine is { } running) return running;
        var ua = _ua = SipAgent(() => Connector.Account);
        var (loadSwitches, saveSwitches) = Kept("signaling.json");
        var (loadMedia, saveMedia) = Kept("media.json");
        var (loadLink, saveLink) = Kept("pa-link.json");
        var engine = new PhoneEngine(ua, Connector, UserAgent, ui, m => Log.Info("engine", m),
            signaling: new PhoneSignalingOptions { LoadSwitches = loadSwitches, SaveSwitches = saveSwitches },
            calls: new PhoneCallOptions { Outbox = _reports.Outbox, Traces = WakeTraces, LoadMedia = loadMedia, SaveMedia = saveMedia },
            link: new PhoneLinkOptions(new PaLinkState(loadLink, saveLink, log: m => Log.Info("pa-link", m)), new ClientWebSocketPbxSockets()),
            lines: line => SipAgent(() => line));
        PaData.Attach(engine.Pa);
        Ops.Attach(engine.Pa);
        PaChannel.Attach(engine.PhoneSession, engine.Pa);
        _engineUi = ui;
        engine.MonitorTexts = SelfServe.SsText.T;
        Calllog.Sender = ua.SendPhoneRpc;
        engine.CalllogMessage += Calllog.OnEngineMessage;
        engine.PlaceCalllogMessage += (a, body) => Calllog.OnPlaceMessage(
            new PbxCalllogBinding(Sub ?? "", a.OwnerId, a.LocationId, a.Transport.Calllog?.Push ?? false, a.Brand), body);
        engine.CalllogRejected += Calllog.OnRejected;
        engine.RegisteredOnNewConnection += Calllog.OnFreshRegistration;
        // The wake push is registered for the connection: a new one uploads it again.
        engine.RegisteredOnNewConnection += () => _ = ResyncPush?.Invoke();
        Local.Attach(engine);
        engine.AttachPeer(Peer);
        return Engine = engine;
    }

    /// <summary>Starts the media page for the calls between own devices, and their node when they are on.</summary>
    public async Task StartPeerAsync(nint rtcParentHwnd, PhoneEngine engine)
    {
        try
        {
            await MediaAsync(rtcParentHwnd);
            if (Peer.Enabled) Peer.Start();
        }
        catch (Exception e) { Log.Warn("p2p", "старт: " + e.Message); }
    }

    /// <summary>A text kept in a file of the data folder: its reader (null while there is none) and its writer.</summary>
    private (Func<string?> Load, Action<string> Save) Kept(string name)
    {
        var path = Path.Combine(Layout.Root, name);
        return (() => File.Exists(path) ? File.ReadAllText(path) : null, text => File.WriteAllText(path, text));
    }

    /// <summary>Sends the reports of finished calls that wait in the outbox.</summary>
    public Task FlushCallReportsAsync() => _reports.FlushAsync();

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

    /// <summary>The place socket of a place: its brand's when the place belongs to another brand, else the main session's.</summary>
    public PlaceSocket SocketOf(string? ownerId, string locationId)
    {
        var brand = ownerId == null ? null : BrandOfPlace(ownerId, locationId);
        var ctx = brand != null && brand != (BrandHub.MainBrand ?? MainBrand) && Brands.ByDomain(brand) is { } info
            ? BrandCtx.Of(info, (contour, force, ct) => _contours.IdTokenAsync(contour, force, ct))
            : null;
        return PlaceSocket.Of(ctx, () => Auth.Sessions.WsUrl, IdTokenAsync, () => Auth.Sessions.Brand.AdminWebBase);
    }

    // ── the PA ──

    /// <summary>The active place's own PBX record (self.get) over the PA; null without a PA answer.</summary>
    public Task<JsonObject?> PaMyAsync() => PaPbxReads.MyAsync(PaData);

    // ── the intercom ──

    /// <summary>The intercom's place: the active place under the main brand.</summary>
    private Task<IntercomPlace?> IntercomPlaceAsync(CancellationToken ct)
    {
        var brand = Auth.Sessions.Brand;
        return Task.FromResult(Connector.Account is { } a
            ? new IntercomPlace(a.OwnerId, a.LocationId, Auth.Sessions.WsUrl, brand.Domain,
                brand.Circuit.ToString().ToLowerInvariant(), Connector.DeviceId, Prefs.Language)
            : null);
    }

    // ── the session ──

    /// <summary>The main session's id token; null when nobody is signed in. A session that ends under a signed-in
    /// person was revoked on the contour's side.</summary>
    private async Task<string?> IdTokenAsync(CancellationToken ct)
    {
        try { return await Auth.Sessions.CurrentIdTokenAsync(ct); }
        catch (UnauthorizedAccessException)
        {
            if (Sub is { } who && !await Auth.Sessions.IsSignedInAsync())
            {
                Sub = null;
                SessionRevoked?.Invoke(who);
            }
            return null;
        }
    }

    /// <summary>The main session's id token, for the intercom's own links; throws when nobody is signed in.</summary>
    public Task<string> IntercomTokenAsync(CancellationToken ct) => Auth.Sessions.CurrentIdTokenAsync(ct);

    /// <summary>Ends the main session: every line of this PC is disconnected and the person's traces wiped.</summary>
    public async Task SignOutAsync()
    {
        await Person.SignOutAsync(Sub);
        await Auth.Sessions.SignOutAsync();
        Sub = null;
    }

    public void Dispose()
    {
        _life.Cancel();
        Peer.Dispose();
        Intercom?.Dispose();
        Talk?.Dispose();
        Solo?.Dispose();
        Engine?.Dispose();
        Media?.Dispose();
    }

    /// <summary>The media page's factory, for a user agent created before the page runs.</summary>
    private sealed class StartedMedia(PhoneHost host) : IMediaFactory
    {
        public IMediaSession Create(IReadOnlyList<IceServer> iceServers, bool video, bool relayOnly, MediaCallbacks callbacks) =>
            (host.Media ?? throw new InvalidOperationException("media not started")).Create(iceServers, video, relayOnly, callbacks);
    }

    /// <summary>The availability operations' cloud path: the PA write of the active place.</summary>
    private sealed class ApiPaOpsCloud(PhoneHost host) : IPaOpsCloud
    {
        public Task<PhonePaAnswer> SendAsync(PaCloudCall call, PhonePaArgs pa, CancellationToken ct) =>
            host.Connector.Account is { } a
                ? host.Api.MyPaAsync(call.Path, a.OwnerId, a.LocationId, call.Body, pa, ct)
                : throw new InvalidOperationException("no place");
    }
}
