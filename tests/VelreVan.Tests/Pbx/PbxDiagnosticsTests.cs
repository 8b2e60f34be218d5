using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Manage.Pbx;

namespace VelreVan.Tests.Pbx;

/// <summary>The PBX call-chain self-test and the change audit, read through the manage plane as the diagnostics screens read them.</summary>
public sealed class PbxDiagnosticsTests : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, string> _replies = new(StringComparer.Ordinal);
    readonly List<string> _queries = [];
    readonly string _root;
    static readonly PbxScope Scope = new("own-1", "loc-1");
    /// <summary>
    /// Renders a key with its arguments in parentheses, e.g. "pmStUnknownCode(brand_new_code)", so
    /// asserts can read which text and values were chosen.
    /// </summary>
    static readonly PbxText T = (k, a) => a.Length == 0 ? k : k + "(" + string.Join(",", a.Select(x => x.V)) + ")";

    public PbxDiagnosticsTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_root + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            lock (_queries) _queries.Add(ctx.Request.Url!.Query);
            // A path without a reply gets a 404.
            _replies.TryGetValue(ctx.Request.Url!.AbsolutePath, out var reply);
            var bytes = Encoding.UTF8.GetBytes(reply ?? "{\"error\":\"not_found\"}");
            ctx.Response.StatusCode = reply is null ? 404 : 200;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() { _listener.Stop(); _listener.Close(); }

    PbxManageApi Api() => new(new GarvoraHttpClient(), () => _root + "/", _ => Task.FromResult<string?>("id-token"), PbxManageApi.AppFor("1.2", linux: true));

    [Fact]
    public async Task TheFirstFailedLinkNamesTheProblemAndCarriesItsFix()
    {
        // The last check has no id and is left out of the rows; the answer's "ok" verdict is not
        // trusted over the checks.
        _replies["/pbx/selftest/run"] = """
            {"verdict":"ok","checks":[
              {"id":"account","status":"ok"},
              {"id":"extensions","status":"warn","code":"extensions_offline"},
              {"id":"line","status":"fail","code":"trunk_unreachable","detail":"  "},
              {"id":"routing","status":"fail","code":"brand_new_code"},
              {"status":"fail","code":"no_line"}]}
            """;

        var rows = PbxDiag.Rows((await Api().SelftestAsync(Scope))!);

        Assert.Equal(["account", "extensions", "line", "routing"], rows.Select(r => r.Id));
        var first = Assert.Single(rows, r => r.First);
        Assert.Equal("line", first.Id);
        // trunk_unreachable points the user at the trunks screen.
        Assert.Equal(PbxDiagFix.Trunks, first.Fix);
        Assert.Null(first.Detail);
        // The verdict is derived from the rows, so it is an error despite "ok" in the answer.
        Assert.Equal(("pmChainBroken(pmChainNumber)", PbxLevel.Error), PbxDiag.Verdict(rows, T));
        Assert.Null(rows[0].Fix);
        // An unknown code falls back to a generic text that carries the raw code.
        Assert.Equal("pmStUnknownCode(brand_new_code)", rows[3].Text(T));
    }

    [Fact]
    public async Task AnAnswerWithoutChecksIsNoVerdictNotAllClear()
    {
        _replies["/pbx/selftest/run"] = """{"verdict":"ok"}""";
        // Without checks there is nothing to judge, so the result is null rather than all clear.
        Assert.Null(await Api().SelftestAsync(Scope));
    }

    [Fact]
    public async Task AuditRowsFallIntoTheirSectionGroupsAndTheCursorPagesOn()
    {
        // a4 has no time and is dropped; "somethingNew" lands in Other.
        _replies["/dashboard/pbxAuditLog"] = """
            {"next":"cur-2","entries":[
              {"id":"a1","at":"2026-12-01T10:00:00Z","sections":["trunks"],"actor":{"kind":"user","name":"Ann"},"via":{"iface":"app"}},
              {"id":"a2","at":"2026-12-01T10:01:00Z","sections":["ringGroups"]},
              {"id":"a3","at":"2026-12-01T10:02:00Z","sections":["somethingNew"]},
              {"id":"a4","sections":["trunks"]}]}
            """;
        var api = Api();

        var page = (await api.AuditAsync(Scope, null))!;
        // The second page request uses the cursor from the first; the server returns the same
        // body, so only the query is checked.
        await api.AuditAsync(Scope, page.Next);

        Assert.Equal(["a1", "a2", "a3"], page.Rows.Select(r => r.Id));
        Assert.Equal(["a1"], PbxDiag.Filter(page.Rows, PbxAuditGroup.Trunks).Select(r => r.Id));
        Assert.Equal(["a2"], PbxDiag.Filter(page.Rows, PbxAuditGroup.Routes).Select(r => r.Id));
        Assert.Equal(PbxAuditGroup.Other, page.Rows[2].Group);
        // A null group filter returns every row.
        Assert.Equal(3, PbxDiag.Filter(page.Rows, null).Count);
        Assert.DoesNotContain("before=", _queries[0]);
        Assert.Contains("before=cur-2", _queries[1]);
        // Later pages ask for 50 rows.
        Assert.Contains("limit=50", _queries[1]);
    }
}
