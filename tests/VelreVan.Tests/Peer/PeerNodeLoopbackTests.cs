using System.Collections.Concurrent;
using System.Net;
using Garvora.Core.Platform;
using Garvora.Peer;
using Garvora.Voip;

namespace VelreVan.Tests.Peer;

public class PeerNodeLoopbackTests
{
    [Fact]
    public async Task TwoNodesPairByQrLinkAndExchangeACallOfferOverLoopback()
    {
        var a = new Side("Desk");
        var b = new Side("Laptop");
        try
        {
            a.Node.Start();
            b.Node.Start();

            var link = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            b.Node.PairQrShow("garvora.com", "com", link.SetResult);
            Assert.Contains("&a=127.0.0.1:", await Wait(link.Task));

            var paired = new TaskCompletionSource<PairedPeer?>(TaskCreationOptions.RunContinuationsAsynchronously);
            a.Node.PairWithLink(await link.Task, "qr", p => paired.SetResult(p));
            var peerOfA = await Wait(paired.Task);
            Assert.NotNull(peerOfA);
            Assert.Equal(b.Node.MeHex, peerOfA!.Hex);
            Assert.Equal("Laptop", peerOfA.Name);
            Assert.Equal(a.Node.MeHex, (await Wait(b.Paired.Task)).Hex);

            string callId = a.Node.Dial(b.Node.MeHex);
            var ring = await b.Await(u => u.St == "incoming");
            Assert.Equal(callId, ring.CallId);
            b.Node.Answer(callId);

            var offered = await Wait(b.Media.RemoteOffer.Task);
            Assert.Equal("v=0 offer from Desk", offered);
            Assert.Equal("v=0 answer from Laptop", await Wait(a.Media.RemoteAnswer.Task));
            Assert.Equal("candidate:1 1 udp 2122260223 127.0.0.1 50000 typ host", await Wait(b.Media.RemoteCandidate.Task));

            await a.Await(u => u.CallId == callId && u.St == "active");
            await b.Await(u => u.CallId == callId && u.St == "active");
        }
        finally
        {
            a.Node.Stop();
            b.Node.Stop();
        }
    }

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
            await Wait(Exec(b.Node, () => b.Node.LanPort));

            string sid = a.Node.PairByCode(new IPEndPoint(IPAddress.Loopback, b.Node.LanPort));
            var codeA = await a.AwaitSas(s => s.St == "compare");
            var codeB = await b.AwaitSas(s => s.St == "compare");
            Assert.Equal(sid, codeA.Sid);
            Assert.Equal(sid, codeB.Sid);
            Assert.NotNull(codeA.Code);
            Assert.Equal(codeA.Code, codeB.Code);
            Assert.Equal("Laptop", codeA.Name);
            Assert.Equal("Desk", codeB.Name);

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

    private static Task<T> Exec<T>(PeerNode n, Func<T> f)
    {
        var t = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        n.Exec.Post(() => t.SetResult(f()));
        return t.Task;
    }

    private static async Task<T> Wait<T>(Task<T> t) => await t.WaitAsync(TimeSpan.FromSeconds(10));

    private sealed class Side : PeerNode.IListener
    {
        public readonly PeerNode Node;
        public readonly FakeMedia Media;
        public readonly TaskCompletionSource<PairedPeer> Paired = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly BlockingCollection<CallOut.Ui> _calls = new();
        private readonly BlockingCollection<PeerNode.SasState> _sas = new();

        public Side(string name)
        {
            var secrets = new MemorySecrets();
            Media = new FakeMedia(name);
            Node = new PeerNode(SecretP2pIdentity.LoadOrCreate(secrets), new SecretPeerStore(secrets), Media,
                new PeerNode.Config { Name = name, Internet = false, LanPort = 0, LanBind = IPAddress.Loopback },
                this);
        }

        public void OnCall(CallOut.Ui ui, string peerHex, bool known) => _calls.Add(ui);
        public void OnPaired(PairedPeer peer) => Paired.TrySetResult(peer);
        public void OnSas(PeerNode.SasState s) => _sas.Add(s);

        public Task<CallOut.Ui> Await(Func<CallOut.Ui, bool> match) => Take(_calls, match);
        public Task<PeerNode.SasState> AwaitSas(Func<PeerNode.SasState, bool> match) => Take(_sas, match);

        private static Task<T> Take<T>(BlockingCollection<T> q, Func<T, bool> match) => Task.Run(() =>
        {
            while (q.TryTake(out var x, TimeSpan.FromSeconds(10)))
                if (match(x)) return x;
            throw new TimeoutException("no matching state");
        });
    }

    /// <summary>Scripted media: fixed SDP text, one host candidate, and "connected" once both
    /// descriptions are in place.</summary>
    private sealed class FakeMedia(string name) : IPeerMediaFactory
    {
        public readonly string Name = name;
        public readonly TaskCompletionSource<string> RemoteOffer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<string> RemoteAnswer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<string> RemoteCandidate = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public IPeerMedia Create(IReadOnlyList<IceServer> iceServers, bool relayOnly, IPeerMediaEvents events)
            => new Session(this, events);

        private sealed class Session(FakeMedia f, IPeerMediaEvents events) : IPeerMedia
        {
            public Task<string> CreateOfferAsync()
            {
                events.OnLocalCandidate("a=candidate:1 1 udp 2122260223 127.0.0.1 50000 typ host");
                return Task.FromResult("v=0 offer from " + f.Name);
            }

            public Task<string> CreateAnswerAsync(string remoteOffer)
            {
                f.RemoteOffer.TrySetResult(remoteOffer);
                events.OnIceState("connected");
                return Task.FromResult("v=0 answer from " + f.Name);
            }

            public Task SetRemoteAnswerAsync(string sdp)
            {
                f.RemoteAnswer.TrySetResult(sdp);
                events.OnIceState("connected");
                return Task.CompletedTask;
            }

            public Task AddRemoteCandidateAsync(string candidate)
            {
                f.RemoteCandidate.TrySetResult(candidate);
                return Task.CompletedTask;
            }

            public void SetMuted(bool muted) { }
            public Task<SelectedPair> SelectedPairAsync() => Task.FromResult(new SelectedPair("host", "127.0.0.1", "host", "127.0.0.1", null, "p1"));
            public void Close() { }
        }
    }

    private sealed class MemorySecrets : ISecretStore
    {
        private readonly ConcurrentDictionary<string, string> _d = new();
        public string? Read(string name) => _d.GetValueOrDefault(name);
        public void Write(string name, string? value) { if (value is null) _d.TryRemove(name, out _); else _d[name] = value; }
        public void Delete(string name) => _d.TryRemove(name, out _);
    }
}
