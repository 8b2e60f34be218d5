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
using VelreVan.Tests.Calls;

namespace VelreVan.Tests.Incoming;

/// <summary>An INVITE from a SIP server on 127.0.0.1 reaches PhoneEngine (joined as the program joins it)
/// and is answered, declined or auto-answered as the window does it.</summary>
public sealed class IncomingCallTests : IAsyncDisposable
{
    private const string Sdp = "v=0\r\no=- 3 3 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 40004 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n";
    private readonly UdpPbx _pbx = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("velrevan-incoming-").FullName;
    private readonly SipUserAgent _ua;
    private readonly PhoneEngine _engine;
    private readonly List<PhoneCallView> _rang = [];
    private string _contact = "";

    public IncomingCallTests()
    {
        var store = new PhoneDeviceStore(new FileSecretStore(_dir));
        store.Save(new PhoneDeviceAccount("owner-1", "loc-1", "Office", store.DeviceId(), "conn-1", "101", "Alice",
            new PhoneSipCredentials("alice", "secret", 1, "pbx.test", "127.0.0.1", "pbx", _pbx.Port, "udp"),
            new PhoneDeviceTransport([], 0, null!, null, false)));
        var api = new PhoneApi(new GarvoraHttpClient(), () => "http://127.0.0.1:9", _ => Task.FromResult<string?>(null));
        var media = new RtpMediaFactory(() => new RtpMediaConfig { BindAddress = IPAddress.Loopback, AdvertisedHost = "127.0.0.1" },
            new RtpAudioHub(() => new SyntheticAudioPort(8000)));
        _ua = new SipUserAgent(media);
        _engine = new PhoneEngine(_ua, new PhoneDeviceConnector(api, store), "VelreVan-test");
        _engine.IncomingCall += v => { lock (_rang) _rang.Add(v); };
    }

    private async Task RegisterAsync()
    {
        _engine.Start();
        var reg = await _pbx.NextAsync(m => m.Method == "REGISTER");
        _contact = reg.Header("Contact")!.Split('<', '>')[1];
        await _pbx.ReplyAsync(reg, 200, "OK", r => r.Add("Contact", reg.Header("Contact")! + ";expires=300"));
        await WaitAsync(() => _engine.Line.Registered);
    }

    /// <summary>Sends an INVITE to the phone and returns it with the engine's ringing call, once the phone has sent 180.</summary>
    private async Task<(SipMessage Invite, PhoneCallView Call)> RingAsync(string callId, Action<SipMessage>? extra = null)
    {
        var invite = SipMessage.Request("INVITE", _contact)
            .Add("Via", $"SIP/2.0/UDP 127.0.0.1:{_pbx.Port};branch=z9hG4bK{callId}")
            .Add("From", "\"Carol\" <sip:+74951234567@pbx.test>;tag=c-" + callId)
            .Add("To", "<sip:alice@pbx.test>").Add("Call-ID", callId).Add("CSeq", "1 INVITE")
            .Add("Contact", $"<sip:carol@127.0.0.1:{_pbx.Port}>")
            .SetBody("application/sdp", Sdp);
        extra?.Invoke(invite);
        await _pbx.SendAsync(invite);
        await _pbx.NextAsync(m => m.StatusCode == 180 && m.CallId == callId);
        await WaitAsync(() => { lock (_rang) return _rang.Any(c => c.Id == callId); });
        lock (_rang) return (invite, _rang.Single(c => c.Id == callId));
    }

    private async Task<SipMessage> AckAsync(SipMessage invite)
    {
        var ok = await _pbx.NextAsync(m => m.StatusCode == 200 && m.CallId == invite.CallId);
        Assert.Equal("application/sdp", ok.Header("Content-Type"));
        await _pbx.SendAsync(SipMessage.Request("ACK", ok.Header("Contact")!.Split('<', '>')[1])
            .Add("Via", $"SIP/2.0/UDP 127.0.0.1:{_pbx.Port};branch=z9hG4bKack{invite.CallId}")
            .Add("From", invite.Header("From")!).Add("To", ok.Header("To")!)
            .Add("Call-ID", invite.CallId).Add("CSeq", "1 ACK"));
        await WaitAsync(() => _engine.Calls.Any(c => c.Id == invite.CallId && c.IsTalking));
        return ok;
    }

    [Fact]
    public async Task IncomingInviteRingsAndIsAnsweredWith200ThenTalks()
    {
        await RegisterAsync();
        var (invite, call) = await RingAsync("in-1");
        Assert.False(call.Outgoing);
        Assert.True(call.IsRinging);
        Assert.Equal("Carol", call.Name);

        _engine.Answer(call.Id);
        await AckAsync(invite);
    }

    [Fact]
    public async Task DeclineAnswers603AndTheCallEnds()
    {
        await RegisterAsync();
        var (_, call) = await RingAsync("in-2");

        _engine.DeclineAll(call.Id, false);
        Assert.Equal("Decline", (await _pbx.NextAsync(m => m.StatusCode == 603)).Reason);
        await WaitAsync(() => _engine.Calls.All(c => c.Id != call.Id));
        Assert.Contains(_engine.Recent, c => c.Id == call.Id);
    }

    /// <summary>The All mode answers with the "auto" answer header; a PBX intercom order is not followed while
    /// another call is up.</summary>
    [Fact]
    public async Task AutoAnswerAllModeSendsTheAutoHeaderAndNeverWhileAnotherCallIsUp()
    {
        await RegisterAsync();
        var (invite, call) = await RingAsync("in-3");
        var decision = _engine.AutoAnswerFor(call.Id, new AutoAnswerSettings(AutoAnswerMode.All, 30));
        Assert.Equal(new AutoAnswerDecision(AutoAnswerPolicy.MaxDelaySec, true, false, "auto"), decision);

        _engine.MarkAutoAnswered(call.Id, decision!);
        _engine.Answer(call.Id, decision);
        Assert.Equal("auto", (await AckAsync(invite)).Header(AutoAnswerPolicy.AnswerHeader));
        Assert.Equal("auto", _engine.Calls.Single(c => c.Id == call.Id).AutoAnswered);

        var (_, second) = await RingAsync("in-4", m => m.Add("Call-Info", "<sip:pbx.test>;answer-after=0")
            .Add("X-Garvora-Icom", "intercom"));
        Assert.Equal(new PbxAutoAnswer(0, "intercom"), second.AutoAnswer);
        Assert.Null(_engine.AutoAnswerFor(second.Id, new AutoAnswerSettings()));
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

    public async ValueTask DisposeAsync()
    {
        _engine.Dispose();
        _ua.Dispose();
        _pbx.Dispose();
        await Task.CompletedTask;
        Directory.Delete(_dir, true);
    }
}
