using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using VelreVan.Api;

namespace VelreVan.Tests.Calllog;

/// <summary>A cloud API on 127.0.0.1 that the test answers one request at a time, and a PhoneApi pointed at it.</summary>
internal sealed class LoopbackApi : IDisposable
{
    private readonly HttpListener _server = new();

    public LoopbackApi()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = $"http://127.0.0.1:{port}";
        _server.Prefixes.Add(Root + "/");
        _server.Start();
        Api = new PhoneApi(new GarvoraHttpClient(), () => Root, _ => Task.FromResult<string?>("tok"));
    }

    public string Root { get; }
    public PhoneApi Api { get; }

    /// <summary>Answers the next request with the given status and JSON body; gives back "METHOD path?query" and the request body.</summary>
    public async Task<(string Line, string Body)> Answer(int status, string json)
    {
        var ctx = await _server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var body = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
        return (ctx.Request.HttpMethod + " " + ctx.Request.Url!.PathAndQuery, body);
    }

    public void Dispose() => _server.Close();
}
