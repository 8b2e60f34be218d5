using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Tasks;

namespace VelreVan.Tests.Lines;

/// <summary>Callback tasks as the task hub joins them: PhoneTaskService over PhoneApi against a loopback cloud API, its
/// outbox, and the CallbackTaskBook that turns offers into toasts.</summary>
public sealed class CallbackTaskTests : IDisposable
{
    private const long Now = 1_700_000_000_000;
    private const string Offered = """{"id":"t1","phone":"+15550100","source":"task","status":"new","locationId":"loc","missedAtMs":1,"offer":{"state":"searching","round":2,"offeredTo":["me"]}}""";
    private const string Taken = """{"id":"t1","phone":"+15550100","source":"task","status":"new","locationId":"loc","missedAtMs":1,"assignee":{"sub":"me","name":"Me"}}""";
    private readonly HttpListener _server = new();
    private readonly List<JsonObject> _seen = [];
    private Func<JsonObject, (int Status, string Json)> _answer = _ => (500, "{}");
    private readonly PhoneTaskService _tasks;

    public CallbackTaskTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _server.Prefixes.Add(root + "/");
        _server.Start();
        _ = ServeAsync();
        var api = new PhoneApi(new GarvoraHttpClient(), () => root, _ => Task.FromResult<string?>("tok"));
        _tasks = new PhoneTaskService(api, () => new TaskScope("own", "loc", "me"),
            new TaskOutbox(new MemoryStore(), () => Now), () => Now);
    }

    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _server.GetContextAsync(); } catch (Exception) { return; }
            var body = (JsonObject)JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync())!;
            (int status, string json) = body["action"]!.GetValue<string>() switch
            {
                "callbacks.policy.get" => (200, """{"policy":{"tasks":{"snoozeMin":30}}}"""),
                "callbacks.list" => (200, $$"""{"items":[{{Offered}}],"updatedAtMs":100,"me":"me"}"""),
                _ => _answer(body),
            };
            lock (_seen) _seen.Add(body);
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    private string[] Actions() { lock (_seen) return _seen.Select(b => b["action"]!.GetValue<string>()).ToArray(); }

    /// <summary>A pushed offer fetches its task and sounds once; claiming it takes it for me and the book lets it go.</summary>
    [Fact]
    public async Task PushedOfferIsFetchedToastedAndClaimedForMe()
    {
        var book = new CallbackTaskBook();
        Assert.True(book.Offer(new CallbackTaskSignal(CallbackTaskSignal.SignalKind.Offer, "t1", 2, "loc"), Now));
        var task = await _tasks.EnsureAsync("t1");
        Assert.NotNull(task);
        Assert.True(CallbackTaskRules.OfferedTo(task, _tasks.Me, Now));
        Assert.Equal(30, _tasks.Policy.SnoozeMin);
        var plan = book.Plan(busy: false, _tasks.Policy, Now);
        Assert.Equal(("t1", "t1"), (Assert.Single(plan.Shown).TaskId, plan.SoundFor));
        // The same round pushed again is no news.
        Assert.False(book.Offer(new CallbackTaskSignal(CallbackTaskSignal.SignalKind.Offer, "t1", 2, "loc"), Now));

        _answer = b => b["case"]!["op"]!.GetValue<string>() == "claim" && b["itemId"]!.GetValue<string>() == "t1"
            ? (200, $$"""{"item":{{Taken}},"items":[{{Taken}}],"updatedAtMs":200,"me":"me"}""")
            : (400, """{"error":{"code":"bad"}}""");
        Assert.IsType<CallbackCaseResult.Ok>(await _tasks.ClaimAsync(task));
        var mine = _tasks.Item("t1")!;
        Assert.Equal(new TaskBadge.Taken("Me", true), CallbackTaskRules.Badge(mine, "me", Now));
        Assert.Empty(_tasks.Outbox.Of("me"));
        Assert.True(book.Reconcile(_tasks.Current!.Items.Values, _tasks.Me, "loc", Now));
        Assert.Empty(book.Held);
    }

    /// <summary>A claim someone else holds comes back with their name, leaves the outbox and forces a fresh list; a server
    /// failure keeps the claim in the outbox for later.</summary>
    [Fact]
    public async Task HeldClaimRefreshesAndAFailedOneStaysQueued()
    {
        await _tasks.RefreshAsync();
        var task = _tasks.Item("t1")!;
        _answer = _ => (409, """{"error":{"code":"case_held"},"holder":{"name":"Carol"}}""");
        Assert.Equal(new CallbackCaseResult.Held("Carol"), await _tasks.ClaimAsync(task));
        Assert.Empty(_tasks.Outbox.Of("me"));
        var until = DateTime.UtcNow.AddSeconds(4);
        while (Actions().Count(a => a == "callbacks.list") < 2) { Assert.True(DateTime.UtcNow < until); await Task.Delay(20); }

        _answer = _ => (503, "");
        Assert.Same(CallbackCaseResult.RetryLater.Instance, await _tasks.ClaimAsync(task));
        Assert.Equal("claim:t1", Assert.Single(_tasks.Outbox.Of("me")).Key);
    }

    /// <summary>Writes queued for another tenant or location of the same person are sent with a refresh, but their
    /// answers, which carry their own scope's list, do not replace the inbox of the scope on screen.</summary>
    [Fact]
    public async Task QueuedWritesOfAnotherScopeDoNotReplaceTheCurrentInbox()
    {
        const string Other = """{"id":"t8","phone":"+15550108","source":"task","status":"new","locationId":"loc","missedAtMs":1}""";
        const string Elsewhere = """{"id":"t9","phone":"+15550109","source":"task","status":"new","locationId":"loc-2","missedAtMs":1}""";
        _tasks.Outbox.Submit("claim:t8", "me", "other-own", "t8", new JsonObject { ["op"] = "claim" });
        _tasks.Outbox.Submit("claim:t9", "me", "own", "t9", new JsonObject { ["op"] = "claim" });
        _answer = b => b["itemId"]!.GetValue<string>() == "t8"
            ? (200, $$"""{"item":{{Other}},"items":[{{Other}}],"updatedAtMs":300,"me":"me"}""")
            : (200, $$"""{"item":{{Elsewhere}},"items":[{{Elsewhere}}],"updatedAtMs":300,"me":"me"}""");

        Assert.True(await _tasks.RefreshAsync());

        Assert.Empty(_tasks.Outbox.Of("me"));
        Assert.Equal(["t1"], _tasks.Current!.Items.Keys);
        Assert.Equal(100, _tasks.Current.UpdatedAtMs);
    }

    public void Dispose()
    {
        _server.Close();
    }

    /// <summary>The outbox file of the app (JsonFileTaskOutboxStore lives in the WPF part), kept in memory.</summary>
    private sealed class MemoryStore : ITaskOutboxStore
    {
        private string _json = "";
        public string Load() => _json;
        public void Save(string json) => _json = json;
    }
}
