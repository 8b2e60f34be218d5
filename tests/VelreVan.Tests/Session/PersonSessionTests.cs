using System.Net;
using Garvora.Core.Platform;
using Garvora.Voip;
using Garvora.Voip.Rtp;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Offline;
using VelreVan.Session;
using VelreVan.Tests.Calls;

namespace VelreVan.Tests.Session;

/// <summary>Sign-out and a revoked session wipe the person's traces through PersonSession, wired to
/// PhoneDeviceConnector, PhoneApi and PhoneEngine as PhoneHost wires them, against a loopback cloud API and a
/// loopback SIP server.</summary>
public sealed class PersonSessionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("velrevan-person-").FullName;
    private readonly UdpPbx _pbx = new();
    private readonly LoopbackCloud _cloud;
    private readonly PhoneDeviceConnector _connector;
    private readonly SipUserAgent _ua;
    private readonly PhoneEngine _engine;
    /// <summary>The UI dispatcher the engine is created with.</summary>
    private readonly Action<Action> _ui = run => run();
    private readonly List<string?> _wiped = [];
    private bool _down;

    public PersonSessionTests()
    {
        _cloud = new LoopbackCloud((_, path, body) => path switch
        {
            "/sip/my-device/connect" => (200, "{\"connectionId\":\"c\",\"extension\":\"101\"," +
                "\"credentials\":{\"sipUsername\":\"u\",\"password\":\"pw\",\"credentialsVersion\":1,\"sipDomain\":\"pbx.test\"," +
                "\"registrarHost\":\"127.0.0.1\",\"port\":" + _pbx.Port + ",\"transport\":\"udp\"}}"),
            // The cloud cannot confirm the Depot line while it is down.
            "/sip/my-device/disconnect" => _down && body.Contains("loc2") ? (503, "") : (200, "{\"ok\":true}"),
            _ => (404, ""),
        });
        _connector = new PhoneDeviceConnector(_cloud.Api(), new PhoneDeviceStore(new FileSecretStore(Path.Combine(_dir, "secrets"))),
            profile: new PaLocalProfile(new FilePaProfileStore(Path.Combine(_dir, "pa-profile.json"))));
        _ua = new SipUserAgent(new RtpMediaFactory(() => new RtpMediaConfig { BindAddress = IPAddress.Loopback, AdvertisedHost = "127.0.0.1" },
            new RtpAudioHub(() => new SyntheticAudioPort(8000))));
        _engine = new PhoneEngine(_ua, _connector, "VelreVan-test", _ui);
    }

    /// <summary>PersonSession with the ports PhoneHost gives it; the personal steps record whose traces they wipe.</summary>
    private PersonSession Person()
    {
        var api = _cloud.Api();
        return new PersonSession(new PersonStore(Path.Combine(_dir, PersonStore.FileName)), new PersonPorts(
            Line: () => _connector.Account is { } a ? (a.OwnerId, a.LocationId, _connector.DeviceId) : null,
            Disconnect: async (p, ct) => (await api.DeviceDisconnectAsync(p.OwnerId, p.LocationId, p.DeviceId,
                PhoneApi.NewRequestId(), ct)).Ok,
            DropLine: () => { _engine.HangupAll(); _connector.Forget(); _ui(_engine.Register); },
            Personal: sub =>
            [
                WipeStep.Sync("cache", () => throw new IOException("locked")),
                WipeStep.Sync("prefs", () => _wiped.Add(sub)),
            ],
            Lines: () => _connector.Lines.Select(a => (a.OwnerId, a.LocationId, _connector.DeviceId)).ToList()));
    }

    private async Task ConnectTwoPlaces()
    {
        await _connector.ConnectAsync("own", new PhoneLocation("loc1", "Shop"), "💻 PC");
        await _connector.ConnectAsync("own", new PhoneLocation("loc2", "Depot"), "💻 PC", asView: false);
    }

    private int Disconnects => _cloud.Paths().Count(p => p == "/sip/my-device/disconnect");

    /// <summary>The engine registers the active place's line at the SIP server.</summary>
    private async Task RegisterAsync()
    {
        _engine.Start();
        var reg = await _pbx.NextAsync(m => m.Method == "REGISTER");
        await _pbx.ReplyAsync(reg, 200, "OK", r => r.Add("Contact", reg.Header("Contact")! + ";expires=300"));
        await WaitAsync(() => _engine.Line.Registered);
    }

    /// <summary>The SIP server sees the line taken off (REGISTER with Expires: 0).</summary>
    private async Task UnregisteredAsync()
    {
        var unreg = await _pbx.NextAsync(m => m.Method == "REGISTER" && m.Header("Expires") == "0");
        await _pbx.ReplyAsync(unreg, 200, "OK");
        Assert.False(_engine.Line.Registered);
    }

    private static async Task WaitAsync(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task Sign_out_disconnects_every_line_wipes_the_person_and_sends_an_unconfirmed_line_at_the_next_sign_in()
    {
        await ConnectTwoPlaces();
        await RegisterAsync();
        _down = true;
        var person = Person();
        Assert.IsType<PersonChange.Adopt>(await person.EnterAsync("ann", restoring: false));

        Assert.Equal(1, await person.SignOutAsync("ann"));
        Assert.Equal(2, Disconnects);
        Assert.Empty(_connector.Lines);
        // A failing step does not stop the others.
        Assert.Equal(["ann"], _wiped);
        Assert.Null(person.Store.Marker);
        Assert.Equal(("ann", "loc2"), (person.Store.Pending.Single().Sub, person.Store.Pending.Single().LocationId));
        // The line is taken off the SIP server.
        await UnregisteredAsync();

        // The same person signs in again once the cloud is back: the deferred disconnect goes first.
        _down = false;
        Assert.Equal(1, await person.FlushPendingAsync("ann"));
        Assert.Empty(person.Store.Pending);
    }

    [Fact]
    public async Task A_revoked_session_wipes_locally_and_another_person_never_ends_its_lines()
    {
        await ConnectTwoPlaces();
        await RegisterAsync();
        var person = Person();
        await person.EnterAsync("ann", restoring: false);

        // Revoked on the cloud side: nothing is sent now, the holder's lines are queued and dropped.
        await person.RevokedAsync(null);
        Assert.Equal(0, Disconnects);
        Assert.Empty(_connector.Lines);
        Assert.Equal(["ann"], _wiped);
        Assert.Equal(["ann", "ann"], person.Store.Pending.Select(p => p.Sub));
        await UnregisteredAsync();

        // Bob signs in next: the leftovers are not his to adopt, and Ann's queued lines stay hers.
        Assert.Equal(new PersonChange.Wipe(null), await person.EnterAsync("bob", restoring: false));
        Assert.Equal(0, await person.FlushPendingAsync("bob"));
        Assert.Equal(0, Disconnects);
        Assert.Equal(2, await person.FlushPendingAsync("ann"));
    }

    [Fact]
    public async Task A_wipe_step_that_times_out_does_not_stop_the_steps_after_it()
    {
        var failed = await PersonSession.RunAsync(
        [
            new WipeStep("push", async () =>
            {
                using var timeout = new CancellationTokenSource(1);
                await Task.Delay(Timeout.Infinite, timeout.Token);
            }),
            WipeStep.Sync("prefs", () => _wiped.Add("ann")),
        ]);

        Assert.Equal(["push"], failed);
        Assert.Equal(["ann"], _wiped);
    }

    public void Dispose()
    {
        _engine.Dispose();
        _ua.Dispose();
        _pbx.Dispose();
        _cloud.Dispose();
        Directory.Delete(_dir, true);
    }
}
