/*
 * Pairs and calls between two in-process peers over loopback, with no discovery and no real media.
 * Side drives a bare PeerNode and queues the call and code-compare states its listener receives,
 * so a test can wait for them in order. HubSide joins a PeerHub to a PhoneEngine, so calls are
 * seen through the engine's lists. FakePage answers each media request with fixed SDP, one host
 * candidate and host-pair stats, which lets signalling reach "connected". Wait, Until and Exec cap
 * every wait at ten seconds or run a read on a node's executor, and LockedOnce with MemorySecrets
 * checks how the paired-peer store writes after a failed first read.
 */
using System.Collections.Concurrent;
using System.Net;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Peer;
using System.Text.Json.Nodes;
using Garvora.Voip;
using Garvora.Voip.Rtc;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.P2p;

namespace VelreVan.Tests.Peer;

public class PeerNodeLoopbackTests
{
    /// <summary>
    /// Pairs by a QR link, then places a call from Desk to Laptop and checks that the offer, the
    /// answer and a candidate crossed between the two pages.
    /// </summary>
    [Fact]
    public async Task TwoNodesPairByQrLinkAndExchangeACallOfferOverLoopback()
    {
        var a = new Side("Desk");
        var b = new Side("Laptop");
        try
        {
            a.Node.Start();
            b.Node.Start();

            // RunContinuationsAsynchronously keeps the test's continuation from running inline on
            // the node thread that calls SetResult.
            var link = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The link must carry Laptop's loopback LAN address after "&a=", because the nodes are
            // built with Internet = false and that address is the only way Desk can reach Laptop.
            b.Node.PairQrShow("garvora.com", "com", link.SetResult);
            Assert.Contains("&a=127.0.0.1:", await Wait(link.Task));

            var paired = new TaskCompletionSource<PairedPeer?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The callback's peer is nullable (a failed pairing can report null), so the
            // assertions below first check that it is set.
            a.Node.PairWithLink(await link.Task, "qr", p => paired.SetResult(p));
            var peerOfA = await Wait(paired.Task);
            Assert.NotNull(peerOfA);
            Assert.Equal(b.Node.MeHex, peerOfA!.Hex);
            Assert.Equal("Laptop", peerOfA.Name);
            // Laptop learns of the pairing through its listener's OnPaired rather than through a
            // callback.
            Assert.Equal(a.Node.MeHex, (await Wait(b.Paired.Task)).Hex);

            // Dial returns the call id, and Laptop's "incoming" state must carry that same id
            // before it is answered.
            string callId = a.Node.Dial(b.Node.MeHex);
            var ring = await b.Await(u => u.St == "incoming");
            Assert.Equal(callId, ring.CallId);
            b.Node.Answer(callId);

            // Each page records the first SDP it is handed. Laptop's remote offer holds Desk's
            // ufrag and Desk's remote answer holds Laptop's, which proves the descriptions
            // crossed; the candidate Laptop receives is Desk's host candidate.
            Assert.Contains("a=ice-ufrag:Desk", await Wait(b.Page.RemoteOffer.Task));
            Assert.Contains("a=ice-ufrag:Laptop", await Wait(a.Page.RemoteAnswer.Task));
            Assert.EndsWith("typ host ufrag Desk", await Wait(b.Page.RemoteCandidate.Task));

            // Both sides must report "active". The path comes from FakePage's stats, whose
            // selected pair joins two host candidates, so it must be Lan.
            await a.Await(u => u.CallId == callId && u.St == "active");
            await b.Await(u => u.CallId == callId && u.St == "active");
            Assert.Equal(PeerPath.Lan, await Wait(a.Path.Task));
        }
        finally
        {
            // Stopping in finally closes both nodes even when an assertion above fails.
            a.Node.Stop();
            b.Node.Stop();
        }
    }

