using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Offline;

namespace VelreVan.Tests.Home;

/// <summary>Availability toggles made offline wait in the AvailabilityQueue and go out through
/// PhoneApi (wired as PhoneHost wires it) to a loopback API once the network is back.</summary>
public sealed class AvailabilityQueueTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _root;
    private readonly List<(string Path, string Body)> _seen = [];

    public AvailabilityQueueTests()
    {
        // Port 0 lets the OS pick a free port. The probe frees it again so HttpListener can take
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _server.Prefixes.Add(_root + "/");
        _server.Start();
    }

    private async Task Answer(int status, string json)
    {
        // The 10 s limit fails a test whose request never arrives, instead of letting it hang.
        var ctx = await _server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
        lock (_seen) _seen.Add((ctx.Request.Url!.AbsolutePath, body));
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>
    /// The send delegate picks the DND or the pause call by the intent's kind.
    /// </summary>
    private static AvailabilityQueue Queue(PhoneApi api, Func<long> now) => new(async i =>
    {
        if (i.Kind == AvailabilityKind.Dnd) await api.SetMyDndAsync(i.OwnerId, i.LocationId, i.On);
        else await api.SetMyPauseAsync(i.OwnerId, i.LocationId, i.On);
    }, now);

    [Fact]
    public async Task An_offline_toggle_stays_queued_and_goes_out_once_the_api_answers()
    {
        // The test never serves port 1, so the first flush fails the way it would offline.
        var root = "http://127.0.0.1:1";
        // The clock is in milliseconds. The lambda reads this local, so the test can move time
        // forward.
        long now = 1_000_000;
        var queue = Queue(new PhoneApi(new GarvoraHttpClient(), () => root, _ => Task.FromResult<string?>("tok")), () => now);
        var applied = new List<AvailabilityIntent>();
        queue.Applied += applied.Add;
        var dnd = new AvailabilityIntent(AvailabilityKind.Dnd, true, now, "own", "loc");
        // fact: false marks a change the user made, as opposed to state read back from the server.
        queue.Put(dnd, fact: false);

        // A failed send keeps the intent queued.
        await queue.FlushAsync();
        Assert.Equal([dnd], queue.Items);

        // The lambda captures root, so the next request goes to the listener.
        root = _root;
        now += 60_000;
        var server = Answer(200, "{\"dndControl\":{\"on\":true}}");
        await queue.FlushAsync();
        await server;

        Assert.Empty(queue.Items);
        Assert.Equal([dnd], applied);
        var (path, body) = Assert.Single(_seen);
        Assert.Equal("/sip/my-dnd", path);
        Assert.Contains("\"on\":true", body);
    }

    [Fact]
    public async Task A_stale_toggle_waits_for_the_owner_and_a_rejected_one_is_dropped_and_reported()
    {
        long now = 1_000_000;
        var queue = Queue(new PhoneApi(new GarvoraHttpClient(), () => _root, _ => Task.FromResult<string?>("tok")), () => now);
        var failed = new List<(AvailabilityIntent, PhoneApiException)>();
        queue.Failed += (i, e) => failed.Add((i, e));

        // Agreeing with the state read back: nothing to send.
        queue.Put(new(AvailabilityKind.Pause, true, now, "own", "loc"), fact: true);
        Assert.Empty(queue.Items);

        var pause = new AvailabilityIntent(AvailabilityKind.Pause, true, now, "own", "loc");
        queue.Put(pause, fact: false);
        // One millisecond past FreshMs makes the intent stale. The flush then holds it with
        // NeedsConfirm and sends nothing.
        now += AvailabilityIntents.FreshMs + 1;
        await queue.FlushAsync();
        var waiting = Assert.Single(queue.Items);
        Assert.True(waiting.NeedsConfirm);
        Assert.Empty(_seen);

        var server = Answer(403, "{\"error\":{\"code\":\"no_right\"}}");
        // Confirming sends it. The 403 drops it from the queue and raises Failed with the status
        // and code word.
        await queue.ConfirmAsync(waiting);
        await server;

        Assert.Empty(queue.Items);
        var (i, e) = Assert.Single(failed);
        Assert.Equal(waiting, i);
        Assert.Equal((403, "no_right"), (e.Status, e.Code));
        Assert.Equal("/sip/my-pause", Assert.Single(_seen).Path);
    }

    /// <summary>PhoneHost's ApiPaOpsCloud: the PA request goes to PhoneApi for the signed-in place.</summary>
    private sealed class ApiCloud(PhoneApi api) : IPaOpsCloud
    {
        public Task<PhonePaAnswer> SendAsync(PaCloudCall call, PhonePaArgs pa, CancellationToken ct) =>
            api.MyPaAsync(call.Path, "own", "loc", call.Body, pa, ct);
    }

    [Fact]
    public async Task Without_a_line_or_network_the_ops_engine_reports_the_dnd_switch_offline()
    {
        var api = new PhoneApi(new GarvoraHttpClient(), () => "http://127.0.0.1:1", _ => Task.FromResult<string?>("tok"));
        // No cloud answers here, so the DND switch comes back Offline on the cloud path.
        var ops = new PaOpsEngine(() => "u1|line", new ApiCloud(api), new MemoryPaOpsStore(), () => 1_000);

        var r = await ops.RunAsync(PaOpRequest.Dnd(true));

        Assert.True(r.Offline);
        Assert.Equal(PaOpPath.Cloud, r.Path);
    }

    public void Dispose() => _server.Close();
}
