using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Voip;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Intercom;

namespace VelreVan.Tests.Intercom;

/// <summary>The intercom block under a call: a PBX call is checked with the service on a loopback
/// server, a call on a local line is refused on the spot without asking.</summary>
public sealed class CallIntercomHubTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _root;
    private int _requests;

    public CallIntercomHubTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _server.Prefixes.Add(_root + "/");
        _server.Start();
    }

    [Fact]
    public async Task APbxCallIsCheckedWithTheServiceAndALocalLineCallIsRefusedWithoutAsking()
    {
        var place = new IntercomPlace("owner-1", "loc-1", "ws://127.0.0.1:9/intercom", "b", "eu", "inst-1", "en");
        Func<CancellationToken, Task<IntercomPlace?>> placeOf = _ => Task.FromResult<IntercomPlace?>(place);
        var api = new PhoneApi(new GarvoraHttpClient(), () => _root, _ => Task.FromResult<string?>("tok"));
        using var talk = new TalkHub(api, placeOf, () => null, _ => Task.FromResult<string?>("tok"));
        using var intercom = new IntercomHub(api, placeOf, () => null, _ => Task.FromResult("tok"),
            new SecretStoreIntercomSecrets(new MemorySecrets()));
        using var hub = new CallIntercomHub(api, placeOf, intercom, talk, new Host());

        var server = Answer("""{"available":false,"reason":"intercom_off","owner":true}""");
        hub.Follow(new PhoneCallView("c1", true, "sip:101@pbx.test", null, VoipCallState.Connected, DateTimeOffset.UtcNow));
        var (path, body) = await server;
        Assert.Equal("/sip/intercom/from-call/check", path);
        Assert.Contains("\"kind\":\"pbx\"", body);
        Assert.Contains("\"ext\":\"101\"", body);
        await WaitAsync(() => hub.For("c1") is { Checking: false });
        var ui = hub.For("c1")!;
        Assert.False(ui.Enabled);
        Assert.Equal("intercom_off", ui.Reason);
        Assert.True(ui.Owner);

        hub.Follow(new PhoneCallView("c2", false, "202", null, VoipCallState.Connected, DateTimeOffset.UtcNow, LocalLineId: "line-1"));
        await WaitAsync(() => hub.For("c2") is { Checking: false });
        Assert.Equal("not_extension", hub.For("c2")!.Reason);
        Assert.Null(hub.For("c1"));
        Assert.Equal(1, _requests);
    }

    private async Task<(string Path, string Body)> Answer(string json)
    {
        var ctx = await _server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Interlocked.Increment(ref _requests);
        var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
        return (ctx.Request.Url!.AbsolutePath, body);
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

    public void Dispose() => _server.Close();

    private sealed class Host : ICallIntercomHost
    {
        public string DeviceLabel => "Desk";
        public void Hangup(string callId) { }
        public void ShowStand() { }
        public void ShowStaff(string standDeviceId) { }
        public void ShowTalk(TalkSession session) { }
    }

    private sealed class MemorySecrets : ISecretStore
    {
        private readonly ConcurrentDictionary<string, string> _d = new();
        public string? Read(string name) => _d.GetValueOrDefault(name);
        public void Write(string name, string? value) { if (value is null) _d.TryRemove(name, out _); else _d[name] = value; }
        public void Delete(string name) => _d.TryRemove(name, out _);
    }
}
