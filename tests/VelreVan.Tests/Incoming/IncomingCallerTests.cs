using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.NumberCard;

namespace VelreVan.Tests.Incoming;

/// <summary>The caller card comes from the cloud API (a loopback server here) as the phone's data asks it,
/// names the caller, and opens the client card once on answer.</summary>
public sealed class IncomingCallerTests : IDisposable
{
    private const string Number = "+74951234567";
    private readonly HttpListener _server = new();
    private readonly PhoneApi _api;

    public IncomingCallerTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _server.Prefixes.Add(root + "/");
        _server.Start();
        _api = new PhoneApi(new GarvoraHttpClient(), () => root, _ => Task.FromResult<string?>("tok"));
    }

    /// <summary>Asks the card of <see cref="Number"/>; the server checks the request and answers <paramref name="json"/>.</summary>
    private async Task<PhoneCallerCard?> CardAsync(string json)
    {
        var ask = _api.CallerCardRawAsync("owner-1", "loc-1", Number);
        var ctx = await _server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        using (var reader = new StreamReader(ctx.Request.InputStream))
        {
            var body = JsonNode.Parse(await reader.ReadToEndAsync())!;
            Assert.Equal(("POST", "/admin/calls"), (ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath));
            Assert.Equal(("caller.card", Number, "loc-1"), ((string?)body["action"], (string?)body["phone"], (string?)body["locationId"]));
        }
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
        return (await ask).Card;
    }

    [Fact]
    public async Task CardNamesTheCallerAndOpensTheClientOnceOnAnswer()
    {
        var card = await CardAsync("""
            {"counterparty":{"id":"cp-42","name":"Acme Ltd","kind":"company","tags":["vip"]},"book":{"name":"Ivan Petrov"}}
            """);
        Assert.NotNull(card);
        // The book outranks the counterparty and a signalled name that is only a number.
        Assert.Equal(new CallerNamePick("Ivan Petrov", "book", "Ivan Petrov"),
            IncomingCaller.PickName(Number, "+7 (495) 123-45-67", NumberNameMemo.Empty, card));
        // A number whose name was cleared ignores the book and the signalling; the counterparty still names it.
        var cleared = NumberNameMemo.Empty.With([(Number, " ")]);
        Assert.Equal(new CallerNamePick("Acme Ltd", "crm", "Acme Ltd"),
            IncomingCaller.PickName(Number, "Carol", cleared, card));

        Assert.True(IncomingCaller.External(Number));
        var open = new OpenClientOnAnswer();
        Assert.Equal("cp-42", open.Decide("call-1", true, true, false, card));
        Assert.Null(open.Decide("call-1", true, true, false, card));
        Assert.Equal("https://admin.test/ru/counterparties?cp=cp-42&tab=activity",
            OpenClientOnAnswer.Url(" https://admin.test/app/ ", "ru", "cp-42"));
    }

    [Fact]
    public async Task LimitedCardOrNonHttpsAdminOriginOpensNothing()
    {
        var card = await CardAsync("""{"counterparty":{"id":"cp-7","name":"Acme"},"limited":true}""");
        Assert.Null(new OpenClientOnAnswer().Decide("call-2", true, true, false, card));
        Assert.Null(OpenClientOnAnswer.Url("http://admin.test", "ru", "cp-7"));
    }

    public void Dispose() => _server.Close();
}
