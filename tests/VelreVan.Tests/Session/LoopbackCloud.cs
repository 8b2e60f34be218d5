using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using VelreVan.Api;

namespace VelreVan.Tests.Session;

/// <summary>A loopback HTTP server standing for the cloud API: each request is answered by the route
/// function (method, path without query, body) and recorded; PhoneApi is built over it as PhoneHost builds it.</summary>
internal sealed class LoopbackCloud : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly Func<string, string, string, (int Status, string Json)> _route;
    public readonly List<(string Method, string Path, string Body)> Seen = [];
    public string Root { get; }

    public LoopbackCloud(Func<string, string, string, (int Status, string Json)> route)
    {
        _route = route;
        // HttpListener takes a fixed port, so a free one is found through a TcpListener on port 0
        // and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = $"http://127.0.0.1:{port}";
        _server.Prefixes.Add(Root + "/");
        _server.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { ctx = await _server.GetContextAsync(); } catch { return; }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            // AbsolutePath drops the query string, so routes and Seen see the bare path.
            var path = ctx.Request.Url!.AbsolutePath;
            // Seen is locked because this loop runs on a pool thread while tests read it.
            lock (Seen) Seen.Add((ctx.Request.HttpMethod, path, body));
            // Requests are answered one at a time, in arrival order.
            var (status, json) = _route(ctx.Request.HttpMethod, path, body);
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public List<string> Paths() { lock (Seen) return Seen.Select(s => s.Path).ToList(); }

    /// <summary>
    /// The token is always "tok".
    /// </summary>
    public PhoneApi Api() => new(new GarvoraHttpClient(), () => Root, _ => Task.FromResult<string?>("tok"));

    public void Dispose() => _server.Close();
}
