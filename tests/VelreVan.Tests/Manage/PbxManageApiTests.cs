using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Manage.Pbx;

namespace VelreVan.Tests.Manage;

/// <summary>The PBX manage plane against a loopback server that this test hosts.</summary>
public sealed class PbxManageApiTests : IDisposable
{
    /// <summary>
    /// One record per request as the server received it, including the Idempotency-Key header, so
    /// tests can check what went over the wire.
    /// </summary>
    sealed record Seen(string Method, string Path, string Query, string Body, string? Idempotency);

    readonly HttpListener _listener = new();
    readonly List<Seen> _seen = [];
    readonly Dictionary<string, (int Status, string Body)> _replies = new(StringComparer.Ordinal);
    readonly string _root;
    /// <summary>
    /// Every call gets this token, so a hung request fails the test after 20 seconds instead of
    /// stalling the run.
    /// </summary>
    readonly CancellationTokenSource _life = new(TimeSpan.FromSeconds(20));

    public PbxManageApiTests()
    {
        // Port 0 lets the OS pick a free port. The probe is stopped so that HttpListener can bind
        // that port, which leaves a short window where another process could take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_root + "/");
        _listener.Start();
        // Fire-and-forget loop that ends when the listener stops and `GetContextAsync` throws.
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // The body is read before the request is recorded, so `Seen.Body` holds what the
            // client posted.
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var path = ctx.Request.Url!.AbsolutePath;
            lock (_seen) _seen.Add(new(ctx.Request.HttpMethod, path, ctx.Request.Url.Query, body, ctx.Request.Headers["Idempotency-Key"]));
            // Any path without a canned reply gets a 404 with a JSON error body.
            var (status, reply) = _replies.TryGetValue(path, out var r) ? r : (404, "{\"error\":\"not_found\"}");
            var bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// By default a token is always present; passing a delegate that returns null simulates a
    /// signed-out user.
    /// </summary>
    PbxManageApi Api(Func<CancellationToken, Task<string?>>? token = null) =>
        new(new GarvoraHttpClient(), () => _root + "/", token ?? (_ => Task.FromResult<string?>("id-token")), PbxManageApi.AppFor("1.2", linux: true));

    static readonly PbxScope Scope = new("own-1", "loc-1");

    public void Dispose() { _listener.Stop(); _listener.Close(); _life.Dispose(); }

    [Fact]
    public async Task TrunkAddSendsThePasswordOnlyAsASecretWithScopeAndKey()
    {
        _replies["/pbx/status"] = (200, "{\"rev\":7}");
        _replies["/pbx/trunks/add"] = (200, "{\"ok\":true,\"trunk\":{\"id\":\"t-1\"}}");
        var password = new PbxSecret("s3cret-pass".AsSpan());

        // The JSON carries its own "password", but the body that is sent must hold the secret
        // instead.
        var r = await Api().AddTrunkAsync(Scope, new JsonObject { ["name"] = "Main", ["password"] = "leak" }, password, _life.Token);

        Assert.Equal("t-1", r.GetProperty("trunk").GetProperty("id").GetString());
        var add = Assert.Single(_seen, s => s.Path == "/pbx/trunks/add");
        Assert.Equal("POST", add.Method);
        var sent = JsonNode.Parse(add.Body)!.AsObject();
        Assert.Equal("s3cret-pass", (string?)sent["password"]);
        Assert.Equal("loc-1", (string?)sent["locationId"]);
        Assert.Equal("own-1", (string?)sent["ownerId"]);
        // `baseRev` 7 comes from the /pbx/status read that the add makes first.
        Assert.Equal(7, (long?)sent["baseRev"]);
        Assert.False(string.IsNullOrEmpty(add.Idempotency));
        // After sending, the secret must no longer hold the password.
        Assert.True(password.IsWiped);
    }

    [Fact]
    public async Task StaffAddKeepsTheOneTimePasswordOutOfTheReply()
    {
        _replies["/pbx/status"] = (200, "{\"rev\":3}");
        _replies["/pbx/operators/add"] = (200,
            "{\"operator\":{\"id\":\"op-5\",\"extension\":\"205\",\"displayName\":\"Ann\"},\"password\":\"otp-123\",\"sipUsername\":\"205\",\"sipDomain\":\"pbx.example\"}");

        var added = await Api().AddOperatorAsync(Scope, new JsonObject { ["displayName"] = "Ann" }, _life.Token);

        Assert.Equal("op-5", added.Operator.Id);
        Assert.Equal("205", added.Login);
        Assert.Equal("pbx.example", added.Server);
        Assert.Equal("otp-123", added.Password.Reveal());
        // `ToString` shows only the mask, so logging the result does not print the one-time
        // password.
        Assert.Equal(PbxManageRedactor.Mask, added.Password.ToString());
    }

    [Fact]
    public async Task ARouteWriteThatMeetsANewerRevisionReloadsTheCanon()
    {
        _replies["/pbx/status"] = (200, "{\"rev\":4}");
        _replies["/pbx/routing/set"] = (409, "{\"error\":{\"code\":\"revision_conflict\",\"details\":{\"rev\":9}}}");
        var api = Api();
        // Reading status first makes rev 4 the canon that the write sends as `baseRev`.
        await api.StatusAsync(Scope, _life.Token);

        var e = await Assert.ThrowsAsync<PbxManageException>(() =>
            api.RoutingUpsertAsync(Scope, new JsonArray(new JsonObject { ["id"] = "r1", ["action"] = "extension" }), _life.Token));

        Assert.Equal(PbxErrorAction.ReloadCanon, e.Action);
        Assert.Equal("pmErrChangedElsewhere", e.Key);
        Assert.Equal(9, e.ServerRev);
        Assert.True(api.Canon.Stale);
        // The write carried the rev it last knew (4), not the server's rev (9).
        Assert.Equal(4, (long?)JsonNode.Parse(_seen.Last().Body)!["baseRev"]);
    }

    [Fact]
    public async Task RuleReadsGoAsGetWithTheScopeAndFailuresResolveThroughTheContract()
    {
        _replies["/pbx/callTranslate/get"] = (200, "{\"callTranslate\":{\"enabled\":true}}");

        await Api().CallTranslateAsync(Scope, _life.Token);

        var get = Assert.Single(_seen);
        Assert.Equal("GET", get.Method);
        Assert.Contains("locationId=loc-1", get.Query);
        Assert.Contains("ownerId=own-1", get.Query);
        // A GET puts the scope in the query string and sends no body.
        Assert.Equal("", get.Body);

        var signedOut = await Assert.ThrowsAsync<PbxManageException>(() => Api(_ => Task.FromResult<string?>(null)).CallTranslateAsync(Scope, _life.Token));
        Assert.Equal(401, signedOut.Status);
        // Without a token, no request reaches the server.
        Assert.Single(_seen);

        _replies["/pbx/recording/configure"] = _replies["/pbx/security/unblock"] = (200, "{\"ok\":true,\"rev\":5}");
        await Api().SaveRuleAsync(PbxRulesApi.Endpoint(PbxRuleCard.Recording), Scope, new JsonObject { ["mode"] = "all" }, 4, _life.Token);
        await Api().SaveRuleAsync(PbxRulesApi.Endpoint(PbxRuleCard.Security), Scope, PbxRulesModel.UnblockBody("192.0.2.7")!, 4, _life.Token);
        Assert.Equal(["/pbx/recording/configure", "/pbx/security/unblock"], _seen.Skip(1).Select(s => s.Path));
        // Once the listener stops, the connection fails and the error must be reported as offline,
        // not as a server answer.
        _listener.Stop();
        var offline = await Assert.ThrowsAsync<PbxManageException>(() => Api().CallTranslateAsync(Scope, _life.Token));
        Assert.True(offline.Offline);
        Assert.Equal("pmErrOffline", offline.Key);
    }
}
