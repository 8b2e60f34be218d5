using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Voip;
using Garvora.Voip.Rtp;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Tests.Calls;

namespace VelreVan.Tests.Calllog;

/// <summary>Missed calls and voicemail: PhoneEngine registered at a SIP server on 127.0.0.1 that the test plays;
/// the ended calls of its recent list go through MissedCallRules, and an MWI NOTIFY through PaVoicemail; LogFilters pairs
/// the open callbacks with the log rows.</summary>
public sealed class MissedCallsAndVoicemailTests : IAsyncDisposable
{
    /// <summary>
    /// The caller's offer: PCMU only, with audio on loopback.
    /// </summary>
    private const string Sdp = "v=0\r\no=- 2 2 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 40002 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n";
    private readonly UdpPbx _pbx = new();
    /// <summary>
    /// The device store's secrets live in this temporary folder, which is deleted on dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("velrevan-missed-").FullName;
    private readonly SipUserAgent _ua;
    private readonly PhoneEngine _engine;

    public MissedCallsAndVoicemailTests()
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
    }

    private async Task RegisterAsync()
    {
        _engine.Start();
        var reg = await _pbx.NextAsync();
        // The REGISTER is accepted by echoing its Contact with an expiry, then the test waits
        // until the line counts as registered.
        await _pbx.ReplyAsync(reg, 200, "OK", r => r.Add("Contact", reg.Header("Contact")! + ";expires=300"));
        await WaitAsync(() => _engine.Line.Registered);
    }

    /// <summary>The server offers a call from +15550102030 and waits until the engine shows it ringing.</summary>
    private async Task<SipMessage> RingAsync(string callId)
    {
        var invite = Request("INVITE", callId, "1 INVITE").Add("Contact", "<sip:bob@127.0.0.1:" + _pbx.Port + ">")
            .SetBody("application/sdp", Sdp);
        await _pbx.SendAsync(invite);
        await WaitAsync(() => _engine.Calls.Any(c => c.IsRinging));
        return invite;
    }

    /// <summary>
    /// The Via branch is built from the call id, so a CANCEL shares its INVITE's branch, as SIP
    /// requires a CANCEL to do. NOTIFYs use their own branch.
    /// </summary>
    private SipMessage Request(string method, string callId, string cseq, string branch = "inv") =>
        SipMessage.Request(method, "sip:alice@127.0.0.1")
            .Add("Via", "SIP/2.0/UDP 127.0.0.1:" + _pbx.Port + ";branch=z9hG4bK" + branch + callId)
            .Add("From", "<sip:+15550102030@pbx.test>;tag=bob1").Add("To", "<sip:alice@pbx.test>")
            .Add("Call-ID", callId).Add("CSeq", cseq);

    [Fact]
    public async Task ACallerWhoHangsUpBeforeAnAnswerIsMissedButADeclineOrAnAnswerElsewhereIsNot()
    {
        await RegisterAsync();

        await RingAsync("call-1");
        // The caller gives up before any answer, which is what makes a call missed.
        await _pbx.SendAsync(Request("CANCEL", "call-1", "1 CANCEL"));
        await WaitAsync(() => _engine.Recent.Count == 1);
        var missed = _engine.Recent[0];
        Assert.True(MissedCallRules.Candidate(missed));
        Assert.Equal("+15550102030", MissedCallRules.Number(missed));

        await RingAsync("call-2");
        // A call this phone declined is not missed.
        _engine.Reject(_engine.Calls.Single().Id);
        await WaitAsync(() => _engine.Recent.Count == 2);
        // Recent is newest first, so index 0 is the call just declined.
        Assert.False(MissedCallRules.Candidate(_engine.Recent[0]));

        await RingAsync("call-3");
        // A CANCEL with cause 200 means another device answered; the call is marked as such and is
        // not missed.
        await _pbx.SendAsync(Request("CANCEL", "call-3", "1 CANCEL")
            .Add("Reason", "SIP;cause=200;text=\"Call completed elsewhere\""));
        await WaitAsync(() => _engine.Recent.Count == 3);
        Assert.True(_engine.Recent[0].AnsweredElsewhere);
        Assert.False(MissedCallRules.Candidate(_engine.Recent[0]));
    }

    [Fact]
    public async Task AMessageSummaryForOurDomainShowsTheNewCountAndAnotherDomainIsRefused()
    {
        await RegisterAsync();
        // Before any NOTIFY there is no count to show.
        Assert.Null(PaVoicemail.NewCount(_engine.LastMwi));

        // "2/5" is new/old, so the new count is 2.
        await _pbx.SendAsync(Mwi("mwi-1", "sip:alice@pbx.test", "yes", "2/5"));
        Assert.Equal(200, await _pbx.StatusForAsync("NOTIFY"));
        await WaitAsync(() => _engine.LastMwi is not null);
        Assert.Equal(2, PaVoicemail.NewCount(_engine.LastMwi));
        Assert.True(PaVoicemail.CanListen(_engine.Calls.Count > 0));

        await _pbx.SendAsync(Mwi("mwi-2", "sip:alice@other.test", "no", "0/5"));
        // A summary for an account in another domain is refused with 481 and leaves the last count
        // as it was.
        Assert.Equal(481, await _pbx.StatusForAsync("NOTIFY"));
        Assert.Equal(2, PaVoicemail.NewCount(_engine.LastMwi));

        // Nothing waiting any more clears the card.
        await _pbx.SendAsync(Mwi("mwi-3", "sip:alice@pbx.test", "no", "0/7"));
        Assert.Equal(200, await _pbx.StatusForAsync("NOTIFY"));
        await WaitAsync(() => _engine.LastMwi is { Waiting: false });
        Assert.Null(PaVoicemail.NewCount(_engine.LastMwi));
    }

    [Fact]
    public void EachOpenCallbackTakesTheFirstFreeLogRowOfItsNumberNewestFirst()
    {
        LogItem Missed(string id, string number, long at) => new LogItem.Local(new LocalCall(id, false, number, "", at, 0, false));
        // The spaced number is the same number as the compact forms used by the callbacks below.
        var rows = CallAttempts.Group([Missed("a", "+1 555 010 2030", 1_000), Missed("b", "+15550109999", 2_000)]);
        // Callback numbers come in several formats but must still pair with rows; the done
        // callback must be left out entirely.
        PhoneCallback[] open =
        [
            new("cb-old", "15550102030", MissedAtMs: 500),
            new("cb-b", "5550109999", MissedAtMs: 2_000),
            new("cb-a", "+15550102030", MissedAtMs: 1_000),
            new("cb-done", "+15550109999", MissedAtMs: 3_000, Status: PhoneCallback.StatusDone),
        ];

        var shaped = LogFilters.Callbacks(open, rows);

        // Callbacks are ordered by missed time, newest first. cb-a takes row a first, so cb-old
        // finds no free row and gets null.
        Assert.Equal(["cb-b", "cb-a", "cb-old"], shaped.Select(c => c.Callback.Id));
        Assert.Equal(["local-b", "local-a", null], shaped.Select(c => c.Row?.Key));
        // A number typed with brackets and a dash still finds the row.
        Assert.Equal(["local-a"], LogFilters.ByNumber(rows, "(555) 010-2030").Select(r => r.Key));
    }

    private SipMessage Mwi(string callId, string account, string waiting, string counts) =>
        Request("NOTIFY", callId, "1 NOTIFY", "n").Add("Event", "message-summary").Add("Subscription-State", "active")
            .SetBody("application/simple-message-summary",
                "Messages-Waiting: " + waiting + "\r\nMessage-Account: " + account + "\r\nVoice-Message: " + counts + "\r\n");

    private static async Task WaitAsync(Func<bool> done)
    {
        // Polling every 20 ms fails the test after 10 seconds.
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
        // The folder is removed only after the engine and the user agent are disposed.
        Directory.Delete(_dir, true);
    }
}
