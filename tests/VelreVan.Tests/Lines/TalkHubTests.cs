using System.Net;
using System.Net.Sockets;
using VelreVan.Api;
using VelreVan.Intercom;
using Garvora.Core.Net;

namespace VelreVan.Tests.Lines;

/// <summary>Walkie-talkie talk as PhoneHost joins it: a TalkHub over PhoneApi and the intercom place, against a loopback
/// cloud API whose roster the test sets.</summary>
public sealed class TalkHubTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _root;
    private string _roster = """{"available":false,"reason":"no_balance"}""";
    private readonly TalkHub _talk;

    public TalkHubTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _server.Prefixes.Add(_root + "/");
        _server.Start();
        _ = ServeAsync();
        var api = new PhoneApi(new GarvoraHttpClient(), () => _root, _ => Task.FromResult<string?>("tok"));
        var place = new IntercomPlace("own", "loc", _root.Replace("http", "ws") + "/ws", "brand", "cloud", "install-1", "en");
        _talk = new TalkHub(api, _ => Task.FromResult<IntercomPlace?>(place), () => null, _ => Task.FromResult<string?>("tok"));
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _server.GetContextAsync(); } catch (Exception) { return; }
            (int status, string json) = ctx.Request.Url!.AbsolutePath switch
            {
                "/sip/talk/roster" => (200, _roster),
                "/sip/talk" => (200, """{"talks":[{"talkId":"t1"},{"talkId":"t2"}]}"""),
                "/sip/intercom/stands" => (200, "{}"),
                "/sip/talk/start" => (409, """{"error":"refused","reason":"group_too_big"}"""),
                _ => (404, "{}"),
            };
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(json));
            ctx.Response.Close();
        }
    }

    /// <summary>The talk button: greyed with its reason while the roster is closed, then shown with the open talks; only
    /// roster colleagues can be picked.</summary>
    [Fact]
    public async Task TheTalkButtonFollowsTheRoster()
    {
        var changes = 0;
        _talk.Changed += () => Interlocked.Increment(ref changes);
        await _talk.RefreshEntryAsync();
        Assert.Equal(new TalkEntry(true, "CtrWhyNoBalance", 0), _talk.Entry);
        Assert.Equal(TalkLinkStatus.Off, _talk.LinkStatus);

        _roster = """{"available":true,"myExt":"101","colleagues":[{"ext":"102","label":"Bob"}]}""";
        await _talk.RefreshEntryAsync();
        Assert.Equal(new TalkEntry(true, null, 2), _talk.Entry);
        Assert.Equal(["t1", "t2"], _talk.OpenTalks.Select(t => t.TalkId));
        Assert.True(_talk.CanTalkTo("102"));
        Assert.False(_talk.CanTalkTo("103"));
        Assert.True(changes >= 2);
    }

    /// <summary>Starting a talk with oneself is refused at once; a start the server refuses gives the key of its reason.</summary>
    [Fact]
    public async Task RefusedStartsGiveTheirAlertKeys()
    {
        _roster = """{"available":true,"myExt":"101","colleagues":[{"ext":"102"}]}""";
        await _talk.LoadRosterAsync();
        Assert.Equal(new TalkStartResult(null, "CtrTkErrSelf"), await _talk.StartAsync("101", null));
        Assert.Equal(new TalkStartResult(null, "CtrTkErrGroupBig"), await _talk.StartAsync("", "sales"));
        Assert.Null(_talk.Session);
    }

    public void Dispose()
    {
        _talk.Dispose();
        _server.Close();
    }
}
