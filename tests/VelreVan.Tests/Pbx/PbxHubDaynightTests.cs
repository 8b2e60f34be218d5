using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Manage.Pbx;

namespace VelreVan.Tests.Pbx;

/// <summary>The PBX status hub's day/night switch — what the overview says about being closed, and a refused switch in the hub's words.</summary>
public sealed class PbxHubDaynightTests : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, (int Status, string Body)> _replies = new(StringComparer.Ordinal);
    readonly List<(string Path, string Body)> _seen = [];
    readonly string _root;
    static readonly PbxScope Scope = new("own-1", "loc-1");

    public PbxHubDaynightTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_root + "/");
        _listener.Start();
        _ = ServeAsync();
        // Writes read this status first, so they carry `baseRev` 7.
        _replies["/pbx/status"] = (200, """{"rev":7}""");
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            lock (_seen) _seen.Add((path, body));
            // The 404 body uses the nested error shape that the hub parses.
            var (status, reply) = _replies.TryGetValue(path, out var r) ? r : (404, "{\"error\":{\"code\":\"not_found\"}}");
            var bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() { _listener.Stop(); _listener.Close(); }

    PbxManageApi Api() => new(new GarvoraHttpClient(), () => _root + "/", _ => Task.FromResult<string?>("id-token"), PbxManageApi.AppFor("1.2", linux: true));

    [Fact]
    public async Task AClosedExchangeReadsClosedAndARefusedOpenSaysItIsWebOnly()
    {
        // An inbound "closed" entry means the exchange is closed now.
        _replies["/pbx/overview"] = (200, """{"rev":7,"pbx":{"status":"running"},"inbound":{"closed":{"by":"phone"}}}""");
        // The refused open gets a 422 with daynight_code_off, which the hub shows as web-only.
        _replies["/pbx/daynight/set"] = (422, """{"error":{"code":"daynight_code_off"}}""");
        var api = Api();

        var overview = await api.OverviewAsync(Scope);
        Assert.True(PbxHubModel.ClosedNow(overview));

        var e = await Assert.ThrowsAsync<PbxManageException>(() => api.DaynightSetAsync(Scope, closed: false));
        Assert.Equal("pmWhyWebOnly", PbxHubModel.DaynightMessage(e));
        var sent = JsonNode.Parse(Assert.Single(_seen, s => s.Path == "/pbx/daynight/set").Body)!;
        // Opening sends `closed` false together with the rev that was read.
        Assert.False((bool?)sent["closed"]);
        Assert.Equal(7, (long?)sent["baseRev"]);
    }

    [Fact]
    public async Task AnOverviewWhoseInboundReadFailedDoesNotKnowWhetherItIsClosed()
    {
        // "inbound" is listed as failed, so its closed entry cannot be trusted and the answer is
        // unknown (null).
        _replies["/pbx/overview"] = (200, """{"rev":7,"failed":["inbound"],"inbound":{"closed":{"by":"phone"}}}""");
        Assert.Null(PbxHubModel.ClosedNow(await Api().OverviewAsync(Scope)));
        // An inbound read without "closed" means open.
        _replies["/pbx/overview"] = (200, """{"rev":7,"inbound":{}}""");
        Assert.False(PbxHubModel.ClosedNow(await Api().OverviewAsync(Scope)));
    }
}
