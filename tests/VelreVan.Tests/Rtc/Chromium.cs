using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Voip.Rtc;

namespace VelreVan.Tests.Rtc;

/// <summary>Runs where Debian's chromium is installed (.ci/run installs it); elsewhere it is reported as skipped.</summary>
internal sealed class ChromiumFactAttribute : FactAttribute
{
    public ChromiumFactAttribute()
    {
        // Setting Skip in the constructor makes xUnit report the test as skipped instead of
        // failing when the binary is absent.
        if (!File.Exists(Chromium.Path)) Skip = "needs Debian's chromium at " + Chromium.Path;
    }
}

/// <summary>The media page tests wait within 20 s for each step.</summary>
internal static class PageWait
{
    public static Task Wait(Task t) => t.WaitAsync(TimeSpan.FromSeconds(20));
    public static Task<T> Wait<T>(Task<T> t) => t.WaitAsync(TimeSpan.FromSeconds(20));

    /// <summary>Checks the condition every 100 ms until it holds; fails with <paramref name="what"/> after 20 s.</summary>
    public static async Task Until(Func<Task<bool>> condition, string what)
    {
        // The deadline is checked only after a failed poll, so the condition always gets at least
        // one try. Each poll is itself bounded to 20 s by Wait.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!await Wait(condition()))
        {
            Assert.True(DateTime.UtcNow < until, what + " within 20 s");
            await Task.Delay(100);
        }
    }
}

/// <summary>One headless Chromium with fake audio devices, reached over its DevTools socket.</summary>
internal sealed class Chromium : IAsyncDisposable
{
    public const string Path = "/usr/bin/chromium";
    private readonly Process _proc;
    private readonly string _dir;
    private readonly ClientWebSocket _ws = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _calls = new();
    private readonly ConcurrentDictionary<string, PageHost> _pages = new();
    private readonly SemaphoreSlim _send = new(1, 1);
    private int _id;

    private Chromium(Process proc, string dir) { _proc = proc; _dir = dir; }

