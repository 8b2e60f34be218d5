using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Manage.Pbx;

namespace VelreVan.Tests.Pbx;

/// <summary>"where do this line's calls go" — the PBX's routing-now answer told through the route ledger, as the routes screen loads both.</summary>
public sealed class PbxRouteCheckTests : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, string> _replies = new(StringComparer.Ordinal);
    readonly string _root;
    static readonly PbxScope Scope = new("own-1", "loc-1");
    static readonly PbxText T = (k, a) => a.Length == 0 ? k : k + "(" + string.Join(",", a.Select(x => x.V)) + ")";

    public PbxRouteCheckTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_root + "/");
        _listener.Start();
        _ = ServeAsync();
        // Status supplies the rule names, lines and operator names that turn ids in the
        // routing-now answer into text.
        _replies["/pbx/status"] = """
            {"rev":5,
             "routing":[{"id":"r-night","name":"Night","action":"hangup"},
                        {"id":"r-day","name":"Day desk","action":"extension","extension":"201"}],
             "lines":[{"id":"l1","number":"+10000000","source":{"kind":"trunk","trunkId":"t1"}}],
             "operators":[{"extension":"201","name":"Ann"}]}
            """;
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _replies.TryGetValue(ctx.Request.Url!.AbsolutePath, out var reply);
            var bytes = Encoding.UTF8.GetBytes(reply ?? "{\"error\":\"not_found\"}");
            ctx.Response.StatusCode = reply is null ? 404 : 200;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() { _listener.Stop(); _listener.Close(); }

    async Task<PbxRouteCheck?> CheckAsync(string lineId)
    {
        var api = new PbxManageApi(new GarvoraHttpClient(), () => _root + "/", _ => Task.FromResult<string?>("id-token"), PbxManageApi.AppFor("1.2", linux: true));
        // Routing-now is started before status and awaited after it, so the two requests overlap,
        // as on the routes screen.
        var rn = api.RoutingNowAsync(Scope);
        var canon = PbxRouteCanon.Parse((await api.StatusAsync(Scope)).Raw);
        return PbxRouteChecks.Check(await rn, canon, lineId, T);
    }

    [Fact]
    public async Task TheLineGoesToTheMatchedRuleAndSaysWhyEarlierRulesWereSkipped()
    {
        _replies["/pbx/observations/get"] = """
            {"routingNow":{"timezone":"UTC","lines":[{"lineId":"l1","ruleId":"r-day","dependsOnCaller":true,
              "skipped":[{"ruleId":"r-night","why":"time"},{"ruleId":"r-gone","why":"dead:trunk"},{"ruleId":"r-night","why":"dead:disabled"}]}]}}
            """;

        var check = await CheckAsync("l1");

        Assert.NotNull(check);
        Assert.Null(check.Closed);
        Assert.Equal("pmRchMatched(Day desk)", check.Matched);
        // The extension and the operator's name are joined with " · ".
        Assert.Equal("201 · Ann", check.Result);
        Assert.Equal(["pmRchSkipTime(Night)", "pmRchSkipDead(r-gone)"], check.Skipped);
        Assert.True(check.DependsOnCaller);
        Assert.False(check.Nobody);
    }

    [Fact]
    public async Task RulesThatDidNotRunNeverSayNobodyRingsAndAClosedSwitchedOffLineSaysBoth()
    {
        _replies["/pbx/observations/get"] = """
            {"routingNow":{"rulesExecuted":false,"closed":{"by":"phone"},
              "lines":[{"lineId":"l1","ruleId":"r-night","enabled":false}]}}
            """;

        var check = await CheckAsync("l1");

        Assert.NotNull(check);
        Assert.Null(check.Matched);
        Assert.Equal("pmRchNotExecuted", check.Result);
        Assert.False(check.Nobody);
        // A switched-off line and a closed exchange are both reported, joined with " · ".
        Assert.Equal("pmTrkSwitchedOff · pmInboundClosedPhone(*28)", check.Closed);
        // A line that is not in the routing-now answer gives no check.
        Assert.Null(await CheckAsync("l-other"));
    }
}
