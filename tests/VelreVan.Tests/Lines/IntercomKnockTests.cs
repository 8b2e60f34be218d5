using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Intercom;

namespace VelreVan.Tests.Lines;

/// <summary>Visitor knocks as the knock UI joins them: an IntercomKnockHub over the intercom hub and PhoneApi, accepting
/// against a loopback cloud API.</summary>
public sealed class IntercomKnockTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _root;
    private readonly long _now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private readonly List<string> _rang = [], _settled = [];

    public IntercomKnockTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _server.Prefixes.Add(_root + "/");
        _server.Start();
    }

    private IntercomKnockHub Knocks(bool placed)
    {
        var api = new PhoneApi(new GarvoraHttpClient(), () => _root, _ => Task.FromResult<string?>("tok"));
        var token = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"sub":"u1"}""")).TrimEnd('=') + ".x";
        var place = new IntercomPlace("own", "loc", "ws://127.0.0.1:9", "brand", "cloud", "install-1", "en");
        var icom = new IntercomHub(api, _ => Task.FromResult(placed ? place : null), () => null, _ => Task.FromResult(token), new Secrets());
        var hub = new IntercomKnockHub(api, icom, _ => Task.FromResult(token));
        hub.Rang += c => _rang.Add(c.Id);
        hub.Settled += _settled.Add;
        hub.Start();
        return hub;
    }

    private IntercomKnockInfo Knock(string id) => new(id, "code-" + id, "Front door", "en", _now, _now + 60_000);

    /// <summary>Knocks queue one card at a time: "later" passes to the next and never brings the first back; an accept the
    /// server says someone else took ends with the taken note, and a closed note clears the card.</summary>
    [Fact]
    public async Task KnocksRingInTurnAndATakenAcceptEndsWithItsNote()
    {
        using var hub = Knocks(placed: true);
        hub.OnKnock(Knock("k1"));
        hub.OnKnock(Knock("k2"));
        Assert.Equal(("k1", IntercomKnockState.Ringing, 1), (hub.Card.Id, hub.Card.State, hub.Waiting));

        await hub.LaterAsync();
        hub.OnKnock(Knock("k1"));
        Assert.Equal(("k2", 0), (hub.Card.Id, hub.Waiting));
        Assert.Equal(["k1", "k2"], _rang);
        Assert.Equal(["k1"], _settled);

        var server = Task.Run(async () =>
        {
            var ctx = await _server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(4));
            var body = JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync())!;
            ctx.Response.StatusCode = 409;
            await ctx.Response.OutputStream.WriteAsync("""{"error":"knock_taken"}"""u8.ToArray());
            ctx.Response.Close();
            return (ctx.Request.Url!.AbsolutePath, body["knockId"]!.GetValue<string>());
        });
        Assert.Null(await hub.AcceptAsync());
        Assert.Equal(("/sip/intercom/knock/accept", "k2"), await server);
        Assert.Equal((IntercomKnockState.Taken, IntercomKnockRules.NoteTaken), (hub.Card.State, hub.Card.NoteKey));
        Assert.Equal(["k1", "k2"], _settled);

        hub.CloseNote();
        hub.OnKnock(Knock("k2"));
        Assert.Same(IntercomKnockCard.None, hub.Card);
    }

    /// <summary>An accept that reaches no server leaves the knock ringing with the no-server error, to be tapped again;
    /// a close as accepted elsewhere then shows it taken.</summary>
    [Fact]
    public async Task AcceptWithoutAServerKeepsRingingUntilAnotherTakesIt()
    {
        using var hub = Knocks(placed: false);
        hub.OnKnock(Knock("k1"));
        Assert.Null(await hub.AcceptAsync());
        Assert.Equal((IntercomKnockState.Ringing, IntercomKnockRules.ErrorNoServer), (hub.Card.State, hub.Card.ErrorKey));
        Assert.NotNull(hub.ErrorKey);

        hub.OnClosed("k1", "accepted");
        Assert.Equal(IntercomKnockState.Taken, hub.Card.State);
        Assert.Equal(["k1"], _settled);
    }

    public void Dispose() => _server.Close();

    private sealed class Secrets : IIntercomSecrets
    {
        public (string DeviceId, string Secret)? Load(string ownerId, string locationId) => null;
        public void Save(string ownerId, string locationId, string deviceId, string secret) { }
    }
}
