namespace VelreVan.Order;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;
using VelreVan.SelfServe;

/// <summary>
/// Phone ordering are in this file.
///
/// One class, already driven by a clock and a delay you pass in.
/// That means the whole thing — the provisioning wait, the 10-minute
/// checkout window, the price re-check, the key reused across a double
/// tap — is testable without a server and without sleeping in a test.
///
/// Start with `OpenAsync`. Everything else is a button or a response.
/// </summary>
public sealed class OrderController(
    IOrderPorts ports,
    IOrderAttemptStore store,
    Func<long>? now = null,
    Func<long, CancellationToken, Task>? delay = null,
    Func<string>? newKey = null,
    Func<string>? newState = null
)
{
    private readonly IOrderPorts _ports = ports;
    private readonly IOrderAttemptStore _store = store;
    private readonly Func<long> _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    private readonly Func<long, CancellationToken, Task> _delay =
        delay ?? ((ms, ct) => Task.Delay(TimeSpan.FromMilliseconds(ms), ct));

    private readonly Func<string> _newKey = newKey ?? (() => Guid.NewGuid().ToString());
    private readonly Func<string> _newState = newState ?? CheckoutAttempt.NewState;

    /// <summary>
    /// Seven days unpaid.
    /// </summary>
    public const int DebtGraceDays = 7;

    /// <summary>
    /// 600 seconds — how long a checkout's payment is polled.
    /// </summary>
    public const long PaymentWindowMs = 600_000L;

    /// <summary>20 minutes — the server's provisioning deadline.</summary>
    public const long ProvisionWindowMs = 1_200_000L;

    /// <summary>
    /// 24 hours. A checkout launched longer ago than this is no longer
    /// checked when the screen comes back.
    /// </summary>
    public const long ResumeCheckMs = 86_400_000L;

    public event Action<OrderUiState>? StateChanged;
    public event Action<OrderEffect>? Effect;

    /// <summary>
    /// The poll loop the last open/resume/back-from-pay call started,
    /// exposed so a test awaits the effect instead of sleeping through it.
    /// </summary>
    public Task Polling { get; private set; } = Task.CompletedTask;

    public OrderUiState State { get; private set; } = new OrderUiState(
        OrderStage.Loading, "");

    // ----- entry -----

    /// <summary>
    /// One at a time, and only the last one speaks. The activity is
    /// single-top, so a deep link to this screen can arrive while the
    /// screen is already on it: the old load's store write and screen
    /// state would land after the load that came later.
    ///</summary>
    private int _loadGen;

    private void Update(Func<OrderUiState, OrderUiState> f)
    {
        State = f(State);
        StateChanged?.Invoke(State);
    }

    public Task OpenAsync(string locationId)
    {
        StopPolling();
        Update(_ => new OrderUiState(OrderStage.Loading, locationId));
        return LoadAsync();
    }

    public Task RetryLoadAsync() {return LoadAsync();}

    /// <summary>
    /// Context first, because everything else reads it. Then either
    /// refreshing the order the record names, or asking again for the
    /// quote the user last saw with the same key — asked only where
    /// commerce allows a quote.
    ///
    /// Only the latest load writes: an answer that arrives for an earlier
    /// generation is dropped.
    /// </summary>
    private async Task LoadAsync()
    {
        int gen = ++_loadGen;
        string loc = State.LocationId;
        Update(s => s with {Stage = OrderStage.Loading, ErrorKey = null});

        var ctx = await _ports.ContextAsync(loc);
        // Another OpenAsync or RetryLoadAsync may have started while the context was in flight.
        // Only the newest generation goes on to touch the store or the screen, so an older load
        // cannot overwrite a newer location's record.
        if (gen != _loadGen) {return;}
        switch (ctx)
        {
            case PhoneContextResult.Denied:
                Update(s => s with {Stage = OrderStage.Denied});
                return;
            default:
                Update(s => s with {Stage = OrderStage.Unavailable});
                return;
            case PhoneContextResult.Ok ok:
                var loaded = _store.Load();
                // A stored record for another location is never reused. That location's order id,
                // quote key and checkout start over from a fresh record with the "micro" preset.
                var attempt = loaded is not null && loaded.LocationId == loc
                    ? loaded
                    : new OrderAttempt(loc, "micro");
                if (loaded is null || loaded.LocationId != loc)
                {
                    _store.Save(attempt);
                }
                Update(s => s with
                {
                    Ctx = ok.Context,
                    PresetId = attempt.PresetId,
                    ReasonKey = VelreVan.SelfServe.PhoneSelfServeModel.CommerceReasonKey(ok.CommerceReason) ?? s.ReasonKey
                });
                // The stored order id wins. Otherwise the server's PBX order id is adopted, but
                // only if it passes ValidId, and it is written back so later loads find it in the
                // record.
                string? ordered = attempt.OrderId ?? (PhonePbxOrder.ValidId(ok.Pbx?.OrderId) ? ok.Pbx.OrderId : null);
                if (ordered is not null)
                {
                    if (attempt.OrderId is null)
                    {
                        _store.Save(attempt with {OrderId = ordered});
                    }
                    await RefreshOrderAsync(ordered);
                    if (gen != _loadGen) {return;}
                    ResumeChecking();
                }
                else if (attempt.QuoteKey is not null &&
                         CommerceAllows(ok.Context, PhoneSsCommerceRoute.Quote))
                {
                    // reuse: true resends the key stored with the last quote, so the same request
                    // gets back the quote the user last saw rather than starting a new intent.
                    await RequestQuoteAsync(attempt.PresetId, reuse: true);
                    if (gen != _loadGen) {return;}
                }
                Restage();
                break;
        }
    }

    // ----- preset -----

    public void SelectPreset(string presetId)
    {
        if (!OrderPresets.SelfServe.Contains(presetId)) {return;}
        MutateAttempt(a => a with {PresetId = presetId});
        Update(s => s with {PresetId = presetId});
    }

    /// <summary>
    /// The consent checkbox is screen memory.
    /// </summary>
    public void SetConsent(bool value) {Update(s => s with {Consent = value});}

    // ----- quote -----

    /// <summary>
    /// One button, whichever side of "has a quote" chose to show it. With
    /// an order on record, the order's own preset is quoted again.
    /// </summary>
    public Task QuoteAsync()
    {
        var s = State;
        // A tap while another action is running does nothing.
        if (s.Busy is not null) {return Task.CompletedTask;}
        if (s.Order is null
            && !s.Visible(PhoneSsEntry.OrderQuote)) {return Task.CompletedTask;}

        // With an order on record, its preset is quoted again if it is still a self-serve preset.
        // Otherwise the preset on screen is used.
        string preset = s.Order?.Quote.PresetId is string onRecord
                        && OrderPresets.SelfServe.Contains(onRecord)
            ? onRecord : s.PresetId;
        return BusyAsync(OrderBusy.Quote, () => RequestQuoteAsync(preset, reuse: false));
    }

    private async Task RequestQuoteAsync(string presetId, bool reuse)
    {
        string locationId = State.LocationId;
        var prev = _store.Load()
            ?? new OrderAttempt(locationId, "micro");
        // A reused key is used only when the caller asks for reuse and a key is stored; otherwise
        // a new key is made. The key is saved before the call so that a retry after a lost answer
        // can send it again.
        string key = (reuse ? prev.QuoteKey : null) ?? _newKey();
        _store.Save(prev with {PresetId = presetId, QuoteKey = key});

        var r = await _ports.QuoteAsync(locationId, presetId, key);
        if (r.Value is PhoneOrderQuote q)
        {
            var before = State.ActiveQuote;
            Update(s => s with
            {
                Quote = q,
                Consent = false,
                PriceChangedFrom = before is not null && before.QuoteId != q.QuoteId
                                   && before.DailyMinor != q.DailyMinor
                    ? before.DailyMinor
                    : null,
                ReasonKey = QuoteReasonKey(q),
                ErrorKey = null
            });
        }
        else if (r.Failure is PhoneSsFailure f)
        {
            // The key survives a transient error, the same as create and
            // activate, so a retry reads back as the answer it was.
            if (!f.Retryable) {MutateAttempt(a => a with {QuoteKey = null});}
            Fail(f);
        }
        Restage();
    }

    // ----- offer -----

    /// <summary>
    /// The key is keyed by the quote: `create:{quoteId}` reads as exactly
    /// the request that already won, which covers a double tap and a retry
    /// after a timeout; a re-quote is a new quote id, so it is a new intent.
    /// </summary>
    public Task ConfirmOrderAsync()
    {
        var s = State;
        var q = s.Quote;
        if (q is null || s.Busy is not null || !s.Consent
            || s.Order is not null || !q.SalesAvailable)
        {
            return Task.CompletedTask;
        }
        if (q.Expired(_now()))
        {
            Update(x => x with {ErrorKey = "sseQuoteStale"});
            return Task.CompletedTask;
        }

        return BusyAsync(OrderBusy.Create, async () =>
        {
            // The intent is built from the quote id, so KeyFor returns the same key for every
            // create of this quote. A new quote id gets a new key.
            string intent = "create:" + q.QuoteId;
            var created = await _ports.CreateAsync(q.QuoteId, q.TermsVersion, KeyFor(intent));
            if (created.Value is PhoneOrderCreated c)
            {
                // On success the create key and the quote key both go. The order id now stands for
                // this purchase, and a later create would be a new intent.
                MutateAttempt(a => a.WithoutKey(intent) with
                {
                    OrderId = c.OrderId,
                    QuoteKey = null
                });
                Update(x => x with {Quote = null, Consent = false, ErrorKey = null});
                await RefreshOrderAsync(c.OrderId);
                Effect?.Invoke(new OrderEffect.ContextChanged());
                return;
            }
            var f = created.Failure!;
            string? existing = f.Detail("orderId");
            // An order id in the failure detail is trusted only if ValidId accepts it. If it fails
            // that check, the pending-order case does not match and the failure is shown like any
            // other.
            existing = existing is not null && PhonePbxOrder.ValidId(existing) ? existing : null;
            switch (f.Code)
            {
                // An order for this location is already pending. Adopt it
                // and let it speak.
                case "quota_exceeded" when f.Detail("reason") == "pending_order" && existing != null:
                    MutateAttempt(a => a.WithoutKey(intent) with
                    {
                        OrderId = existing,
                        QuoteKey = null
                    });
                    Update(x => x with {Quote = null, Consent = false, ErrorKey = null});
                    await RefreshOrderAsync(existing);
                    break;
                // The quote went stale. Re-quote the preset the user was
                // looking at, with a fresh intent.
                case "quote_stale":
                    DropKey(intent);
                    // The re-quote uses the preset on screen, not the stale quote's preset. The
                    // error key is set after the re-quote because RequestQuoteAsync clears
                    // ErrorKey when it succeeds.
                    await RequestQuoteAsync(s.PresetId, reuse: false);
                    Update(x => x with {ErrorKey = "sseQuoteStale"});
                    break;
                default:
                    if (!f.Retryable) {DropKey(intent);}
                    Fail(f);
                    break;
            }
        });
    }

    // ----- pay -----

    /// <summary>
    /// The return state is stored with the checkout before the session is
    /// asked for, so the link that comes back can be matched to it.
    /// Every write goes through MutateAttempt, which re-reads before it
    /// writes.
    /// </summary>
    public Task OpenCheckoutAsync()
    {
        var s = State;
        var o = s.Order;
        if (o is null || s.Busy is not null || o.State != "awaiting_payment")
        {
            return Task.CompletedTask;
        }
        if (!s.Visible(PhoneSsEntry.OrderTopUp) && !s.Visible(PhoneSsEntry.OrderInvoice))
        {
            return Task.CompletedTask;
        }

        return BusyAsync(OrderBusy.Checkout, async () =>
        {
            // The return state is written into the record before CheckoutAsync is called. A link
            // that comes back before the call returns can then still be matched by ReturnMatches.
            string returnState = _newState();
            MutateAttempt(a => a with
            {
                Checkout = new CheckoutAttempt(o.OrderId, returnState, _now(), false, null)
            });

            // Each checkout call gets a new key. Unlike create or activate, tapping pay again asks
            // for a new session.
            var r = await _ports.CheckoutAsync(s.LocationId, o.OrderId, returnState, _newKey());
            string? url = r.Value;
            if (url is not null)
            {
                Update(x => x with {ReturnResult = null, Payment = null, Slow = false, ErrorKey = null});
                Effect?.Invoke(new OrderEffect.OpenExternal(url));
            }
            else
            {
                // Retract so a tap that never launched does not later grant
                // the verified path to somebody else's payment.
                MutateAttempt(a => a with {Checkout = null});
                Fail(r.Failure);
            }
        });
    }

    /// <summary>
    /// The activity came back: if it left for this order's checkout within
    /// the last day, ask the server what became of it.
    /// </summary>
    public Task OnResumedAsync()
    {
        if (State.Stage == OrderStage.Loading || State.Order is null
            || State.Busy is not null) {return Task.CompletedTask;}

        var ck = _store.Load()?.Checkout;
        if (ck is null || ck.OrderId != State.Order.OrderId
            || _now() - ck.LaunchedAtMs > ResumeCheckMs)
        {
            return Task.CompletedTask;
        }
        return RefreshAndCheckAsync(ck.PaymentId);
    }

    /// <summary>
    /// One decision per link: a replay re-reads, an unrelated one is
    /// ignored, and only the first one with a result asserts the payment —
    /// by reading it back.
    /// </summary>
    public ReturnMatch OnReturn(CheckoutReturnLink link)
        => OnReturn(link, out _);

    /// <summary>
    /// <inheritdoc cref="OnReturn(CheckoutReturnLink)"/>
    /// `out refresh` is the read the match started, for the one test that
    /// has to be sure the check HAPPENS — not that a verified page came
    /// back from some other read.
    /// </summary>
    public ReturnMatch OnReturn(CheckoutReturnLink link, out Task refresh)
    {
        refresh = Task.CompletedTask;
        var loaded = _store.Load();
        var match = ReturnMatches.Of(link, loaded);
        switch (match)
        {
            case ReturnMatch.Ignored:
                break;
            case ReturnMatch.Replayed:
                // A replayed link changes no stored state. It only reads the order and payment
                // again, using the payment id already on record.
                refresh = RefreshAndCheckAsync(loaded?.Checkout?.PaymentId);
                break;
            default:
                // The first matching link marks the checkout as consumed, so the next copy of the
                // same link counts as a replay. A link with no payment id keeps the one already
                // stored.
                MutateAttempt(a => a with
                {
                    Checkout = a.Checkout is null
                        ? null
                        : a.Checkout with
                        {
                            Consumed = true,
                            PaymentId = link.PaymentId ?? a.Checkout.PaymentId
                        }
                });
                Update(s => s with
                {
                    ReturnResult = link.Result switch
                    {
                        "success" => ReturnResult.Success,
                        "cancel" => ReturnResult.Cancel,
                        _ => null
                    }
                });
                // A record's truth is the record, never the redirect query.
                refresh = RefreshAndCheckAsync(link.PaymentId);
                break;
        }
        return match;
    }

    // ----- polling -----

    public Task RefreshAsync()
    {
        var o = State.Order;
        if (o is null) {return LoadAsync();}
        return BusyAsync(OrderBusy.Refresh, () =>
        {
            Update(x => x with {Slow = false});
            var ck = _store.Load()?.Checkout;
            return RefreshAndCheckAsync(
                ck is not null && ck.OrderId == o.OrderId ? ck.PaymentId : null);
        });
    }

    // ----- ready to activate -----

    /// <summary>
    /// Activation needs consent and either a ready order or a balance that
    /// covers it in one debit. An expired quote is asked again first.
    /// </summary>
    public Task ActivateAsync()
    {
        var s = State;
        var o = s.Order;
        if (o is null || s.Busy is not null || !s.Consent || o.PaymentStatus == "disputed")
        {
            return Task.CompletedTask;
        }
        // Activation runs when the order is ready, or while it is still awaiting payment if the
        // balance covers it. In that second case the server takes the debit as part of activating.
        bool ready = o.State == "ready_to_activate" || WalletCovers(s);
        if (!ready) {return Task.CompletedTask;}
        var q = s.ActiveQuote;
        if (q is null) {return Task.CompletedTask;}

        return BusyAsync(OrderBusy.Activate, async () =>
        {
            if (q.Expired(_now()))
            {
                // An expired quote is quoted again with the order's own preset, not the preset on
                // screen. The user then has to give consent again, because a new quote resets
                // Consent.
                await RequestQuoteAsync(o.Quote.PresetId, reuse: false);
                Update(x => x with {ErrorKey = "sseQuoteStale"});
                return;
            }
            // The key is tied to both the order and the quote. Re-quoting therefore makes a new
            // activate intent, and a double tap on the same quote reuses the same key.
            string intent = "activate:" + o.OrderId + ":" + q.QuoteId;
            var r = await _ports.ActivateAsync(o.OrderId, q.QuoteId, KeyFor(intent));
            if (r.Value != null)
            {
                DropKey(intent);
                Update(x => x with {
                    Quote = null,
                    Consent = false,
                    PriceChangedFrom = null,
                    ErrorKey = null,
                });
                await RefreshOrderAsync(o.OrderId);
                Effect?.Invoke(new OrderEffect.ContextChanged());
                // After activating, the provisioning window starts now. If a payment loop is
                // already running, StartPolling keeps that loop and does not start this one.
                StartPolling(ProvisionWindowMs, _now());
                return;
            }
            var f = r.Failure!;
            switch (f.Code)
            {
                // A stale quote is asked again for the order's preset; the
                // other answers end this attempt and show what the order
                // now says.
                case "quote_stale":
                    DropKey(intent);
                    await RequestQuoteAsync(o.Quote.PresetId, reuse: false);
                    Update(x => x with {ErrorKey = "sseQuoteStale"});
                    break;
                case "funding_required":
                case "debt_blocks_new_resources":
                case "order_cancelled":
                    DropKey(intent);
                    Update(x => x with {Quote = null, Consent = false});
                    await RefreshOrderAsync(o.OrderId);
                    Fail(f);
                    break;
                default:
                    if (!f.Retryable) {DropKey(intent);}
                    Fail(f);
                    break;
            }
        });
    }

    // ----- cancel -----

    public Task CancelAsync()
    {
        var s = State;
        var o = s.Order;
        if (o is null || s.Busy is not null || !Cancellable.Contains(o.State))
        {
            return Task.CompletedTask;
        }

        return BusyAsync(OrderBusy.Cancel, async () =>
        {
            string intent = "cancel:" + o.OrderId;
            var r = await _ports.CancelAsync(o.OrderId, KeyFor(intent));
            if (r.Value is not null)
            {
                DropKey(intent);
                await RefreshOrderAsync(o.OrderId);
                Effect?.Invoke(new OrderEffect.ContextChanged());
            }
            else
            {
                if (!r.Failure!.Retryable) {DropKey(intent);}
                Fail(r.Failure);
            }
        });
    }

    // ----- starting over -----

    /// <summary>
    /// Only after a terminal. Deliberately no new quote: the record starts
    /// fresh for the same location and preset.
    /// </summary>
    public void StartOver()
    {
        var s = State;
        if (s.Order?.Terminal != true) {return;}
        StopPolling();
        _store.Save(new OrderAttempt(s.LocationId, s.PresetId));
        Update(x => x with
        {
            Order = null,
            Payment = null,
            Quote = null,
            Consent = false,
            Polling = false,
            Slow = false,
            ReturnResult = null,
        });
        Restage();
    }

    /// <summary>
    /// The activity went away for good: stop polling, because a task left
    /// running keeps rewriting state nobody is looking at — and its delay
    /// is cancelled, not abandoned, so a test does not sleep past the end.
    /// </summary>
    public void Stop() {StopPolling();}

    // ----- shared ------------------------------------------------

    private async Task RefreshAndCheckAsync(string? paymentId)
    {
        var o = State.Order;
        if (o is null) {return;}
        await RefreshOrderAsync(o.OrderId);
        if (paymentId != null)
        {
            await RefreshPaymentAsync(paymentId);
        }
        var ck = _store.Load()?.Checkout;
        // A checkout for this order is still on record: keep watching it.
        if (ck is not null && ck.OrderId == o.OrderId)
        {
            StartPolling(PaymentWindowMs, _now());
        }
    }

    /// <summary>
    /// A resume that catches the provisioning window: the server keeps
    /// provisioning after the browser leaves, so coming back IS how the
    /// customer watches that finish.
    /// </summary>
    private void ResumeChecking()
    {
        var o = State.Order;
        if (o is null) {return;}
        // These states are watched for the whole provisioning window. A checkout is not needed to
        // keep polling while provisioning runs.
        if (o.State is "provisioning" or "failed_retryable")
        {
            StartPolling(ProvisionWindowMs, _now());
            return;
        }
        var ck = _store.Load()?.Checkout;
        if (ck is null || ck.OrderId != o.OrderId
            || _now() - ck.LaunchedAtMs > ResumeCheckMs)
        {
            return;
        }
        if (ck.PaymentId is string pid)
        {
            // This read is not awaited, so it runs alongside the poll loop that starts next. The
            // poll loop reads the payment again on each step anyway.
            _ = RefreshPaymentAsync(pid);
        }
        StartPolling(PaymentWindowMs, _now());
    }

    private async Task RefreshOrderAsync(string orderId)
    {
        int gen = _loadGen;
        var r = await _ports.OrderAsync(orderId);
        if (gen != _loadGen) {return;}
        if (r.Value is { } o)
        {
            Update(s => s with {Order = o});
            // Once the order is terminal or active, the checkout is cleared. Every stored key
            // whose intent names this order id is also dropped (activate and cancel intents carry
            // it), because those intents are finished.
            if (o.Terminal || o.State == "active")
            {
                MutateAttempt(a =>
                {
                    var b = a with
                    {
                        Checkout = null,
                        Keys = a.KeyMap
                            .Where(kv => !kv.Key.Contains(o.OrderId, StringComparison.Ordinal))
                            .ToDictionary(kv => kv.Key, kv => kv.Value)
                    };
                    return b;
                });
            }
        }
        else if (r.Failure is { } f)
        {
            // not_found and owner_only both mean this order no longer belongs on the screen. The
            // record and the screen forget it, so the next stage falls back to offer or review.
            // Other failures keep the order and only show an error.
            if (f.Code is "not_found" or "owner_only")
            {
                MutateAttempt(a => a with {OrderId = null, Checkout = null});
                Update(s => s with {Order = null, Payment = null});
            }
            else
            {
                Fail(f);
            }
        }
        Restage();
    }

    private async Task RefreshPaymentAsync(string paymentId)
    {
        var r = await _ports.PaymentAsync(paymentId);
        if (r.Value is { } p)
        {
            Update(s => s with {Payment = p});
        }
        Restage();
    }

    /// <summary>
    /// The loop survives its caller, and one at a time — a second open or
    /// resume leaves the one already running instead of starting a second.
    /// </summary>
    private void StartPolling(long windowMs, long from)
    {
        // Only one loop runs at a time. While one is running, a call with a different window or
        // start time is ignored, not merged. StopPolling resets Polling so that the next start can
        // go ahead.
        if (!Polling.IsCompleted) {return;}
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        Polling = PollAsync(windowMs, from, cts.Token);
    }

    private async Task PollAsync(long windowMs, long from, CancellationToken ct)
    {
        Update(s => s with {Polling = true, Slow = false});
        Restage();
        int step = 0;
        // A cancelled delay or call throws out of the await; that ends the
        // loop the same way as seeing the cancellation between steps.
        try
        {
        while (!ct.IsCancellationRequested)
        {
            var o = State.Order;
            if (o is null || !NeedsPolling(o, State.Payment)) {break;}
            // The window is checked before each wait. The last wait can therefore run past
            // windowMs by up to one step before Slow is set.
            if (_now() - from >= windowMs)
            {
                Update(s => s with {Slow = true});
                break;
            }
            // The wait between reads grows and then stays at the last step. The waits are 3, 3, 5,
            // 5, 10, 10, 20 and 30 seconds, which is 86 seconds in total, and then 30 seconds each
            // time after that.
            await _delay(PollStepsMs[Math.Min(step++, PollStepsMs.Count - 1)], ct);
            if (ct.IsCancellationRequested) {break;}
            await RefreshOrderAsync(o.OrderId);
            var ck = _store.Load()?.Checkout;
            if (ck is not null && ck.OrderId == o.OrderId && ck.PaymentId is string pid)
            {
                await RefreshPaymentAsync(pid);
            }
        }
        } catch (OperationCanceledException) {}
        // A stopped loop leaves the screen as it is. StopPolling or a newer open owns the state
        // now, and writing Polling = false here would overwrite it.
        if (ct.IsCancellationRequested) {return;}
        Update(s => s with {Polling = false});
        Restage();
    }

    private void StopPolling()
    {
        _pollCts?.Cancel();
        _pollCts = null;
        Polling = Task.CompletedTask;
    }
    private CancellationTokenSource? _pollCts;

    private void Restage()
    {
        Update(s => s with {Stage = StageOf(s, _now())});
    }

    private async Task BusyAsync(OrderBusy b, Func<Task> block)
    {
        Update(s => s with {Busy = b, ErrorKey = null});
        // Busy is cleared in finally, so a port that throws does not leave every button locked.
        // The exception still reaches the caller.
        try {await block();}
        finally
        {
            Update(s => s with {Busy = null});
            Restage();
        }
    }

    /// <summary>
    /// Codes the screen can explain become a reason key; anything else is
    /// an error key, with offline shown as a dependency being unavailable.
    /// </summary>
    private void Fail(PhoneSsFailure f)
    {
        string? why = f.Detail("reason");
        string? reasonKey = f.Code switch
        {
            "sales_closed" => "ssWhySalesClosed",
            "merchant_unavailable" => "ssWhyMerchantUnavailable",
            "jurisdiction_blocked" => "ssWhyJurisdictionBlocked",
            "cloud_mismatch" => "ssWhyCloudMismatch",
            "policy_changed" or "commerce_not_allowed" =>
                VelreVan.SelfServe.PhoneSelfServeModel.CommerceReasonKey(why) ?? "ssCommerceNoneBody",
            _ => null,
        };
        Update(s => s with
        {
            ErrorKey = reasonKey is null ? VelreVan.SelfServe.PhoneSelfServeModel.ErrorKey(f.Code == "offline" ? "dependency_unavailable" : f.Code) : null,
            ReasonKey = reasonKey ?? s.ReasonKey
        });
    }

    private string KeyFor(string intent)
    {
        var a = _store.Load()
            ?? new OrderAttempt(State.LocationId, "micro");
        // The same intent always gets the same key until DropKey removes it. That is what makes a
        // double tap, or a retry after a timeout, arrive as the same request.
        if (a.KeyMap.TryGetValue(intent, out string? existing))
        {
            return existing;
        }
        string k = _newKey();
        _store.Save(a.WithKey(intent, k));
        return k;
    }

    /// <summary>
    /// Once an intent has a final answer its key goes, so the next try is
    /// a new intent.
    /// </summary>
    private void DropKey(string intent) => MutateAttempt(a => a.WithoutKey(intent));

    /// <summary>
    /// Every journal write goes through here, and each one re-reads what is
    /// stored first, so a write is built on the record as it is now rather
    /// than as it was when the caller started.
    /// </summary>
    private void MutateAttempt(Func<OrderAttempt, OrderAttempt> f)
    {
        // The record is read again on every write. A change saved by another step in the meantime,
        // such as a key or a consumed checkout, is then not lost by writing an older copy.
        _store.Save(f(_store.Load() ?? new OrderAttempt(State.LocationId, "micro")));
    }

    // ────── policy ──────
    // Authority lives on the server; these mirrors of its arithmetic are to
    // say why when it disagrees.

    private static bool CommerceAllows(PhoneSsContext ctx, PhoneSsCommerceRoute route)
        => ctx.Commerce.CommercialCta && ctx.Routes.Contains(route);

    public static readonly IReadOnlyList<long> PollStepsMs = new[] {3_000L, 3_000L, 5_000L, 5_000L, 10_000L, 10_000L, 20_000L, 30_000L};
    public static readonly IReadOnlySet<string> Cancellable = new HashSet<string>(StringComparer.Ordinal)
        { "awaiting_payment", "ready_to_activate", "provisioning", "failed_retryable" };

    /// <summary>
    /// "Use balance" only when one debit covers everything; same location
    /// and same currency only.
    /// </summary>
    public static bool WalletCovers(OrderUiState s)
    {
        var o = s.Order;
        var q = s.Quote;
        if (o is null || q is null || o.State != "awaiting_payment"
            || q.LocationId != o.LocationId || q.Currency != o.Quote.Currency)
        {
            return false;
        }
        // A missing or negative balance never covers the order. For example, a balance of 5000
        // covers a required 4800 but not 5200.
        return q.AvailableBalanceMinor is { } b && b >= 0 && b >= q.RequiredBalanceMinor;
    }

    /// <summary>
    /// Keep asking only for something still moving: an order in motion, or
    /// a payment that has not settled and has not failed.
    /// </summary>
    public static bool NeedsPolling(PhonePbxOrder o, PhonePayment? p)
    {
        return o.State switch
        {
            "provisioning" or "failed_retryable" or "cancelling" or "ending" => true,
            "awaiting_payment" =>
                (o.PaymentStatus is "none" or "created" or "pending")
                && p?.State is not ("failed" or "refunded" or "disputed"),
            _ => false,
        };
    }

    public static string? QuoteReasonKey(PhoneOrderQuote q)
    {
        if (q.SalesAvailable) {return null;}
        var r = q.Reasons;
        if (r.Contains("merchant_unavailable")) {return "ssWhyMerchantUnavailable";}
        if (r.Contains("sales_closed") || r.Contains("charge_shadow")) {return "ssWhySalesClosed";}
        if (r.Contains("commerce_none")) {return "ssCommerceNoneBody";}
        if (r.Contains("email_unverified")) {return "sseEmailUnverified";}
        if (r.Contains("debt")) {return "sseDebtBlocksNewResources";}
        if (r.Contains("quota_exhausted") || r.Contains("location_has_service"))
        {
            return "sseQuotaExceeded";
        }
        // Anything else a quote names.
        return "ssWhySalesClosed";
    }

    /// <summary>
    /// Server first, client as a floor. Whatever paints on the next frame
    /// is derived from this record.
    /// </summary>
    public static OrderStage StageOf(OrderUiState s, long nowMs)
    {
        if (s.Ctx is null)
        {
            // With no context, Denied and Unavailable stay as set by LoadAsync. Any other stage
            // falls back to Loading, so Restage cannot skip past a failed load.
            return s.Stage is OrderStage.Denied or OrderStage.Unavailable
                ? s.Stage
                : OrderStage.Loading;
        }
        var o = s.Order;
        if (o is null)
        {
            // When the quote entry is hidden and no quote is held, the screen only points
            // elsewhere. A quote that was already fetched is still shown for review.
            if (!PhoneSsEntry.OrderQuote.Visible(s.Ctx) && s.Quote is null)
            {
                return OrderStage.Companion;
            }
            return s.Quote is not null ? OrderStage.Review : OrderStage.Offer;
        }
        // A disputed payment on an order still waiting to be paid or
        // activated: nothing on this screen moves it on.
        if ((o.PaymentStatus == "disputed" || s.Payment?.State == "disputed")
            && o.State is "awaiting_payment" or "ready_to_activate")
        {
            return OrderStage.Disputed;
        }
        return o.State switch
        {
            "awaiting_payment" when WalletCovers(s) => OrderStage.Review,
            "awaiting_payment" when o.PaymentStatus == "pending" || s.Payment?.State == "pending" =>
                OrderStage.Checking,
            "awaiting_payment" => OrderStage.TopUp,
            "ready_to_activate" => OrderStage.Activate,
            "provisioning" or "failed_retryable" => OrderStage.Provisioning,
            "active" => OrderStage.Active,
            _ => OrderStage.Closed
        };
    }
}