    public static async Task<Chromium> StartAsync()
    {
        // A fresh profile directory per browser means the DevToolsActivePort file read below can
        // only be this process's.
        string dir = Directory.CreateTempSubdirectory("chromium-").FullName;
        var psi = new ProcessStartInfo(Path)
        {
            ArgumentList =
            {
                "--headless=new", "--no-sandbox", "--disable-gpu", "--no-first-run", "--user-data-dir=" + dir,
                "--remote-debugging-port=0", "--use-fake-ui-for-media-stream", "--use-fake-device-for-media-stream",
                "--allow-loopback-in-peer-connection", "--autoplay-policy=no-user-gesture-required", "about:blank",
            },
            RedirectStandardError = true, RedirectStandardOutput = true,
        };
        var c = new Chromium(Process.Start(psi)!, dir);
        // Both redirected streams are drained asynchronously, so a full pipe buffer cannot stall
        // the browser.
        c._proc.ErrorDataReceived += (_, _) => { };
        c._proc.BeginErrorReadLine();
        c._proc.BeginOutputReadLine();
        string portFile = System.IO.Path.Combine(dir, "DevToolsActivePort");
        var until = DateTime.UtcNow.AddSeconds(20);
        // The file can be seen before it is complete, so this waits until it holds both lines: the
        // port, then the browser's socket path.
        while (!File.Exists(portFile) || File.ReadAllLines(portFile).Length < 2)
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("chromium did not start");
            await Task.Delay(100);
        }
        var lines = File.ReadAllLines(portFile);
        await c._ws.ConnectAsync(new Uri($"ws://127.0.0.1:{lines[0]}{lines[1]}"), CancellationToken.None);
        _ = Task.Run(c.ReadLoop);
        return c;
    }

    public async Task<PageHost> OpenPageAsync()
    {
        string target = (string)(await Call("Target.createTarget", new JsonObject { ["url"] = "about:blank" }))["targetId"]!;
        // With flatten=true, the tab's traffic shares this one socket, tagged with sessionId. Call
        // and ReadLoop rely on that.
        string session = (string)(await Call("Target.attachToTarget", new JsonObject { ["targetId"] = target, ["flatten"] = true }))["sessionId"]!;
        var page = new PageHost(this, session);
        // The page is registered before any domain is enabled, so events sent right after enabling
        // are routed to it.
        _pages[session] = page;
        await Call("Page.enable", new JsonObject(), session);
        await Call("Runtime.enable", new JsonObject(), session);
        // The binding and the injected script stand in for WebView2's window.chrome.webview.
        // postMessage leaves as a JSON string through garvoraOut, and __garvoraIn hands host
        // messages to listeners as { data }.
        await Call("Runtime.addBinding", new JsonObject { ["name"] = "garvoraOut" }, session);
        await Call("Page.addScriptToEvaluateOnNewDocument", new JsonObject
        {
            ["source"] = "(() => { const ls = []; window.chrome = window.chrome || {};"
                + " window.chrome.webview = { postMessage: m => garvoraOut(JSON.stringify(m)), addEventListener: (t, f) => ls.push(f) };"
                + " window.__garvoraIn = d => ls.forEach(f => f({ data: d })); })();",
        }, session);
        // Only requests under the page's origin are paused. PageHost answers them from OnEvent.
        await Call("Fetch.enable", new JsonObject { ["patterns"] = new JsonArray(new JsonObject { ["urlPattern"] = "https://voip.garvora.local/*" }) }, session);
        return page;
    }

    public async Task<JsonObject> Call(string method, JsonObject args, string? session = null)
    {
        // The completion source is registered before sending, so even an immediate reply finds it.
        int id = Interlocked.Increment(ref _id);
        // Continuations run off the read loop, so a test awaiting a reply cannot block the loop
        // that delivers the others.
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _calls[id] = tcs;
        var msg = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = args };
        if (session is not null) msg["sessionId"] = session;
        // ClientWebSocket allows one send at a time. Post and the fetch replies call concurrently,
        // so sends are serialized here.
        await _send.WaitAsync();
        try { await _ws.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _send.Release(); }
        return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    private async Task ReadLoop()
    {
        // A message larger than 1 MiB arrives over several receives and is assembled in text until
        // EndOfMessage.
        var buf = new byte[1 << 20];
        var text = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(buf, CancellationToken.None);
                text.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var m = JsonNode.Parse(text.ToArray())!.AsObject();
                text.SetLength(0);
                // Replies carry an id. Events carry a sessionId. Events for sessions not in
                // _pages, or without one, are dropped.
                if (m["id"] is { } id && _calls.TryRemove(id.GetValue<int>(), out var tcs))
                {
                    // A protocol error fails the call with the error's JSON as the message.
                    if (m["error"] is { } err) tcs.TrySetException(new InvalidOperationException(err.ToJsonString()));
                    else tcs.TrySetResult(m["result"]?.AsObject() ?? new JsonObject());
                }
                else if (m["sessionId"] is { } sid && _pages.TryGetValue((string)sid!, out var page))
                    page.OnEvent((string)m["method"]!, m["params"]!.AsObject());
            }
        }
        catch (Exception) when (_ws.State != WebSocketState.Open) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Kill(true) ends the whole process tree, including renderer children. It throws
        // InvalidOperationException if the process has already gone.
        try { _proc.Kill(true); await _proc.WaitForExitAsync(); } catch (InvalidOperationException) { }
        _ws.Dispose();
        // An IOException during cleanup is ignored, and the directory is then left in temp.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}

/// <summary>The test's own IRtcHost: one tab serving the page at the origin WebView2RtcHost uses.</summary>
internal sealed class PageHost(Chromium browser, string session) : IRtcHost
{
    /// <summary>
    /// This URL falls under the Fetch pattern, so the page is served by OnEvent, never fetched from
    /// the network.
    /// </summary>
    public Task NavigateAsync()
        => browser.Call("Page.navigate", new JsonObject { ["url"] = "https://voip.garvora.local/voip-media.html" }, session);
    public event Action<string>? Message;

    public void Post(string json)
        => _ = browser.Call("Runtime.evaluate", new JsonObject { ["expression"] = "window.__garvoraIn(" + json + ")" }, session);

    public void OnEvent(string method, JsonObject p)
    {
        if (method == "Runtime.bindingCalled" && (string)p["name"]! == "garvoraOut")
            Message?.Invoke((string)p["payload"]!);
        else if (method == "Fetch.requestPaused")
            _ = browser.Call("Fetch.fulfillRequest", new JsonObject
            {
                ["requestId"] = (string)p["requestId"]!,
                ["responseCode"] = ((string)p["request"]!["url"]!).StartsWith("https://voip.garvora.local/voip-media.html") ? 200 : 404,
                ["responseHeaders"] = new JsonArray(new JsonObject { ["name"] = "Content-Type", ["value"] = "text/html; charset=utf-8" }),
                ["body"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(RtcMediaFactory.PageHtml())),
            }, session);
    }
}
