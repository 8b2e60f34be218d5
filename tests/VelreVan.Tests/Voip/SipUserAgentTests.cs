/*
 * Drives SipUserAgent against a SIP server on loopback that the test plays by hand over TCP,
 * covering digest registration, a repeated challenge with an early refresh, an outgoing call
 * through ACK and BYE, an incoming offer with no shared codec, and a media-path summary from
 * stats. NewUa builds the agent with RTP media bound to loopback and a synthetic audio port, and
 * sends its events into EventLog. LoopbackPbx accepts one connection, splits its bytes into SIP
 * messages and answers with responses that copy the request's dialog headers. Each test reads a
 * request with NextAsync before it replies, because replies go over the connection that read
 * awaits.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Garvora.Voip;
using Garvora.Voip.Rtp;

namespace VelreVan.Tests.Voip;

public class SipUserAgentTests
{
    [Fact]
    public async Task RegistersByAnsweringTheDigestChallenge()
    {
        await using var pbx = new LoopbackPbx();
        using var ua = NewUa(out var events);
        ua.Register(pbx.Account("secret"));

        var first = await pbx.NextAsync();
        Assert.Equal("REGISTER", first.Method);
        // The first REGISTER carries no Authorization header. Credentials are sent only after the
        // 401 challenge.
        Assert.Null(first.Header("Authorization"));
        await pbx.ReplyAsync(first, 401, "Unauthorized", r => r.Add("WWW-Authenticate", "Digest realm=\"pbx\", nonce=\"n0nce\", qop=\"auth\""));

        var second = await pbx.NextAsync();
        // ParseChallenge is reused here to split the agent's Authorization header into its
        // parameters. nc is hexadecimal, so "00000001" becomes 1.
        var auth = Digest.ParseChallenge(second.Header("Authorization")!);
        // The digest is recomputed from the same challenge, using the uri, nc and cnonce the agent
        // chose and the password "secret". An equal response shows the agent hashed the right
        // credentials.
        var expected = Digest.Response(Digest.ParseChallenge("Digest realm=\"pbx\", nonce=\"n0nce\", qop=\"auth\""), "REGISTER",
            auth["uri"], "alice", "secret", Convert.ToInt32(auth["nc"], 16), auth["cnonce"]).Response;
        Assert.Equal(expected, auth["response"]);
        await pbx.ReplyAsync(second, 200, "OK", r => r.Add("Contact", "<sip:alice@127.0.0.1>;expires=600"));

        // WaitFor skips the Registering events, so reg is the first registration state after them.
        var reg = await events.WaitFor<SipUaEvent.Registration>(e => e.State != SipUaRegistrationState.Registering);
        Assert.Equal(SipUaRegistrationState.Registered, reg.State);
    }

    [Fact]
    public async Task RegistrationGrantedAfterARepeatedChallengeIsRefreshed()
    {
        await using var pbx = new LoopbackPbx();
        using var ua = NewUa(out var events, new SipUserAgent.Timing { ExpiresThresholdPercent = 1 });
        ua.Register(pbx.Account("secret"));

        // Both 401s carry a fresh nonce. The test expects a third REGISTER rather than the agent
        // giving up after one challenge.
        await pbx.ReplyAsync(await pbx.NextAsync(), 401, "Unauthorized", r => r.Add("WWW-Authenticate", "Digest realm=\"pbx\", nonce=\"n1\", qop=\"auth\""));
        await pbx.ReplyAsync(await pbx.NextAsync(), 401, "Unauthorized", r => r.Add("WWW-Authenticate", "Digest realm=\"pbx\", nonce=\"n2\", qop=\"auth\""));
        var third = await pbx.NextAsync();
        Assert.Equal("REGISTER", third.Method);
        await pbx.ReplyAsync(third, 200, "OK", r => r.Add("Contact", "<sip:alice@127.0.0.1>;expires=10"));
        await events.WaitFor<SipUaEvent.Registration>(e => e.State == SipUaRegistrationState.Registered);

        // 10 s granted, re-registered at 1 % of it: the refresh goes out after about 100 ms.
        Assert.Equal("REGISTER", (await pbx.NextAsync()).Method);
    }

    [Fact]
    public async Task OutgoingCallConnectsOnThe200AndEndsWithBye()
    {
        await using var pbx = new LoopbackPbx();
        using var ua = NewUa(out var events);
        ua.Register(pbx.Account("secret"));
        await pbx.ReplyAsync(await pbx.NextAsync(), 200, "OK", r => r.Add("Contact", "<sip:alice@127.0.0.1>;expires=600"));

        // The returned id matches this call's later Call events.
        var id = ua.Call("bob");
        var invite = await pbx.NextAsync();
        Assert.Equal("INVITE", invite.Method);
        Assert.Contains("m=audio", invite.BodyText);
        await pbx.ReplyAsync(invite, 180, "Ringing");
        // The 200 answers with PCMU, payload 0, on port 40002, which the agent's offer can accept.
        await pbx.ReplyAsync(invite, 200, "OK", r => r.Add("Contact", "<sip:bob@127.0.0.1>").SetBody("application/sdp",
            "v=0\r\no=- 2 2 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 40002 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n"));

        // The 2xx to an INVITE is acknowledged end to end, so an ACK must follow.
        Assert.Equal("ACK", (await pbx.NextAsync()).Method);
        await events.WaitFor<SipUaEvent.Call>(e => e.CallId == id && e.State == VoipCallState.Connected);

        ua.Hangup(id);
        var bye = await pbx.NextAsync();
        Assert.Equal("BYE", bye.Method);
        // pbx1 is the tag ReplyAsync put on the 200's To header. Finding it in the BYE shows the
        // agent kept the dialog's remote tag.
        Assert.Contains("tag=pbx1", bye.Header("To"));
        await events.WaitFor<SipUaEvent.Call>(e => e.CallId == id && e.State == VoipCallState.Ended);
    }

    [Fact]
    public async Task AnsweringAnOfferWithNoCommonCodecRepliesWithTheNegotiationStatus()
    {
        await using var pbx = new LoopbackPbx();
        using var ua = NewUa(out var events);
        ua.Register(pbx.Account("secret"));
        var reg = await pbx.NextAsync();
        await pbx.ReplyAsync(reg, 200, "OK", r => r.Add("Contact", "<sip:alice@127.0.0.1>;expires=600"));
        await events.WaitFor<SipUaEvent.Registration>(e => e.State == SipUaRegistrationState.Registered);

        // The offer lists only G729, payload 18, which this agent's media does not share.
        const string g729Only = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 40000 RTP/AVP 18\r\na=rtpmap:18 G729/8000\r\n";
        // The branch starts with z9hG4bK, the RFC 3261 marker for a transaction branch.
        var invite = SipMessage.Request("INVITE", "sip:alice@127.0.0.1")
            .Add("Via", "SIP/2.0/TCP 127.0.0.1;branch=z9hG4bKinv1")
            .Add("From", "<sip:bob@pbx.test>;tag=bob1").Add("To", "<sip:alice@pbx.test>")
            .Add("Call-ID", "call-1").Add("CSeq", "1 INVITE").Add("Contact", "<sip:bob@127.0.0.1>")
            .SetBody("application/sdp", g729Only);
        await pbx.SendAsync(invite);

        var incoming = await events.WaitFor<SipUaEvent.Incoming>(_ => true);
        ua.Answer(incoming.CallId);

        SipMessage final;
        // Provisional replies below 200, such as 100 or 180, are skipped until the final status
        // arrives.
        do final = await pbx.NextAsync(); while (final.StatusCode < 200);
        Assert.Equal(488, final.StatusCode);
        var ended = await events.WaitFor<SipUaEvent.Call>(e => e.State == VoipCallState.Ended);
        // The Ended event carries the same 488 that went on the wire.
        Assert.Equal(488, ended.Code);
    }

    [Fact]
    public void MediaOverARelayCandidateReportedAsTurnsTakesTheTlsRelayPath()
    {
        // The stats have the shape of WebRTC getStats output. The transport selects pair p, which
        // joins local candidate l, a relay reached over turns, to the host candidate r.
        using var doc = JsonDocument.Parse("""
            [{"id":"t","type":"transport","selectedCandidatePairId":"p"},
             {"id":"p","type":"candidate-pair","localCandidateId":"l","remoteCandidateId":"r"},
             {"id":"l","type":"local-candidate","candidateType":"relay","relayProtocol":"turns","address":"203.0.113.5"},
             {"id":"r","type":"remote-candidate","candidateType":"host","address":"198.51.100.7"}]
            """);
        // A relay local candidate whose relayProtocol is turns is summarized as TurnTls.
        var stats = StatsSummary.Summarize(StatsSummary.FromJson(doc.RootElement), "connected");
        Assert.Equal(MediaPath.TurnTls, stats.MediaPath);
    }

    private static SipUserAgent NewUa(out EventLog events, SipUserAgent.Timing? timing = null)
    {
        var log = new EventLog();
        var media = new RtpMediaFactory(() => new RtpMediaConfig { BindAddress = IPAddress.Loopback, AdvertisedHost = "127.0.0.1" },
            new RtpAudioHub(() => new SyntheticAudioPort(8000)));
        var ua = new SipUserAgent(media, timing: timing);
        // Every event the agent raises is written into the log.
        ua.SetListener(log.Add);
        events = log;
        return ua;
    }

    internal sealed class EventLog
    {
        /// <summary>
        /// An unbounded channel lets TryWrite succeed without waiting, whatever thread raises the
        /// event.
        /// </summary>
        private readonly Channel<SipUaEvent> _ch = Channel.CreateUnbounded<SipUaEvent>();
        public void Add(SipUaEvent e) => _ch.Writer.TryWrite(e);

        public async Task<T> WaitFor<T>(Func<T, bool> match) where T : SipUaEvent
        {
            // If no matching event arrives within 10 seconds, ReadAsync throws
            // OperationCanceledException and fails the test.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Events that are the wrong type or fail the match are consumed and dropped, so a
            // later WaitFor never sees them.
            while (true)
                if (await _ch.Reader.ReadAsync(cts.Token) is T t && match(t)) return t;
        }
    }

    /// <summary>A SIP server on 127.0.0.1 that the test drives by hand over one TCP connection.</summary>
    private sealed class LoopbackPbx : IAsyncDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port. Account reads it back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly Task<TcpClient> _accepted;
        private readonly SipStreamFramer _framer = new();
        private readonly Queue<SipMessage> _ready = new();
        private readonly byte[] _buf = new byte[8192];

        public LoopbackPbx()
        {
            _listener.Start();
            // The accept starts in the constructor, so the agent's connection is taken whenever it
            // arrives. NextAsync and SendAsync both await this one task.
            _accepted = _listener.AcceptTcpClientAsync();
        }

        public SipUaAccount Account(string password) => new()
        {
            Username = "alice", Password = password, Domain = "pbx.test",
            Host = "127.0.0.1", Port = ((IPEndPoint)_listener.LocalEndpoint).Port, Transport = SipTransportKind.Tcp,
        };

        public async Task<SipMessage> NextAsync()
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var stream = (await _accepted.WaitAsync(cts.Token)).GetStream();
            while (_ready.Count == 0)
            {
                var n = await stream.ReadAsync(_buf, cts.Token);
                // A read of zero bytes means the agent closed the connection.
                if (n == 0) throw new EndOfStreamException();
                // One read can hold several messages. All of them are queued, so later calls
                // return them in arrival order without reading again.
                foreach (var item in _framer.Feed(_buf.AsSpan(0, n)))
                    if (item is SipStreamFramer.Item.Message m) _ready.Enqueue(m.Msg);
            }
            return _ready.Dequeue();
        }

        public async Task SendAsync(SipMessage m) => await (await _accepted).GetStream().WriteAsync(m.Encode());

        /// <summary>
        /// Every reply copies all Via values, From, Call-ID and CSeq, and adds ;tag=pbx1 to To,
        /// including on the 401 challenges.
        /// </summary>
        public Task ReplyAsync(SipMessage req, int code, string reason, Action<SipMessage>? extra = null)
        {
            var r = SipMessage.Response(code, reason);
            foreach (var v in req.HeaderAll("Via")) r.Add("Via", v);
            r.Add("From", req.Header("From")!).Add("To", req.Header("To") + ";tag=pbx1")
                .Add("Call-ID", req.CallId!).Add("CSeq", req.Header("CSeq")!);
            extra?.Invoke(r);
            return SendAsync(r);
        }

        public async ValueTask DisposeAsync()
        {
            // The client exists only if the accept finished, so it is disposed only then.
            if (_accepted.IsCompletedSuccessfully) _accepted.Result.Dispose();
            _listener.Stop();
            await Task.CompletedTask;
        }
    }
}
