/*
 * Adapts PhoneApi calls to IOrderPorts results, resolving the api and client through the delegates
 * on every call. A missing api becomes an auth_required failure with status 401 instead of an
 * exception. Call wraps values in OrderResult.Ok and turns PhoneApiException into a failure
 * through PhoneSsFailure.Of with false. CheckoutAsync passes true and also reports a launch URL
 * refused by ManageWebPolicy.ExternalLaunch as route_forbidden. OrderText formats amounts, rates,
 * country labels and timestamps for display.
 */
using System.Globalization;
using VelreVan.Api;

namespace VelreVan.Order;

public sealed class PhoneOrderPorts(
        Func<PhoneApi?> api,
        Func<PhoneSsClient?> client,
        Func<string?>? foreignOwner = null) : IOrderPorts {
    public async Task<VelreVan.SelfServe.PhoneContextResult> ContextAsync(
            string locationId) {
        // There is no catch here, unlike Call, so a PhoneApiException from PhoneContextAsync
        // reaches the caller.
        var a = api();
        return a is null
                ? new VelreVan.SelfServe.PhoneContextResult.Unavailable(
                        "auth_required")
                : await a.PhoneContextAsync(locationId, client(), default,
                        foreignOwner?.Invoke()).ConfigureAwait(false);
    }

    public Task<OrderResult<PhoneOrderQuote>> QuoteAsync(string locationId,
            string presetId, string key)
            => Call(a => a.OrderQuoteAsync(locationId, presetId, key, client()));

    public Task<OrderResult<PhoneOrderCreated>> CreateAsync(string quoteId,
            string termsVersion, string key)
            => Call(a => a.OrderCreateAsync(quoteId, termsVersion, key));

    public Task<OrderResult<PhonePbxOrder>> OrderAsync(string orderId)
            => Call(a => a.OrderAsync(orderId));

    public Task<OrderResult<string>> ActivateAsync(string orderId, string quoteId,
            string key) => Call(a => a.OrderActivateAsync(orderId, quoteId, key));

    public Task<OrderResult<string>> CancelAsync(string orderId, string key)
            => Call(a => a.OrderCancelAsync(orderId, key));

    public Task<OrderResult<PhonePayment>> PaymentAsync(string paymentId)
            => Call(a => a.PaymentAsync(paymentId));

    public async Task<OrderResult<string>> CheckoutAsync(string locationId,
            string orderId, string returnState, string key) {
        var a = api();
        if (a is null) return OrderResult<string>.Fail(NoAuth);
        try {
            // The same page value supplies the purpose and route for creating the session and for
            // checking its URL.
            var p = VelreVan.Manage.ManagePage.Checkout;
            var s = await a.CreateWebSessionAsync(p.Purpose, p.RouteId, locationId, orderId,
                    returnState, null, key, client()).ConfigureAwait(false);
            var url = VelreVan.Manage.ManageWebPolicy.ExternalLaunch(s.LaunchUrl,
                    s.AdminWebBase, p);
            // A null URL means the policy refused the launch, and that is reported with status 0.
            return url is null
                    ? OrderResult<string>.Fail(new PhoneSsFailure("route_forbidden", false, 0, null))
                    : OrderResult<string>.Ok(url);
        } catch (PhoneApiException e) {
            return OrderResult<string>.Fail(PhoneSsFailure.Of(e, true));
        }
    }

    private async Task<OrderResult<T>> Call<T>(Func<PhoneApi, Task<T>> f) where T : class {
        var a = api();
        if (a is null) return OrderResult<T>.Fail(NoAuth);
        try {
            return OrderResult<T>.Ok(await f(a).ConfigureAwait(false));
        } catch (PhoneApiException e) {
            return OrderResult<T>.Fail(PhoneSsFailure.Of(e, false));
        }
    }

    /// <summary>
    /// One shared failure instance is returned for every call made while the api delegate yields
    /// null.
    /// </summary>
    private static readonly PhoneSsFailure NoAuth =
            new PhoneSsFailure("auth_required", false, 401, null);
}

public static class OrderText {
    public static string Money(long minor, string currency, CultureInfo culture) {
        // Every branch uses 2 digits, and an unlisted code is shown as its own symbol text.
        var (digits, sign) = currency switch {
            "USD" => (2, "$"),
            "RUB" => (2, "₽"),
            "EUR" => (2, "€"),
            "GEL" => (2, "₾"),
            _ => (2, currency),
        };
        // For example, minor 1234 with 2 digits gives 1234 / 100 = 12.34.
        var major = (decimal)minor / (decimal)Math.Pow(10, digits);
        // Cloned to get a writable copy, so the culture's own format is left unchanged.
        var n = (NumberFormatInfo)culture.NumberFormat.Clone();
        n.CurrencySymbol = sign;
        n.CurrencyDecimalDigits = digits;
        return major.ToString("C", n);
    }

    /// <summary>
    /// Any value other than "yc" gets the second label.
    /// </summary>
    public static string Placement(string cloud, CultureInfo culture) => cloud == "yc"
            ? $"Yandex Cloud · {Country("RU", culture)}"
            : $"Amazon Web Services · {Country("US", culture)}";

    public static string Country(string cc, CultureInfo culture) {
        try {
            var name = new System.Globalization.RegionInfo(cc).DisplayName;
            return string.IsNullOrWhiteSpace(name) ? cc : name;
        } catch (ArgumentException) {
            return cc;
        }
    }

    /// <summary>
    /// For example, 1234 gives "12.34" and 1200 gives "12"; the invariant culture keeps the dot
    /// separator.
    /// </summary>
    public static string Rate(int bps) => (bps / 100m).ToString("0.##",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// For example, "basic" becomes "Basic"; the empty-string check avoids indexing past the end.
    /// </summary>
    public static string Preset(string id) => id.Length == 0
            ? id
            : char.ToUpperInvariant(id[0]) + id[1..];

    public static string DateTime(string iso, CultureInfo culture) {
        var ms = PhoneOrderJson.InstantMs(iso);
        // A value that cannot be parsed is shown as given.
        if (ms is null) return iso;
        // Converted to the device's local time zone, then printed as a short date and time in the
        // given culture.
        return DateTimeOffset.FromUnixTimeMilliseconds(ms.Value).ToLocalTime()
                .ToString("g", culture);
    }
}
