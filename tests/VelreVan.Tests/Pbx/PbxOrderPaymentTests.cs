using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Order;
using VelreVan.SelfServe;

namespace VelreVan.Tests.Pbx;

/// <summary>A self-serve PBX order is done only when the server confirms the payment, never on the browser's return link.</summary>
public sealed class PbxOrderPaymentTests : IDisposable
{
    const string Loc = "loc-1", OrderId = "ord_1", PayId = "pay_1";
    /// <summary>
    /// The return link must carry this exact state to count; the forged link in the second test
    /// differs only here.
    /// </summary>
    const string ReturnState = "st-0123456789abcdef";
    /// <summary>
    /// A fixed clock; the stored checkout is one minute older than this.
    /// </summary>
    const long Now = 1_800_000_000_000L;

    readonly HttpListener _listener = new();
    readonly Dictionary<string, string> _replies = new(StringComparer.Ordinal);
    readonly string _root;
    /// <summary>
    /// Each test gets its own temp folder so the file stores do not collide; Dispose removes it.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "vv-order-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The semaphore starts at zero, so the controller's poll delay waits until the test releases a
    /// step.
    /// </summary>
    readonly SemaphoreSlim _step = new(0);

    public PbxOrderPaymentTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_root + "/");
        _listener.Start();
        _ = ServeAsync();
        _replies["/account/phone-context"] = """
            {"accountKind":"owner","capabilities":{"order":true},
             "commercePolicy":{"mode":"external","routes":["quote","checkout"]},
             "pbx":{"state":"ordered","orderId":"ord_1"}}
            """;
        // The order starts unpaid with a pending payment.
        Order("awaiting_payment", "pending");
        Payment("pending");
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string? reply;
            // A lock is used because Order and Payment swap replies while the server loop reads
            // them.
            lock (_replies) _replies.TryGetValue(ctx.Request.Url!.AbsolutePath, out reply);
            var bytes = Encoding.UTF8.GetBytes(reply ?? "{\"error\":\"not_found\"}");
            ctx.Response.StatusCode = reply is null ? 404 : 200;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    void Order(string state, string paymentStatus)
    {
        lock (_replies) _replies["/sip/orders/" + OrderId] = $$$"""
            {"orderId":"ord_1","locationId":"loc-1","state":"{{{state}}}","paymentStatus":"{{{paymentStatus}}}",
             "quote":{"quoteId":"q_abcdef1","currency":"USD","tax":{"mode":"price_inclusive"},"dailyMinor":100,
                      "estimate30DaysMinor":3000,"requiredBalanceMinor":3000,"recommendedTopUpMinor":3000,
                      "termsVersion":"t1","expiresAt":"2030-01-01T00:00:00Z","locationId":"loc-1","presetId":"micro"}}
            """;
    }

    void Payment(string state)
    {
        lock (_replies) _replies["/platform-payments/payments/" + PayId] =
            $$"""{"paymentId":"pay_1","state":"{{state}}","amountMinor":3000,"currency":"USD"}""";
    }

    /// <summary>Wired as the order window wires it: PhoneOrderPorts over PhoneApi, the file store PbxHub gives.</summary>
    (OrderController Ctl, FileOrderAttemptStore Store) Controller()
    {
        var api = new PhoneApi(new GarvoraHttpClient(), () => _root, _ => Task.FromResult<string?>("tok"));
        var store = new FileOrderAttemptStore(Path.Combine(_dir, "order-u1.json"));
        // The pay page was opened a minute ago for this order.
        store.Save(new OrderAttempt(Loc, "micro", OrderId: OrderId,
            Checkout: new CheckoutAttempt(OrderId, ReturnState, Now - 60_000)));
        var ports = new PhoneOrderPorts(() => api, () => new PhoneSsClient(PhoneSsClient.WindowsChannel, "1.0", "en"));
        // The controller's delay awaits `_step`, so polling advances only when the test allows it.
        return (new OrderController(ports, store, () => Now, async (_, ct) => await _step.WaitAsync(ct)), store);
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task ASuccessReturnLinkLeavesTheOrderUnpaidUntilTheServerConfirmsThePayment()
    {
        var (ctl, store) = Controller();
        await ctl.OpenAsync(Loc);
        // Right after opening, an unpaid order is being checked.
        Assert.Equal(OrderStage.Checking, ctl.State.Stage);

        var link = CheckoutReturnLink.Parse($"velrevan://app-return?order={OrderId}&payment={PayId}&result=success&state={ReturnState}", null, "velrevan")!;
        Assert.Equal(ReturnMatch.Accepted, ctl.OnReturn(link, out var read));
        // `read` is the server read that the accepted link started; the test waits for it to
        // finish.
        await read.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(ReturnResult.Success, ctl.State.ReturnResult);
        // A "success" link alone leaves the order unpaid and still checking.
        Assert.Equal(OrderStage.Checking, ctl.State.Stage);
        Assert.Equal("awaiting_payment", ctl.State.Order!.State);
        // The payment id from the link is saved on the stored checkout.
        Assert.Equal(PayId, store.Load()!.Checkout!.PaymentId);
        // The same link a second time counts as a replay.
        Assert.Equal(ReturnMatch.Replayed, ctl.OnReturn(link));

        Order("ready_to_activate", "settled");
        Payment("settled");
        // The poll loop takes its next step when released; a loop that a newer read replaced may have taken
        // an earlier release, so the step is offered until the server's answer has been read.
        var until = DateTime.UtcNow.AddSeconds(20);
        while ((ctl.State.Stage != OrderStage.Activate || ctl.State.Payment?.State != "settled") && DateTime.UtcNow < until)
        {
            // A release is made only when none is pending, so at most one extra poll step is
            // queued.
            if (_step.CurrentCount == 0) _step.Release();
            await Task.Delay(20);
        }

        Assert.Equal(OrderStage.Activate, ctl.State.Stage);
        Assert.Equal("settled", ctl.State.Payment!.State);
        // Ends the poll loop before Dispose stops the server.
        ctl.Stop();
    }

    [Fact]
    public async Task AReturnLinkBoundToAnotherCheckoutIsIgnoredAndChangesNothing()
    {
        var (ctl, store) = Controller();
        await ctl.OpenAsync(Loc);
        // The server already reports the order as active, so any read triggered by the forged link
        // would show up in State.
        Order("active", "settled");

        var forged = CheckoutReturnLink.Parse($"velrevan://app-return?order={OrderId}&payment={PayId}&result=success&state=st-ffffffffffffffff", null, "velrevan")!;
        Assert.Equal(ReturnMatch.Ignored, ctl.OnReturn(forged));

        Assert.Null(ctl.State.ReturnResult);
        Assert.Equal(OrderStage.Checking, ctl.State.Stage);
        // An ignored link does not use up the stored checkout.
        Assert.False(store.Load()!.Checkout!.Consumed);
        ctl.Stop();
    }
}
