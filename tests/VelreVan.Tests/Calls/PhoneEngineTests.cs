using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Voip;
using Garvora.Voip.Rtp;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Device;

namespace VelreVan.Tests.Calls;

/// <summary>PhoneEngine joined as the program joins it: the stored device account, the connector and a
/// SipUserAgent with the RTP media factory, registering and calling a SIP server on 127.0.0.1 that the test answers.</summary>
public sealed class PhoneEngineTests : IAsyncDisposable
{
    /// <summary>
    /// This is the answer SDP: PCMU on loopback port 40002.
    /// </summary>
    private const string Sdp = "v=0\r\no=- 2 2 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 40002 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n";
    private readonly UdpPbx _pbx = new();
    /// <summary>
    /// Each test gets its own directory for the stored account, and DisposeAsync deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("velrevan-engine-").FullName;
    private readonly SipUserAgent _ua;
    private readonly PhoneEngine _engine;

    public PhoneEngineTests()
    {
        var store = new PhoneDeviceStore(new FileSecretStore(_dir));
        store.Save(new PhoneDeviceAccount("owner-1", "loc-1", "Office", store.DeviceId(), "conn-1", "101", "Alice",
            new PhoneSipCredentials("alice", "secret", 1, "pbx.test", "127.0.0.1", "pbx", _pbx.Port, "udp"),
            new PhoneDeviceTransport([], 0, null!, null, false)));
        var api = new PhoneApi(new GarvoraHttpClient(), () => "http://127.0.0.1:9", _ => Task.FromResult<string?>(null));
        // A synthetic 8000 Hz audio port stands in for a sound device.
        var media = new RtpMediaFactory(() => new RtpMediaConfig { BindAddress = IPAddress.Loopback, AdvertisedHost = "127.0.0.1" },
            new RtpAudioHub(() => new SyntheticAudioPort(8000)));
        _ua = new SipUserAgent(media);
        _engine = new PhoneEngine(_ua, new PhoneDeviceConnector(api, store), "VelreVan-test");
    }

    /// <summary>Registers, dials "bob" and waits until the engine shows the call talking.</summary>
    private async Task<(string Id, SipMessage Invite)> TalkingCallAsync()
    {
        _engine.Start();
        var reg = await _pbx.NextAsync();
        Assert.Equal("REGISTER", reg.Method);
        // The registrar echoes the Contact with expires=300, and the engine shows Registered only
        // after this 200.
        await _pbx.ReplyAsync(reg, 200, "OK", r => r.Add("Contact", reg.Header("Contact")! + ";expires=300"));
        await WaitAsync(() => _engine.Line.Registered);

        var id = _engine.Dial("bob", "Bob");
        Assert.NotNull(id);
        var invite = await _pbx.NextAsync();
        Assert.Equal("INVITE", invite.Method);
        Assert.StartsWith("sip:bob@", invite.RequestUri);
        await _pbx.ReplyAsync(invite, 180, "Ringing");
        await _pbx.ReplyAsync(invite, 200, "OK", r => r.Add("Contact", "<sip:bob@127.0.0.1:" + _pbx.Port + ">").SetBody("application/sdp", Sdp));
        // The 200 to the INVITE must be ACKed before the test waits for the talking state.
        Assert.Equal("ACK", (await _pbx.NextAsync()).Method);
        await WaitAsync(() => _engine.Calls.Any(c => c.Id == id && c.IsTalking));
        return (id!, invite);
    }

    [Fact]
    public async Task DialledCallConnectsAndHangsUpWithBye()
    {
        var (id, _) = await TalkingCallAsync();

        _engine.Hangup(id);
        var bye = await _pbx.NextAsync();
        Assert.Equal("BYE", bye.Method);
        await _pbx.ReplyAsync(bye, 200, "OK");
        await WaitAsync(() => _engine.Calls.All(c => c.Id != id));
        // An ended call leaves Calls and shows up in Recent.
        Assert.Contains(_engine.Recent, c => c.Id == id);
    }

    [Fact]
    public async Task BlindTransferRefersAndEndsOurLegWhenTheTargetAnswers()
    {
        var (id, invite) = await TalkingCallAsync();
        var progress = new List<int>();
        // The handler can run off the test thread, so the list is locked here and wherever it is
        // read.
        _engine.TransferProgress += (call, code) => { lock (progress) if (call == id) progress.Add(code); };

        Assert.True(_engine.TransferBlind(id, "carol"));
        var refer = await _pbx.NextAsync();
        Assert.Equal("REFER", refer.Method);
        Assert.Contains("sip:carol@", refer.Header("Refer-To"));
        await _pbx.ReplyAsync(refer, 202, "Accepted");

        // The NOTIFY comes from the PBX inside the call's dialog: To and From are swapped from the
        // INVITE, the Call-ID is the same, and it is sent to our Contact URI. The sipfrag "200 OK"
        // reports that the target answered.
        var notify = SipMessage.Request("NOTIFY", NameAddrUri(invite.Header("Contact")!))
            .Add("Via", "SIP/2.0/UDP 127.0.0.1:" + _pbx.Port + ";branch=z9hG4bKnotify1")
            .Add("From", invite.Header("To") + ";tag=pbx1").Add("To", invite.Header("From")!)
            .Add("Call-ID", invite.CallId!).Add("CSeq", "1 NOTIFY").Add("Event", "refer")
            .Add("Subscription-State", "terminated;reason=noresource")
            .SetBody("message/sipfrag", "SIP/2.0 200 OK\r\n");
        await _pbx.SendAsync(notify);

        // The engine answers the NOTIFY first and only then ends our leg with BYE.
        Assert.Equal(200, (await _pbx.NextAsync()).StatusCode);
        Assert.Equal("BYE", (await _pbx.NextAsync()).Method);
        // Progress reports 202 from the REFER answer, then 200 from the sipfrag.
        await WaitAsync(() => { lock (progress) return progress.SequenceEqual([202, 200]); });
    }

    private static string NameAddrUri(string contact) => contact.Split('<', '>')[1];

    private static async Task WaitAsync(Func<bool> done)
    {
        // Polling every 20 ms, with a 10 s limit, so a missed state fails the test instead of
        // hanging it.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The engine is disposed before the user agent it drives, and the directory is deleted
        // last.
        _engine.Dispose();
        _ua.Dispose();
        _pbx.Dispose();
        await Task.CompletedTask;
        Directory.Delete(_dir, true);
    }
}