    /// <summary>
    /// Pairs by a short code: both sides must show the same code, and a confirmation from each side
    /// completes a verified pairing.
    /// </summary>
    [Fact]
    public async Task TwoNodesPairByCodeShowingTheSameCodeOnBoth()
    {
        var a = new Side("Desk");
        var b = new Side("Laptop");
        try
        {
            a.Node.Start();
            b.Node.Start();
            b.Node.OpenPairWindow(60);
            // LanPort is read through the node's executor and awaited, so the read runs on the
            // node's own thread after the work posted before it.
            await Wait(Exec(b.Node, () => b.Node.LanPort));

            // PairByCode returns the session id. Each side's "compare" state must carry that id,
            // an identical non-null code, and the other side's name.
            string sid = a.Node.PairByCode(new IPEndPoint(IPAddress.Loopback, b.Node.LanPort));
            var codeA = await a.AwaitSas(s => s.St == "compare");
            var codeB = await b.AwaitSas(s => s.St == "compare");
            Assert.Equal(sid, codeA.Sid);
            Assert.Equal(sid, codeB.Sid);
            Assert.NotNull(codeA.Code);
            Assert.Equal(codeA.Code, codeB.Code);
            Assert.Equal("Laptop", codeA.Name);
            Assert.Equal("Desk", codeB.Name);

            // Both users confirm the code. Only then do both sides reach "done", and Desk's paired
            // peer is marked Verified.
            a.Node.PairCodeAnswer(sid, true);
            b.Node.PairCodeAnswer(sid, true);
            await a.AwaitSas(s => s.St == "done");
            await b.AwaitSas(s => s.St == "done");
            Assert.True((await Wait(a.Paired.Task)).Verified);
            Assert.Equal(a.Node.MeHex, (await Wait(b.Paired.Task)).Hex);
        }
        finally
        {
            a.Node.Stop();
            b.Node.Stop();
        }
    }

    /// <summary>Two PeerHubs as PhoneHost makes them, each handed to its call engine: a pairing link made by one is
    /// accepted by the other; a call from one rings in the other's engine list, is answered and hung up through the engine;
    /// once the device is blocked its call is declined without ringing.</summary>
    [Fact]
    public async Task TwoHubsPairByLinkAndTheirCallsRingAnswerAndHangUpThroughTheEngine()
    {
        // Disposing each HubSide stops its hub and engine and deletes its temporary data folder.
        using var a = new HubSide("Desk");
        using var b = new HubSide("Laptop");
        var laptopOfA = new TaskCompletionSource<PeerDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before the link is shown, so Desk's Paired event cannot fire
        // before anything listens.
        a.Hub.Paired += laptopOfA.SetResult;

        var link = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        a.Hub.PairLinkShow(link.SetResult);
        var deskOfB = new TaskCompletionSource<PeerDevice?>(TaskCreationOptions.RunContinuationsAsynchronously);
        b.Hub.PairWithLink(await Wait(link.Task), deskOfB.SetResult);
        var desk = await Wait(deskOfB.Task);
        Assert.Equal("Desk", desk?.Name);
        var laptop = await Wait(laptopOfA.Task);
        // Waits until each hub can look up the other's device, so the call below starts between
        // two known peers.
        await Until(() => a.Hub.Device(laptop.Hex) is not null && b.Hub.Device(desk!.Hex) is not null);

        var rang = new ConcurrentQueue<PhoneCallView>();
        b.Engine.IncomingCall += rang.Enqueue;
        // The hub returns its own call id, while the engines list peer calls as PeerIdPrefix plus
        // that id. The test builds that form to match calls in both engines.
        var id = PhoneEngine.PeerIdPrefix + a.Hub.Call(laptop.Hex);
        await Until(() => b.Calls().Any(c => c.Id == id && c.IsRinging));
        var ring = Assert.Single(rang);
        // The ring must name Desk by its hex and name and must not mark it as a stranger.
        Assert.Equal((id, desk!.Hex, false, "Desk"), (ring.Id, ring.PeerHex, ring.PeerStranger, ring.Name));
        Assert.Contains(a.Calls(), c => c.Id == id && c.Outgoing);

        b.Engine.Answer(id);
        await Until(() => b.Calls().Any(c => c.Id == id && c.IsTalking) && a.Calls().Any(c => c.Id == id && c.IsTalking));
        // After Laptop hangs up, both live lists must empty and both Recent lists must hold the
        // call, with Desk's end reason "remote_hangup".
        b.Engine.Hangup(id);
        await Until(() => b.Calls().Count == 0 && b.Recent().Any(c => c.Id == id)
                          && a.Calls().Count == 0 && a.Recent().Any(c => c.Id == id && c.EndReason == "remote_hangup"));

        ((IPeerCallOps)b.Hub).Block(desk.Hex);
        // Once Laptop blocks Desk, a new call from Desk must end there as "declined". Laptop's
        // IncomingCall must not fire again (rang still holds one entry), and Laptop must record
        // nothing in Recent.
        var blocked = PhoneEngine.PeerIdPrefix + a.Hub.Call(laptop.Hex);
        await Until(() => a.Recent().Any(c => c.Id == blocked && c.EndReason == "declined"));
        Assert.Single(rang);
        Assert.DoesNotContain(b.Recent(), c => c.Id == blocked);
    }

