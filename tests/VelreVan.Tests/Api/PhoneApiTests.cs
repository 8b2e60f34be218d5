using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using VelreVan.Api;

namespace VelreVan.Tests.Api;

/// <summary>PhoneApi against a loopback HTTP server this test hosts: the API root comes from the
/// setting delegate on every request, the bearer token is sent, and failures map to PhoneApiException.</summary>
public sealed class PhoneApiTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _root;
    private readonly List<(string Method, string Url, string? Auth)> _seen = [];

    public PhoneApiTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _server.Prefixes.Add(_root + "/");
        _server.Start();
    }

    /// <summary>Answers the next request with the given status and JSON body.</summary>
    private async Task Answer(int status, string json)
    {
        var ctx = await _server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        lock (_seen) _seen.Add((ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, ctx.Request.Headers["Authorization"]));
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private PhoneApi Api(Func<string> root, string? token = "tok") =>
        new(new GarvoraHttpClient(), root, _ => Task.FromResult(token));

    [Fact]
    public async Task Requests_go_to_the_root_the_setting_gives_with_the_path_scope_and_bearer()
    {
        var root = _root + "/";
        var api = Api(() => root);
        var server = Answer(200, "{\"extension\":\"101\"}");
        await api.MyExtensionAsync("own 1", "loc&2");
        await server;
        var (method, url, auth) = Assert.Single(_seen);
        Assert.Equal("GET", method);
        Assert.StartsWith("/sip/my-extension?", url);
        Assert.Contains("locationId=loc%262", url);
        Assert.Contains("ownerId=own%201", url);
        Assert.Equal("Bearer tok", auth);

        // The root is read again on the next call: a changed setting applies at once.
        root = "http://127.0.0.1:1";
        var e = await Assert.ThrowsAsync<PhoneApiException>(() => api.MyExtensionAsync("o", "l"));
        Assert.True(e.Offline);
        Assert.Equal("offline", e.Code);
        Assert.Single(_seen);
    }

    [Fact]
    public async Task Failures_map_to_status_and_the_server_error_code()
    {
        var api = Api(() => _root);
        var server = Answer(409, "{\"error\":{\"code\":\"executor_feature_required\",\"message\":\"old pbx\"}}");
        var e = await Assert.ThrowsAsync<PhoneApiException>(() => api.MyExtensionAsync("o", "l"));
        await server;
        Assert.Equal(409, e.Status);
        Assert.Equal("executor_feature_required", e.Code);
        Assert.True(e.PbxFeatureMissing);

        server = Answer(404, "");
        e = await Assert.ThrowsAsync<PhoneApiException>(() => api.MyExtensionAsync("o", "l"));
        await server;
        Assert.True(e.NotDeployed);

        // Without a token nothing is sent: a local 401.
        e = await Assert.ThrowsAsync<PhoneApiException>(() => Api(() => _root, token: null).MyExtensionAsync("o", "l"));
        Assert.Equal((401, "not_signed_in"), (e.Status, e.Code));
        Assert.Equal(2, _seen.Count);
    }

    public void Dispose() => _server.Close();
}
