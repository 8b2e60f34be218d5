using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Garvora.Core.Net;
using Garvora.Voip;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.DeskPhones;

namespace VelreVan.Tests.Home;

/// <summary>Claiming a free desk phone from a live incoming call, FreePhoneClaims posting through
/// PhoneApi.MyDeskPhoneClaimAsync (as PhoneHost wires it) to a loopback API.</summary>
public sealed class FreePhoneClaimTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _root;
    private readonly List<JsonElement> _bodies = [];

    public FreePhoneClaimTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _server.Prefixes.Add(_root + "/");
        _server.Start();
    }

    private async Task Answer(int status, string json)
    {
        var ctx = await _server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // Every claim must post to FreePhoneClaim.Path.
        Assert.Equal(FreePhoneClaim.Path, ctx.Request.Url!.AbsolutePath);
        _bodies.Add(JsonDocument.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync()).RootElement);
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private FreePhoneClaims Claims(Func<string> root)
    {
        var api = new PhoneApi(new GarvoraHttpClient(), root, _ => Task.FromResult<string?>("tok"));
        // Owner and location are always ("own", "loc"), and ownerId in the body comes from here.
        return new FreePhoneClaims((r, ct) => api.MyDeskPhoneClaimAsync(r, ct), _ => ("own", "loc"));
    }

    /// <summary>
    /// Every call has RingKey "rk-1", names free phone "dp-desk4", and gets a PbxCallId built from
    /// its id.
    /// </summary>
    private static PhoneCallView Call(string id) => new(id, false, "+100", "Front desk", VoipCallState.Connected,
        DateTimeOffset.UnixEpoch, PbxCallId: "pbx a/" + id, RingKey: "rk-1", FreePhone: "dp-desk4");

    [Fact]
    public async Task A_tap_on_an_incoming_call_naming_a_free_phone_claims_it_once()
    {
        var claims = Claims(() => _root);
        var claimed = new List<FreePhoneClaimed>();
        claims.Claimed += claimed.Add;
        var call = Call("c1");
        Assert.Equal(FreePhoneClaimState.Ready, claims.StateOf(call));
        // An outgoing call gets no claim state, so no button shows.
        Assert.Null(claims.StateOf(call with { Outgoing = true, Id = "c2" }));

        var server = Answer(200, "{\"label\":\"Desk 4\",\"extension\":\"104\"}");
        var done = await claims.ClaimAsync(call);
        await server;

        Assert.Equal(new FreePhoneClaimState(FreePhoneClaimStage.Done, "DphClaimDone", "Desk 4"), done);
        var body = Assert.Single(_bodies);
        // requestId is built from PbxCallId without the space and slash: "pbx a/c1" gives
        // "claim-pbxac1".
        Assert.Equal(("dp-desk4", "claim-pbxac1", "rk-1", "own"), (body.GetProperty("phoneId").GetString(),
            body.GetProperty("requestId").GetString(), body.GetProperty("ringKey").GetString(), body.GetProperty("ownerId").GetString()));
        Assert.Equal("104", Assert.Single(claimed).Extension);
        // Done shows no button and a second tap posts nothing.
        Assert.Same(done, await claims.ClaimAsync(call));
        Assert.Single(_bodies);
    }

    [Fact]
    public async Task A_refusal_by_code_word_stays_while_a_failure_can_be_tapped_again()
    {
        var root = _root;
        var claims = Claims(() => root);
        // A 409 with code "phone_taken" is a refusal that stays, not a failure to retry.
        var server = Answer(409, "{\"error\":{\"code\":\"phone_taken\",\"message\":\"someone\"}}");
        var refused = await claims.ClaimAsync(Call("c1"));
        await server;
        Assert.Equal((FreePhoneClaimStage.Refused, "DphClaimTaken"), (refused.Stage, refused.MessageKey));
        Assert.False(refused.CanPress);

        // A port nobody serves makes the post fail, so the state is Failed and can be tapped
        // again.
        root = "http://127.0.0.1:1";
        var failed = await claims.ClaimAsync(Call("c2"));
        Assert.Equal((FreePhoneClaimStage.Failed, "DphClaimFailed"), (failed.Stage, failed.MessageKey));
        Assert.True(claims.StateOf(Call("c2"))!.ShowsButton);
        // The call ended: the retry button is gone.
        Assert.Null(claims.StateOf(Call("c2") with { State = VoipCallState.Ended }));
    }

    public void Dispose() => _server.Close();
}