    /// <summary>The vault is locked at the store's first read of the paired peers; a device paired after that is
    /// saved next to the peers already in the vault.</summary>
    [Fact]
    public void APeerPairedAfterTheVaultWasLockedAtFirstReadKeepsTheEarlierPeers()
    {
        // Desk is written straight to the shared secrets. The second store reads through
        // LockedOnce, so its first List throws as a locked vault would.
        var secrets = new MemorySecrets();
        new SecretPeerStore(secrets).Put(Paired("Desk"));
        var store = new SecretPeerStore(new LockedOnce(secrets));
        Assert.Throws<InvalidOperationException>(() => store.List());

        // This Put follows the failed read and must add Laptop next to Desk rather than replace
        // it. A fresh store over the plain secrets confirms that both are stored.
        store.Put(Paired("Laptop"));
        Assert.Equal(["Desk", "Laptop"], new SecretPeerStore(secrets).List().Select(p => p.Name).Order());
    }

    /// <summary>
    /// Freshly generated P256 keys give each call a peer with keys of its own.
    /// </summary>
    private static PairedPeer Paired(string name) => new(new PeerKeys(P256.Generate().Pub, P256.Generate().Pub), name, null, true, 1);

    /// <summary>
    /// Polls every 20 ms. When ten seconds pass, the Assert fails the test instead of letting it
    /// hang.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Runs f on the node's executor and returns its result as a task. Asynchronous continuations
    /// keep the awaiting test off that executor's thread.
    /// </summary>
    private static Task<T> Exec<T>(PeerNode n, Func<T> f)
    {
        var t = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        n.Exec.Post(() => t.SetResult(f()));
        return t.Task;
    }

    /// <summary>
    /// WaitAsync throws a TimeoutException after ten seconds, so a lost callback fails the test.
    /// </summary>
    private static async Task<T> Wait<T>(Task<T> t) => await t.WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>
    /// Node callbacks arrive on the node's threads. Calls and code states are queued for Take,
    /// while Paired and Path keep only the first value through TrySetResult.
    /// </summary>
    private sealed class Side : PeerNode.IListener
    {
        public readonly PeerNode Node;
        public readonly FakePage Page;
        public readonly TaskCompletionSource<string> Path = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<PairedPeer> Paired = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly BlockingCollection<CallOut.Ui> _calls = new();
        private readonly BlockingCollection<PeerNode.SasState> _sas = new();

        public Side(string name)
        {
            var secrets = new MemorySecrets();
            Page = new FakePage(name);
            // LanPort = 0 lets the system pick a free port on loopback, and Internet = false keeps
            // both nodes on the LAN path.
            Node = new PeerNode(SecretP2pIdentity.LoadOrCreate(secrets), new SecretPeerStore(secrets),
                new RtcPeerMediaFactory(new RtcMediaFactory(Page)),
                new PeerNode.Config { Name = name, Internet = false, LanPort = 0, LanBind = IPAddress.Loopback },
                this);
        }

        public void OnCall(CallOut.Ui ui, string peerHex, bool known) => _calls.Add(ui);
        public void OnPaired(PairedPeer peer) => Paired.TrySetResult(peer);
        public void OnPath(string callId, string path) => Path.TrySetResult(path);
        public void OnSas(PeerNode.SasState s) => _sas.Add(s);

