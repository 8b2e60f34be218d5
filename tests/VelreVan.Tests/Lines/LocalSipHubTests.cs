using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Voip;
using Garvora.Voip.Local;
using Garvora.Voip.Rtp;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.LocalSip;
using VelreVan.Tests.Calls;

namespace VelreVan.Tests.Lines;

/// <summary>Own SIP lines as PhoneHost joins them: a LocalSipHub over the line store and the secret store, attached to a
/// PhoneEngine with no company place (SIP-only mode); the line registers at a SIP server on 127.0.0.1 that the test answers.</summary>
public sealed class LocalSipHubTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("velrevan-lines-").FullName;
    private readonly UdpClient _sip = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly RtpMediaFactory _media = new(() => new RtpMediaConfig { BindAddress = IPAddress.Loopback, AdvertisedHost = "127.0.0.1" },
        new RtpAudioHub(() => new SyntheticAudioPort(8000)));
    private readonly List<SipUserAgent> _agents = [];
    private readonly LocalSipHub _hub;
    private readonly PhoneEngine _engine;

    public LocalSipHubTests()
    {
        var secrets = new FileSecretStore(_dir);
        _hub = new LocalSipHub(new LocalLineStore(_dir, new LocalLineSecrets(secrets, "secret", persistent: true)), _ => Agent());
        var api = new PhoneApi(new GarvoraHttpClient(), () => "http://127.0.0.1:9", _ => Task.FromResult<string?>(null));
        _engine = new PhoneEngine(Agent(), new PhoneDeviceConnector(api, new PhoneDeviceStore(secrets)), "VelreVan-test");
    }

    private SipUserAgent Agent()
    {
        var ua = new SipUserAgent(_media);
        lock (_agents) _agents.Add(ua);
        return ua;
    }

    private int Port => ((IPEndPoint)_sip.Client.LocalEndPoint!).Port;

    /// <summary>A line from the UDP preset with the user's server, saved with a password: it registers and becomes the default line.</summary>
    [Fact]
    public async Task PresetLineRegistersAtItsServerAndBecomesTheDefault()
    {
        var line = ProviderPresets.Apply(LocalLineStore.NewLine() with { Domain = "127.0.0.1", Username = "alice" },
            ProviderPresets.Find("generic-udp")!) with { Port = Port };
        Assert.Equal(("udp", "generic-udp", "127.0.0.1", "alice"), (line.Transport, line.PresetId, line.Domain, line.Username));
        line = _hub.Store.Save(line, "pw");
        Assert.Null(_hub.DefaultLine);

        _hub.Attach(_engine);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        SipMessage reg;
        IPEndPoint from;
        do
        {
            var d = await _sip.ReceiveAsync(cts.Token);
            (from, reg) = (d.RemoteEndPoint, SipMessage.Parse(Encoding.UTF8.GetString(d.Buffer)));
        } while (reg.Method != "REGISTER");
        Assert.Contains("sip:alice@127.0.0.1", reg.Header("To"));
        var ok = SipMessage.Response(200, "OK");
        foreach (var v in reg.HeaderAll("Via")) ok.Add("Via", v);
        ok.Add("From", reg.Header("From")!).Add("To", reg.Header("To") + ";tag=srv").Add("Call-ID", reg.CallId!)
            .Add("CSeq", reg.Header("CSeq")!).Add("Contact", reg.Header("Contact") + ";expires=300");
        await _sip.SendAsync(ok.Encode(), from);

        while (_hub.DefaultLine?.Id != line.Id) await Task.Delay(20, cts.Token);
        Assert.Equal(LocalLineStatus.Registered, _engine.LocalLineState(line.Id)!.Status);
    }

    /// <summary>A line saved without a password waits for one and sends nothing; a port the schema refuses is not stored.</summary>
    [Fact]
    public async Task LineWithoutPasswordSendsNothingAndABadPortIsNotStored()
    {
        var line = _hub.Store.Save(LocalLineStore.NewLine() with { Domain = "127.0.0.1", Username = "bob", Port = Port, Transport = "udp" });
        _hub.Attach(_engine);
        Assert.Equal(LocalLineStatus.NeedPassword, Assert.Single(_hub.States).Status);
        Assert.Null(_hub.DefaultLine);
        _sip.Client.ReceiveTimeout = 300;
        using var quiet = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await _sip.ReceiveAsync(quiet.Token));

        var bad = Assert.Throws<LocalLineFormatException>(() => _hub.Store.Save(LocalLineStore.NewLine() with { Domain = "x", Username = "y", Port = -1 }));
        Assert.EndsWith("$.port", bad.Code);
        Assert.Equal([line.Id], _hub.Store.List().Select(l => l.Id));
    }

    /// <summary>A save the schema refuses leaves the line's stored password as it was.</summary>
    [Fact]
    public void ARefusedSaveKeepsTheStoredPassword()
    {
        var line = _hub.Store.Save(LocalLineStore.NewLine() with { Domain = "127.0.0.1", Username = "alice" }, "pw");
        Assert.Throws<LocalLineFormatException>(() => _hub.Store.Save(line with { Port = -1 }, "new"));
        Assert.Equal("pw", _hub.Store.Secrets.Read(_hub.Store.Find(line.Id)!));
    }

    /// <summary>With no company place, a call placed on an own line goes out on it as an INVITE; one placed on no line is refused.</summary>
    [Fact]
    public async Task OwnLineDialsWithoutACompanyPlace()
    {
        using var pbx = new UdpPbx();
        var line = _hub.Store.Save(LocalLineStore.NewLine() with { Domain = "127.0.0.1", Username = "alice", Port = pbx.Port, Transport = "udp" }, "pw");
        _hub.Attach(_engine);
        var reg = await pbx.NextAsync(m => m.Method == "REGISTER");
        await pbx.ReplyAsync(reg, 200, "OK", r => r.Add("Contact", reg.Header("Contact")! + ";expires=300"));

        Assert.Null(_engine.Dial("303"));
        var id = _engine.Dial("303", null, null, null, line.Id);
        Assert.NotNull(id);
        var invite = await pbx.NextAsync(m => m.Method == "INVITE");
        Assert.StartsWith("sip:303@127.0.0.1", invite.RequestUri);
        Assert.Equal(id, invite.CallId);
    }

    public void Dispose()
    {
        _engine.Dispose();
        lock (_agents) foreach (var ua in _agents) ua.Dispose();
        _sip.Dispose();
        Directory.Delete(_dir, true);
    }
}
