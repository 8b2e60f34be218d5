using Garvora.Peer;

namespace VelreVan.Tests.Peer;

public class PeerEnvelopeTests
{
    private static readonly IP2pIdentity Alice = SoftIdentity.Random();
    private static readonly IP2pIdentity Bob = SoftIdentity.Random();
    private const long Now = 1_800_000_000;

    private static PairedKeys PairOf(IP2pIdentity me, IP2pIdentity other)
    {
        var keys = new PeerKeys(other.SignPub, other.DhPub);
        return new PairedKeys(keys, P2pIds.PairKey(me.DhKey, other.DhPub, me.PeerId, other.PeerId));
    }

    private static byte[] SealToBob(string json) =>
        Envelope.Seal(Alice, new PeerKeys(Bob.SignPub, Bob.DhPub), PairOf(Alice, Bob).PairKey, EnvClass.Sig,
            P2pBytes.Random(16), Now, 60, json);

    private static Opened OpenAtBob(byte[] env, ReplayCache replay) =>
        Envelope.Open(env, Bob, [PairOf(Bob, Alice)], Now + 1, new OpenPolicy(), replay);

    [Fact]
    public void AnEnvelopeOpensOnceAndItsReplayIsRefusedAlsoAfterTheCacheIsRestored()
    {
        var env = SealToBob("{\"t\":\"busy\",\"callId\":\"AAAAAAAAAAAAAAAAAAAAAA\"}");
        var replay = new ReplayCache();

        var ok = Assert.IsType<Opened.Ok>(OpenAtBob(env, replay));
        Assert.Equal(Alice.PeerId, ok.FromPeerId);
        Assert.Contains("\"busy\"", ok.Json);
        Assert.Equal("dup", Assert.IsType<Opened.Fail>(OpenAtBob(env, replay)).Code);

        var restored = new ReplayCache();
        restored.Import(replay.Export());
        Assert.Equal("dup", Assert.IsType<Opened.Fail>(OpenAtBob(env, restored)).Code);
    }

    [Fact]
    public void AnAlteredEnvelopeFailsAuthenticationAndLeavesNoReplayEntry()
    {
        var env = SealToBob("{\"t\":\"busy\",\"callId\":\"AAAAAAAAAAAAAAAAAAAAAA\"}");
        var replay = new ReplayCache();
        var bad = (byte[])env.Clone();
        bad[^1] ^= 1;

        Assert.Equal("auth", Assert.IsType<Opened.Fail>(OpenAtBob(bad, replay)).Code);
        Assert.IsType<Opened.Ok>(OpenAtBob(env, replay));
    }

    [Fact]
    public void CallSignallingIsRefusedWithAnUnknownFieldOrInTheWrongClass()
    {
        const string offer = "{\"t\":\"offer\",\"callId\":\"AAAAAAAAAAAAAAAAAAAAAA\",\"gen\":1,\"sdp\":\"v=0\"";

        Assert.Null(Pp1.Parse(offer + "}", EnvClass.Sig).Why);
        Assert.Equal("extra:x", Pp1.Parse(offer + ",\"x\":1}", EnvClass.Sig).Why);
        Assert.Equal("class", Pp1.Parse(offer + "}", EnvClass.Ring).Why);
        Assert.Equal("field:gen", Pp1.Parse(offer.Replace("\"gen\":1", "\"gen\":17") + "}", EnvClass.Sig).Why);
    }
}