        public Task<CallOut.Ui> Await(Func<CallOut.Ui, bool> match) => Take(_calls, match);
        public Task<PeerNode.SasState> AwaitSas(Func<PeerNode.SasState, bool> match) => Take(_sas, match);

        /// <summary>
        /// Runs on the thread pool and consumes states in arrival order, dropping each one that
        /// does not match. If no state arrives within ten seconds of the previous one, it throws
        /// TimeoutException. A dropped state is gone for later Await calls.
        /// </summary>
        private static Task<T> Take<T>(BlockingCollection<T> q, Func<T, bool> match) => Task.Run(() =>
        {
            while (q.TryTake(out var x, TimeSpan.FromSeconds(10)))
                if (match(x)) return x;
            throw new TimeoutException("no matching state");
        });
    }

    /// <summary>One PC as PhoneHost joins it: its peer hub over a data folder, with the media page the SIP agent of its
    /// call engine shares, handed to that engine (no company place). The LAN listens on loopback; no mDNS runs. The
    /// engine's work runs under a lock that stands for the window's thread.</summary>
    private sealed class HubSide : IDisposable
    {
        public readonly PeerHub Hub;
        public readonly PhoneEngine Engine;
        private readonly string _dir = Directory.CreateTempSubdirectory("velrevan-p2p-").FullName;
        private readonly SipUserAgent _ua;
        /// <summary>
        /// Stands for the window's thread: the engine's dispatcher runs each piece of work under
        /// this lock, and Calls and Recent read under it too.
        /// </summary>
        private readonly object _ui = new();

        public HubSide(string name)
        {
            var secrets = new MemorySecrets();
            var media = new RtcMediaFactory(new FakePage(name));
            Hub = new PeerHub(new PeerHubOptions
            {
                Dir = _dir,
                Secrets = () => secrets,
                Media = () => new RtcPeerMediaFactory(media),
                DefaultName = () => name,
                Discovery = () => new NoDiscovery(),
                LanPort = 0,
                LanBind = IPAddress.Loopback,
            });
            _ua = new SipUserAgent(media);
            var api = new PhoneApi(new GarvoraHttpClient(), () => "http://127.0.0.1:9", _ => Task.FromResult<string?>(null));
            Engine = new PhoneEngine(_ua, new PhoneDeviceConnector(api, new PhoneDeviceStore(secrets)), "VelreVan-test",
                a => { lock (_ui) a(); });
            Engine.AttachPeer(Hub);
            // Peering is switched on only after the hub is attached to the engine.
            Hub.Update(s => s with { Enabled = true });
        }

        public IReadOnlyList<PhoneCallView> Calls() { lock (_ui) return Engine.Calls; }

        /// <summary>
        /// The spread copies Recent while the lock is held, so callers iterate a snapshot. Calls is
        /// returned as the engine gives it.
        /// </summary>
        public IReadOnlyList<PhoneCallView> Recent() { lock (_ui) return [.. Engine.Recent]; }

        public void Dispose()
        {
            // The hub, the engine and the SIP agent are disposed before the data folder is
            // deleted.
            Hub.Dispose();
            Engine.Dispose();
            _ua.Dispose();
            Directory.Delete(_dir, true);
        }
    }

    private sealed class NoDiscovery : IPeerDiscovery
    {
        /// <summary>
        /// Empty accessors drop any handler, so Changed never fires and no adverts are ever seen.
        /// </summary>
        public event Action? Changed { add { } remove { } }
        public string? Error => null;
        public IReadOnlyList<PeerMdns.Seen> Adverts => [];
        public void Advertise(IReadOnlyDictionary<string, string> txt, int port) { }
        public void Dispose() { }
    }

    /// <summary>The media page scripted in the test: fixed SDP per side, one host candidate while
    /// gathering, "connected" once both descriptions are set, and a host pair in its stats.</summary>
    private sealed class FakePage(string name) : IRtcHost
    {
        /// <summary>
        /// Each source records only the first SDP or candidate the page receives, for the first
        /// test to inspect.
        /// </summary>
        public readonly TaskCompletionSource<string> RemoteOffer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<string> RemoteAnswer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<string> RemoteCandidate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public event Action<string>? Message;

