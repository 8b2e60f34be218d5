/*
 * Shows the ordering flow as a window and forwards user actions to an order controller. The
 * constructor routes the controller's state and effect events through the window's dispatcher.
 * Each state change rebuilds the whole body from one snapshot, and a stage-specific builder adds
 * its own section. Buttons call controller methods and discard the tasks they return. A payment
 * return link is taken once opening has finished, or later whenever the hub announces one outside
 * the Loading stage. Closing the window unsubscribes from the hub and stops the controller.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Garvora.Auth.UI;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Order;
using VelreVan.SelfServe;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.SelfServe;

/// <summary>
/// Ordering screens (20–21). The flow runs on <see cref="OrderController"/>; this window only
/// renders its state and dispatches its effects.
/// </summary>
sealed class OrderWindow : SsWindow
{
    /// <summary>
    /// Holds the flow state that Render reads; the window keeps no order state of its own.
    /// </summary>
    readonly OrderController _ctl;
    /// <summary>
    /// Location id handed to OpenAsync on load; an empty string when the hub has none.
    /// </summary>
    readonly string _location;

    public OrderWindow(PbxHub hub) : base(hub, SsText.T("ssOfferTitle"), 520, 720)
    {
        _location = hub.LocationId ?? "";
        // The API and foreign owner id are passed as lambdas, so the ports read the hub's current
        // values at each call rather than the values present at construction.
        _ctl = new OrderController(
            new PhoneOrderPorts(() => hub.Host.Api, hub.Client, () => hub.ForeignOwnerId), hub.OrderStore());
        Body.TestId("order.screen");
        // The argument is ignored, and Render re-reads _ctl.State when it runs, so a queued render
        // shows the newest state. BeginInvoke makes sure the WPF elements are touched on the
        // window's dispatcher thread.
        _ctl.StateChanged += _ => Dispatcher.BeginInvoke(new Action(Render));
        _ctl.Effect += e => Dispatcher.BeginInvoke(new Action(() => OnEffect(e)));
        // TakeReturn runs only after OpenAsync completes, so a return link that arrived during
        // loading is matched against loaded state.
        Loaded += async (_, _) =>
        {
            await _ctl.OpenAsync(_location);
            TakeReturn();
        };
        // Removed again in Closed, so the hub does not call into a window whose controller has
        // been stopped.
        hub.ReturnArrived += OnReturnArrived;
        // Fires on every activation. The task returned by OnResumedAsync is not awaited.
        Activated += (_, _) => _ctl.OnResumedAsync();
        Closed += (_, _) =>
        {
            hub.ReturnArrived -= OnReturnArrived;
            _ctl.Stop();
        };
    }

    /// <summary>
    /// During Loading the link stays in the hub; the Loaded handler takes it once OpenAsync has
    /// finished.
    /// </summary>
    void OnReturnArrived() => Dispatcher.BeginInvoke(new Action(() =>
    {
        if (_ctl.State.Stage != OrderStage.Loading) TakeReturn();
    }));

    void TakeReturn()
    {
        // Returns null when no return link is pending, and nothing else happens in that case.
        var link = Hub.TakeReturn();
        if (link is null) return;
        // The controller's matching result is only logged here; any state change it causes arrives
        // through StateChanged.
        var match = _ctl.OnReturn(link);
        Hub.Host.Log.Info("order", $"возврат из кассы: {match}");
    }

    /// <summary>
    /// Read on every access, so formatting follows the current UI culture at render time.
    /// </summary>
    static System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.CurrentUICulture;

    /// <summary>
    /// Handles only two effect kinds; any other effect falls through the switch with no action.
    /// </summary>
    void OnEffect(OrderEffect e)
    {
        switch (e)
        {
            case OrderEffect.OpenExternal open:
                PbxHub.OpenExternal(open.Url);
                break;
            case OrderEffect.ContextChanged:
                // The hub refresh task is not awaited.
                Hub.RefreshAsync();
                break;
        }
    }

    // --- rendering — dispatch only; everything is read from one state snapshot ---

    void Render()
    {
        // State is read once, so every builder below sees the same snapshot.
        var s = _ctl.State;
        // Every control is discarded and recreated on each render, together with its event
        // handlers, so no control state survives a render except what the state snapshot restores.
        Body.Children.Clear();
        // An indeterminate bar appears both for a busy action and for background polling.
        if (s.Busy is not null || s.Polling)
            Body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 0, 0, 8) });

        // TopUp and Checking share one builder that branches on Stage. A stage not listed here
        // adds no section, so only the progress bar and the messages below can appear.
        switch (s.Stage)
        {
            case OrderStage.Unavailable:
                Body.Children.Add(Kit.Text(PhoneStrings.NoInternet));
                // The retry task is discarded; its outcome arrives as a later state change.
                Body.Children.Add(Spaced(RetryButton("order-retry", () => _ = _ctl.RetryLoadAsync())));
                break;
            case OrderStage.Denied:
                Body.Children.Add(Kit.Text(SsText.T("ssManageRevoked")).TestId("order-denied"));
                break;
            case OrderStage.Companion:
                Companion(s);
                break;
            case OrderStage.Offer:
                Offer(s);
                break;
            case OrderStage.Review:
                Review(s);
                break;
            case OrderStage.TopUp:
            case OrderStage.Checking:
                TopUp(s);
                break;
            case OrderStage.Activate:
                Activate(s);
                break;
            case OrderStage.Provisioning:
                Provisioning(s);
                break;
            case OrderStage.Active:
                Active(s);
                break;
            case OrderStage.Disputed:
                Body.Children.Add(Kit.Text(SsText.T("ssPaymentDisputed")).TestId("order-disputed"));
                break;
            case OrderStage.Closed:
                ClosedStage(s);
                break;
        }

        // Reason and error lines are appended after the stage section, so they show below it.
        if (s.ReasonKey is { } reason)
            Body.Children.Add(Kit.Text(SsText.T(reason), "Garvora.Text.Body", 8).TestId("order-reason"));
        if (s.ErrorKey is { } error)
            Body.Children.Add(Kit.Colored(Kit.Text(SsText.T(error), "Garvora.Text.Body", 8), "Garvora.Brand.Danger.Brush")
                .TestId("order-error"));
        // Screen 22 next to whatever is in progress.
        if (s.Order is not null && s.Visible(PhoneSsEntry.OrderHistory)) History(s);
        // A cancel button appears for any order whose state is in the cancellable set, except
        // "provisioning". It is disabled while an action is busy.
        if (s.Order is { } cancellable && OrderController.Cancellable.Contains(cancellable.State)
                && cancellable.State != "provisioning")
        {
            var cancel = Kit.TextButton(SsText.T("ssCancelOrder"), "order-cancel", () => _ = CancelAsync());
            cancel.IsEnabled = s.Busy is null;
            Body.Children.Add(Spaced(cancel));
        }
    }

    /// <summary>
    /// Replaces only the top margin and keeps the other three sides. For example, a margin of
    /// (4,0,4,2) with the default top becomes (4,12,4,2).
    /// </summary>
    static T Spaced<T>(T e, double top = 12) where T : FrameworkElement
    {
        e.Margin = new Thickness(e.Margin.Left, top, e.Margin.Right, e.Margin.Bottom);
        return e;
    }

    /// <summary>
    /// Primary-styled button stretched to full width, with the default top spacing of 12.
    /// </summary>
    Button Primary(string text, string testId, bool enabled, Action onClick)
    {
        var b = Kit.Button(text, true, testId, onClick);
        b.IsEnabled = enabled;
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        return Spaced(b);
    }

    /// <summary>
    /// The panel is added to Body immediately, so the order of Section calls decides the on-screen
    /// order.
    /// </summary>
    StackPanel Section(string testId)
    {
        var panel = new StackPanel().TestId(testId);
        Body.Children.Add(panel);
        return panel;
    }

    void Companion(OrderUiState s)
    {
        var panel = Section(PhoneUiElements.Id(PhoneUiElement.OrderOffer));
        panel.Children.Add(Kit.Text(SsText.T("ssCommerceNoneTitle"), "Garvora.Text.Section"));
        panel.Children.Add(Kit.Text(SsText.T("ssOfferByoc"), "Garvora.Text.Body", 6));
        // The general body text is left out when a reason key is set, because Render shows that
        // reason below the section instead.
        if (s.ReasonKey is null) panel.Children.Add(Kit.Text(SsText.T("ssCommerceNoneBody"), "Garvora.Text.Body", 6));
    }

    void Offer(OrderUiState s)
    {
        var panel = Section(PhoneUiElements.Id(PhoneUiElement.OrderOffer));
        panel.Children.Add(Kit.Text(SsText.T("ssPbxNoneHint")));
        panel.Children.Add(Kit.Text(SsText.T("ssOfferByoc"), "Garvora.Text.Body", 6));
        // Uses the commerce hint key from the context, or the external hint when the context is
        // null.
        panel.Children.Add(Kit.Caption(SsText.T(s.Ctx?.Commerce.HintKey ?? "ssCommerceExternalHint"), 6));
        panel.Children.Add(Kit.Label(SsText.T("ssOfferSize"), 12));
        var options = new StackPanel();
        // Label and test id travel together (OrderPresets.SelfServe order).
        foreach (var id in OrderPresets.SelfServe)
        {
            // IsChecked is set in the initializer, before the Checked handler is attached, so
            // restoring the current preset does not call SelectPreset again.
            var radio = new RadioButton { Content = OrderText.Preset(id), IsChecked = id == s.PresetId, GroupName = "order-preset", MinHeight = 36, Margin = new Thickness(0, 4, 0, 0) }.TestId("order-preset-" + id);
            // The foreach variable is fresh on each iteration, so each handler selects its own
            // preset id.
            radio.Checked += (_, _) => _ctl.SelectPreset(id);
            options.Children.Add(radio);
        }
        panel.Children.Add(options);
        if (s.Visible(PhoneSsEntry.OrderQuote))
        {
            // The returned task is dropped, because the lambda is used as an Action.
            var ask = Primary(SsText.T("ssNextQuote"), "order-quote-request", s.Busy is null, () => _ctl.QuoteAsync());
            panel.Children.Add(ask);
        }
    }

    /// <summary>
    /// Formats an amount given in minor currency units, using the current UI culture.
    /// </summary>
    static string M(long minor, string currency) => OrderText.Money(minor, currency, Culture);
    static Border QuoteFacts(PhoneOrderQuote q)
    {
        var facts = new StackPanel();
        facts.Children.Add(Kit.Text(OrderText.Preset(q.PresetId), "Garvora.Text.Section"));
        facts.Children.Add(Kit.Text(SsText.F("ssQuotePerDay", ("price", M(q.DailyMinor, q.Currency))), "Garvora.Text.Title", 4));
        facts.Children.Add(Kit.Text(SsText.F("ssQuoteEstimate", ("price", M(q.Estimate30DaysMinor, q.Currency))), "Garvora.Text.Body", 4));
        facts.Children.Add(Kit.Caption(SsText.T("ssQuoteEstimateHint")));
        // Tax shows as added on top only when the mode is "added_on_top" and a rate in basis
        // points is present. Otherwise, including "added_on_top" with a null rate, the
        // tax-included text is shown.
        var tax = q.TaxMode == "added_on_top" && q.TaxRateBps is { } rate
            ? SsText.F("ssQuoteTaxOnTop", ("rate", OrderText.Rate(rate)))
            : SsText.T("ssQuoteTaxIncluded");
        facts.Children.Add(Kit.Text(SsText.F("ssQuoteTax", ("tax", tax)), "Garvora.Text.Body", 4));
        facts.Children.Add(Kit.Text(SsText.F("ssQuoteCountry", ("country", OrderText.Country(q.Country, Culture))), "Garvora.Text.Body", 4));
        facts.Children.Add(Kit.Text(SsText.F("ssQuotePlacement", ("region", OrderText.Placement(q.Cloud, Culture))), "Garvora.Text.Body", 4));
        facts.Children.Add(Kit.Text(SsText.F("ssQuoteRequired", ("price", M(q.RequiredBalanceMinor, q.Currency))), "Garvora.Text.Body", 4));
        facts.Children.Add(Kit.Text(SsText.F("ssQuoteRecommended", ("price", M(q.RecommendedTopUpMinor, q.Currency))), "Garvora.Text.Body", 4));
        if (q.AvailableBalanceMinor is { } available)
            facts.Children.Add(Kit.Text(SsText.F("ssQuoteBalance", ("price", M(available, q.Currency))), "Garvora.Text.Body", 4));
        // The number of days is a fixed 7 passed into the charge-rule text.
        facts.Children.Add(Kit.Caption(SsText.F("ssQuoteChargeRule", ("days", 7)), 6));
        facts.Children.Add(Kit.Caption(SsText.T("ssQuoteNotIncluded"), 4));
        facts.Children.Add(Kit.Caption(SsText.T("ssQuoteOffer") + " · " + q.TermsVersion, 4));
        facts.Children.Add(Kit.Caption(SsText.F("ssQuoteValidUntil", ("time", OrderText.DateTime(q.ExpiresAt, Culture))), 4));
        return Kit.Card(facts, 8);
    }

    static void PriceChanged(OrderUiState s, PhoneOrderQuote q, Panel p)
    {
        // Adds nothing unless the state records an earlier daily price. Both the old and the new
        // price are formatted in the quote's currency.
        if (s.PriceChangedFrom is not { } old) return;
        p.Children.Add(Kit.Colored(Kit.Text(SsText.F("ssQuoteChanged", ("old", M(old, q.Currency)), ("new", M(q.DailyMinor, q.Currency))), "Garvora.Text.Body", 6), "Garvora.Brand.Danger.Brush")
            .TestId("order-price-changed"));
    }

    CheckBox Consent(OrderUiState s)
    {
        // Shows s.Consent and sends each toggle to SetConsent. The next render recreates the
        // switch from the updated state.
        var consent = Kit.Switch(SsText.T("ssQuoteConsent"), null, s.Consent, "order-consent", _ctl.SetConsent);
        consent.Margin = new Thickness(0, 12, 0, 0);
        return consent;
    }

    /// <summary>
    /// Compared with the clock at render time, so a quote that expires while the screen sits idle
    /// shows as expired only on the next render.
    /// </summary>
    static bool Expired(PhoneOrderQuote q) => q.Expired(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    void Review(OrderUiState s)
    {
        // Without a quote the Review stage renders nothing of its own.
        if (s.Quote is not { } q) return;
        var panel = Section(PhoneUiElements.Id(PhoneUiElement.OrderQuote));
        panel.Children.Add(Kit.Text(SsText.T("ssQuoteTitle"), "Garvora.Text.Section"));
        PriceChanged(s, q, panel);
        panel.Children.Add(QuoteFacts(q));

        // An expired quote offers only a new quote; consent and confirm are not shown.
        if (Expired(q))
        {
            panel.Children.Add(Kit.Text(SsText.T("ssQuoteExpired"), "Garvora.Text.Body", 8));
            panel.Children.Add(Primary(SsText.T("ssNextQuote"), "order-quote-refresh", s.Busy is null,
                () => _ = _ctl.QuoteAsync()));
            return;
        }
        // When sales are unavailable, only the quote facts are shown. Confirm needs consent and no
        // busy action.
        if (q.SalesAvailable)
        {
            panel.Children.Add(Consent(s));
            panel.Children.Add(Primary(SsText.T("ssQuoteConfirm"), "order-confirm", s.Consent && s.Busy is null,
                () => _ = _ctl.ConfirmOrderAsync()));
        }
    }

    void TopUp(OrderUiState s)
    {
        if (s.Order is not { } o) return;
        PaymentNote(s);
        // The Checking stage shows only the payment note, with no top-up section.
        if (s.Stage == OrderStage.Checking) return;

        var panel = Section(PhoneUiElements.Id(PhoneUiElement.OrderTopUp));
        panel.Children.Add(Kit.Text(SsText.T("ssTopUpTitle"), "Garvora.Text.Section"));
        panel.Children.Add(Kit.Text(SsText.F("ssQuoteRequired", ("price", M(o.Quote.RequiredBalanceMinor, o.Quote.Currency))), "Garvora.Text.Body", 6));
        panel.Children.Add(Kit.Text(SsText.F("ssQuoteRecommended", ("price", M(o.Quote.RecommendedTopUpMinor, o.Quote.Currency))), "Garvora.Text.Body", 4));
        panel.Children.Add(Kit.Caption(SsText.T(s.Ctx?.Commerce.HintKey ?? "ssCommerceExternalHint"), 6));
        if (s.Visible(PhoneSsEntry.OrderTopUp))
        {
            // The button reads as a retry when either the order's payment status or the latest
            // payment is "failed".
            var retry = o.PaymentStatus == "failed" || s.Payment?.State == "failed";
            panel.Children.Add(Primary(SsText.T(retry ? "ssPaymentRetry" : "ssTopUpCta"), "order-top-up", s.Busy is null,
                () => _ = _ctl.OpenCheckoutAsync()));
        }
        if (s.Visible(PhoneSsEntry.OrderInvoice))
        {
            // Added to Body after the top-up panel rather than inside it. It opens the same
            // checkout as the top-up button.
            var invoice = Kit.Button(SsText.T("ssInvoiceCta"), false, PhoneUiElements.Id(PhoneUiElement.OrderInvoice),
                () => _ = _ctl.OpenCheckoutAsync());
            invoice.IsEnabled = s.Busy is null;
            invoice.HorizontalAlignment = HorizontalAlignment.Stretch;
            Body.Children.Add(Spaced(invoice, 8));
        }
    }

    void PaymentNote(OrderUiState s)
    {
        if (s.Order is not { } o) return;
        var payment = s.Payment;
        // The first matching condition wins, in this order: Checking stage, refunded, failed,
        // cancelled return, polling. For example, a failed payment together with a Cancel return
        // shows the failed text.
        var note = s.Stage == OrderStage.Checking ? SsText.T("ssPaymentChecking")
            : payment?.State == "refunded" || o.PaymentStatus == "refunded" ? SsText.T("ssPaymentRefunded")
            : payment?.State == "failed" || o.PaymentStatus == "failed" ? SsText.T("ssPaymentFailed")
            : s.ReturnResult == ReturnResult.Cancel ? SsText.T("ssPaymentCancelled")
            : s.Polling ? SsText.T("ssPaymentChecking")
            : null;
        // The section is created only when there is a note or the slow flag is set.
        if (note is null && !s.Slow) return;
        var panel = Section(PhoneUiElements.Id(PhoneUiElement.OrderPayment));
        if (note is not null)
            panel.Children.Add(Kit.Text(note, "Garvora.Text.Section"));
        if (s.Stage == OrderStage.Checking || s.Polling)
            panel.Children.Add(Kit.Caption(SsText.T("ssPaymentCheckingHint"), 4));
        if (s.Slow)
        {
            panel.Children.Add(Kit.Text(SsText.T("ssPaymentSlow"), "Garvora.Text.Body", 6));
            var again = Kit.Button(PhoneStrings.Retry, false, "order-refresh", () => _ = _ctl.RefreshAsync());
            again.IsEnabled = s.Busy is null;
            panel.Children.Add(Spaced(again, 8));
        }
    }

    void Activate(OrderUiState s)
    {
        // The Activate stage depends on ActiveQuote rather than Quote; without it nothing is
        // rendered.
        if (s.ActiveQuote is not { } q) return;
        var panel = Section(PhoneUiElements.Id(PhoneUiElement.OrderPayment));
        panel.Children.Add(Kit.Text(SsText.T("ssPaymentCredited"), "Garvora.Text.Section"));
        PriceChanged(s, q, panel);
        if (Expired(q))
        {
            panel.Children.Add(Kit.Text(SsText.T("ssQuoteExpired"), "Garvora.Text.Body", 8));
            panel.Children.Add(Primary(SsText.T("ssNextQuote"), "order-quote-refresh", s.Busy is null,
                () => _ = _ctl.QuoteAsync()));
            return;
        }
        // After a price change the quote facts are shown again with the new price.
        if (s.PriceChangedFrom is not null) panel.Children.Add(QuoteFacts(q));
        panel.Children.Add(Consent(s));
        panel.Children.Add(Primary(SsText.T("ssActivate"), "order-activate", s.Consent && s.Busy is null,
            () => _ = _ctl.ActivateAsync()));
        panel.Children.Add(Kit.Caption(SsText.T("ssProvNoCharge"), 6));
    }

    void Provisioning(OrderUiState s)
    {
        if (s.Order is not { } o) return;
        // Maps the order state and VM status to a stage, which may be null.
        var stage = PhoneSsProvisioningStage.Of(o.State, o.VmStatus);
        var panel = Section(PhoneUiElements.Id(PhoneUiElement.OrderProvisioning));
        panel.Children.Add(Kit.Text(SsText.T("ssProvTitle"), "Garvora.Text.Section"));
        var stages = new[] { PhoneSsProvisioningStage.Request, PhoneSsProvisioningStage.Machine,
            PhoneSsProvisioningStage.Network, PhoneSsProvisioningStage.Ready };
        // at is -1 when the stage is null or is not one of the four steps. For example, Network
        // gives at=2: Request, Machine and Network get "✓ ", Ready gets "· ", and Network uses the
        // section style.
        var at = stage is null ? -1 : Array.IndexOf(stages, stage);
        for (var i = 0; i < stages.Length; i++)
        {
            var label = stages[i];
            var mark = at >= 0 && i <= at ? "✓ " : "· ";
            panel.Children.Add(Kit.Text(mark + SsText.T(label.LabelKey),
                label == stage ? "Garvora.Text.Section" : "Garvora.Text.Body", 4));
        }
        // Retrying is not among the four steps, so every step then shows "· ".
        if (stage == PhoneSsProvisioningStage.Retrying)
            panel.Children.Add(Kit.Text(SsText.T("ssProvRetrying"), "Garvora.Text.Body", 6));
        panel.Children.Add(Kit.Caption(SsText.T("ssProvNoCharge"), 6));
        if (s.Slow)
            panel.Children.Add(Spaced(Kit.Button(PhoneStrings.Retry, false, "order-refresh", () => _ = _ctl.RefreshAsync()), 8));
    }

    void Active(OrderUiState s)
    {
        var panel = Section(PhoneUiElements.Id(PhoneUiElement.OrderProvisioning));
        panel.Children.Add(Kit.Text(SsText.T("ssProvReady"), "Garvora.Text.Section"));
        panel.Children.Add(Kit.Text(SsText.T("ssPbxActiveHint"), "Garvora.Text.Body", 6));
        // The setup button is always enabled when visible and opens the manage web page for setup.
        if (s.Visible(PhoneSsEntry.PbxSetup))
            panel.Children.Add(Primary(SsText.T("ssSetupCta"), "order-open-setup", true,
                () => Hub.OpenManageWeb(VelreVan.Manage.ManagePurpose.Setup, null)));
    }

    void ClosedStage(OrderUiState s)
    {
        if (s.Order is not { } o) return;
        // A Cancelling order already shows the cancelled text. Any other state shows the ended
        // text.
        var text = o.State switch
        {
            PhoneSsStates.FailedFinal => SsText.T("ssProvFailed"),
            PhoneSsStates.Cancelled or PhoneSsStates.Cancelling => SsText.T("sseOrderCancelled"),
            _ => SsText.T("ssPbxEnded"),
        };
        Body.Children.Add(Kit.Text(text).TestId("order-closed"));
        // Starting over is offered only for a terminal order and only when the offer entry is
        // visible.
        if (o.Terminal && s.Visible(PhoneSsEntry.OrderOffer))
            Body.Children.Add(Primary(SsText.T("ssNextQuote"), "order-start-over", true, _ctl.StartOver));
    }

    void History(OrderUiState s)
    {
        if (s.Order is not { } o) return;
        var panel = new StackPanel();
        panel.Children.Add(Kit.Text(SsText.T("ssHistoryTitle"), "Garvora.Text.Section"));
        panel.Children.Add(Kit.Text(OrderText.Preset(o.Quote.PresetId) + " · " + SsText.F("ssQuotePerDay", ("price", M(o.Quote.DailyMinor, o.Quote.Currency))), "Garvora.Text.Body", 4));
        var payment = s.Payment;
        // The latest payment's state takes precedence over the order's payment status.
        var status = PaymentStatusText(payment?.State ?? o.PaymentStatus);
        // The amount is shown only when a payment record exists; otherwise the caption is just the
        // status text.
        panel.Children.Add(Kit.Caption(payment is not null ? M(payment.AmountMinor, payment.Currency) + " · " + status : status, 4));
        Body.Children.Add(Kit.Card(panel, 16).TestId(PhoneUiElements.Id(PhoneUiElement.OrderHistory)));
    }

    /// <summary>
    /// Any unrecognised status, null included through the discard pattern, shows the empty-history
    /// text.
    /// </summary>
    static string PaymentStatusText(string status) => status switch
    {
        "settled" => SsText.T("ssPaymentCredited"),
        "created" or "pending" => SsText.T("ssPaymentChecking"),
        "failed" => SsText.T("ssPaymentFailed"),
        "refunded" => SsText.T("ssPaymentRefunded"),
        "disputed" => SsText.T("ssPaymentDisputed"),
        _ => SsText.T("ssHistoryEmpty"),
    };

    async Task CancelAsync()
    {
        // Cancelling cannot be undone, so ask first.
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(Scaffold, SsText.T("ssCancelOrder"),
                SsText.T("ssCancelOrderConfirm"), SsText.T("ssCancelOrder"))) return;
        // Runs only after the user confirms; declining returns without calling the controller.
        await _ctl.CancelAsync();
    }
}
