using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelreVan.Api;

/// <summary>
/// Server-decided, unauthenticated quote preview (<c>POST /api/phone/orders/quote</c>) for the Not
/// Rented intent buyer confirmation. The device owns NO prices and NO tax mathematics;
/// this record only carries the server's decision. Every money field is INTEGER
/// minor units (zero-decimal RUB, two-decimal USD) and the closed client vocabularies are enforced
/// here so a stale embedded copy can never surface an unknown token as "supported".
/// </summary>
public sealed record PhoneOrderQuote(
    string QuoteId,
    string PriceVersion,
    string TermsVersion,
    string Cloud,
    string Currency,
    string LocationId,
    string Country,
    string PresetId,
    long DailyMinor,
    long Estimate30DaysMinor,
    string TaxMode,
    int? TaxRateBps,
    long RequiredBalanceMinor,
    long RecommendedTopUpMinor,
    long? AvailableBalanceMinor,
    string IssuedAt,
    string ExpiresAt,
    bool SalesAvailable,
    IReadOnlyList<string> Reasons)
{
    /// <summary>Quote reference grammar: <c>q_</c> followed by 6 to 64 alphanumerics, underscores or dashes.</summary>
    private static readonly Regex QuoteIdRe = new("^q_[A-Za-z0-9_-]{6,64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Parses the quote envelope's <c>quote</c> object; <c>null</c> when required identity, the four
    /// required money fields, the terms version, the expiry, the closed tax vocabulary, or the closed
    /// currency vocabulary is absent, malformed or unknown (a quote that fails here is "unavailable",
    /// never a default-priced guess).
    /// </summary>
    public static PhoneOrderQuote Parse(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;
        string quoteId = PhoneJson.Str(o, "quoteId");
        if (quoteId is null || !QuoteIdRe.IsMatch(quoteId)) return null;
        string currency = PhoneJson.Str(o, "currency");
        if (currency is not ("USD" or "RUB")) return null;
        // Tax mode is read from the nested tax object, not the top level, so a quote without that
        // object is unavailable.
        if (PhoneJson.Obj(o, "tax") is not JsonElement tax) return null;
        string taxMode = PhoneJson.Str(tax, "mode");
        if (taxMode is not ("price_inclusive" or "added_on_top")) return null;
        // All four required money fields must come through Minor; one bad value voids the whole
        // quote, so no price shown is ever partial or defaulted.
        if (Minor(o, "dailyMinor") is not long daily) return null;
        if (Minor(o, "estimate30DaysMinor") is not long estimate30) return null;
        if (Minor(o, "requiredBalanceMinor") is not long required) return null;
        if (Minor(o, "recommendedTopUpMinor") is not long topUp) return null;
        if (PhoneJson.Str(o, "termsVersion") is not string terms) return null;
        if (PhoneJson.Str(o, "expiresAt") is not string expiresAt) return null;
        // Optional identity fields fall back to "", not null. The tax rate and available balance
        // stay nullable, because a missing value there has a meaning of its own.
        return new PhoneOrderQuote(
            QuoteId: quoteId,
            PriceVersion: PhoneJson.Str(o, "priceVersion") ?? "",
            TermsVersion: terms,
            Cloud: PhoneJson.Str(o, "cloud") ?? "",
            Currency: currency,
            LocationId: PhoneJson.Str(o, "locationId") ?? "",
            Country: PhoneJson.Str(o, "country") ?? "",
            PresetId: PhoneJson.Str(o, "presetId") ?? "",
            DailyMinor: daily,
            Estimate30DaysMinor: estimate30,
            TaxMode: taxMode,
            TaxRateBps: PhoneJson.Int(tax, "rateBps"),
            RequiredBalanceMinor: required,
            RecommendedTopUpMinor: topUp,
            AvailableBalanceMinor: PhoneJson.Long(o, "availableBalanceMinor"),
            IssuedAt: PhoneJson.Str(o, "issuedAt") ?? "",
            ExpiresAt: expiresAt,
            SalesAvailable: PhoneJson.Bool(o, "salesAvailable") == true,
            Reasons: PhoneJson.Strings(o, "reasons")?.Where(s => s.Length > 0).ToList() ?? new List<string>());
    }

    /// <summary>
    /// A present money field must be a JSON number >= 0 (int64-range by definition of the wire); a
    /// fractional or missing value means "unavailable", since minor units are EXACT integers.
    /// </summary>
    private static long? Minor(JsonElement o, string k)
    {
        if (PhoneJson.Prop(o, k) is not JsonElement v || v.ValueKind != JsonValueKind.Number) return null;
        // Kind is checked as Number first, so a numeric string never passes even if PhoneJson.Long
        // would read it. Negative values are rejected here, so a zero balance requirement is still
        // a valid quote.
        return PhoneJson.Long(o, k) is long n && n >= 0 ? n : null;
    }

    /// <summary>
    /// True once the quote's <c>expiresAt</c> instant has passed at device time <paramref name="nowMs"/>
    /// (same Unix-millisecond basis as the rest of the portal checkout). An unparseable expiry counts
    /// as expired: the buyer must quote afresh rather than confirm a quote whose window cannot be
    /// established.
    /// </summary>
    public bool Expired(long nowMs) => PhoneOrderJson.InstantMs(ExpiresAt) is long t ? nowMs >= t : true;
}

/// <summary>
/// Result of an authenticated <c>POST /api/phone/orders</c>: the composed PBX order reference, its
/// state, the next action and the optional funding shortfall.
/// </summary>
public sealed record PhoneOrderCreated(string OrderId, string State, string NextAction, long? FundingShortfallMinor)
{
    /// <summary>
    /// Parses the order-create envelope's <c>order</c> object; <c>null</c> when the reference or state
    /// vocabulary ('awaiting_payment'/'ready_to_activate') is absent, malformed or unknown. A missing
    /// shortfall is permitted.
    /// </summary>
    public static PhoneOrderCreated Parse(JsonElement o)
    {
        string orderId = PhoneJson.Str(o, "orderId");
        // The reference must match the grammar shared with PhonePbxOrder, so that both paths
        // accept the same order ids.
        if (orderId is null || !PhonePbxOrder.OrderIdRe.IsMatch(orderId)) return null;
        string state = PhoneJson.Str(o, "state");
        if (state is not ("awaiting_payment" or "ready_to_activate")) return null;
        // The shortfall is read without Minor's checks, so it may be absent and is not
        // range-checked here.
        return new PhoneOrderCreated(orderId, state, PhoneJson.Str(o, "nextAction") ?? "",
            PhoneJson.Long(o, "fundingShortfallMinor"));
    }
}