        /// <summary>
        /// The ufrag is the side's name, so a test can tell which side produced a description.
        /// </summary>
        private string Sdp(string type) => $"v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\na=ice-ufrag:{name}\r\na=x-{type}\r\n";

        /// <summary>
        /// Each request is handled on the thread pool. The reply and the events go back through
        /// Message with the request's session id "s".
        /// </summary>
        public void Post(string json) => Task.Run(() =>
        {
            var m = JsonNode.Parse(json)!.AsObject();
            string s = (string)m["s"]!;
            switch ((string)m["op"]!)
            {
                case "offer": Reply(m, Sdp("offer")); break;
                // The answering side is handed the remote offer here, and it records that SDP as
                // RemoteOffer.
                case "answer": RemoteOffer.TrySetResult((string)m["sdp"]!); Reply(m, Sdp("answer")); break;
                case "setLocal":
                    Reply(m, null);
                    Event("gathering", s, ("state", "gathering"));
                    Event("cand", s, ("cand", $"candidate:1 1 udp 2122260223 127.0.0.1 50000 typ host ufrag {name}"));
                    Event("gathering", s, ("state", "complete"));
                    // After gathering, only the answering side reports ICE "connected". The
                    // offering side does so once it sets the remote answer.
                    if ((string)m["type"]! == "answer") Event("ice", s, ("state", "connected"));
                    break;
                case "local": Reply(m, Sdp(name == "Desk" ? "offer" : "answer")); break;
                case "setRemote": RemoteAnswer.TrySetResult((string)m["sdp"]!); Reply(m, null); Event("ice", s, ("state", "connected")); break;
                case "candidate": RemoteCandidate.TrySetResult((string)m["cand"]!); Reply(m, null); break;
                // The stats name one transport whose selected pair joins two host candidates on
                // 127.0.0.1. These are the stats from which the first test's path is expected as
                // Lan.
                case "stats":
                    Reply(m, JsonNode.Parse("""
                        {"entries":[{"id":"t","type":"transport","selectedCandidatePairId":"p"},
                          {"id":"p","type":"candidate-pair","localCandidateId":"l","remoteCandidateId":"r"},
                          {"id":"l","type":"local-candidate","candidateType":"host","address":"127.0.0.1"},
                          {"id":"r","type":"remote-candidate","candidateType":"host","address":"127.0.0.1"}]}
                        """));
                    break;
            }
        });

        private void Reply(JsonObject m, JsonNode? v)
        {
            // Only requests that carry an "r" id get a reply, which echoes that id with ok true
            // and the value.
            if (m["r"] is { } r) Message?.Invoke(new JsonObject { ["r"] = r.GetValue<int>(), ["ok"] = true, ["v"] = v }.ToJsonString());
        }

        private void Event(string ev, string s, (string K, string V) kv)
            => Message?.Invoke(new JsonObject { ["ev"] = ev, ["s"] = s, [kv.K] = kv.V }.ToJsonString());
    }

    /// <summary>A vault whose first read fails as a locked one does, then reads and writes through.</summary>
    private sealed class LockedOnce(ISecretStore inner) : ISecretStore
    {
        /// <summary>
        /// Only the first Read throws. Write and Delete always pass through, so a write after the
        /// failed read still reaches the inner store.
        /// </summary>
        private bool _locked = true;
        public string? Read(string name)
        {
            if (!_locked) return inner.Read(name);
            _locked = false;
            throw new InvalidOperationException("vault locked");
        }
        public void Write(string name, string? value) => inner.Write(name, value);
        public void Delete(string name) => inner.Delete(name);
    }

    private sealed class MemorySecrets : ISecretStore
    {
        /// <summary>
        /// A concurrent dictionary, since nodes and hubs reach their secrets from their own
        /// threads; writing null removes the entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _d = new();
        public string? Read(string name) => _d.GetValueOrDefault(name);
        public void Write(string name, string? value) { if (value is null) _d.TryRemove(name, out _); else _d[name] = value; }
        public void Delete(string name) => _d.TryRemove(name, out _);
    }
}
