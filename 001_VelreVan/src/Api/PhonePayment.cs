using System.Collections.Generic;
using System.Text.Json;
namespace VelreVan.Api;

/// <summary>
/// A payment's status as the API reports it: provider, amount and currency,
/// whether the wallet was posted, the refunded amount and any failure code.
/// </summary>
public sealed record PhonePayment(
    string PaymentId, string State, string? Provider, long AmountMinor, string Currency,
    bool WalletPosted, long? RefundedMinor, string? FailureCode)
{
    /// <summary>
    /// Default comparer is ordinal and case-sensitive, so "Settled" is rejected.
    /// </summary>
    private static readonly HashSet<string> KnownStates =
        new() { "created", "pending", "settled", "failed", "refunded", "disputed" };

    /// <summary>
    /// Payment ids share the order id rule; a bad id or unknown state yields null.
    /// </summary>
    public static PhonePayment? Parse(JsonElement o)
    {
        var paymentId = PhoneJson.Str(o, "paymentId");
        if (paymentId == null || !PhonePbxOrder.ValidId(paymentId)) return null;
        var state = PhoneJson.Str(o, "state");
        if (state == null || !KnownStates.Contains(state)) return null;
        var failure = PhoneJson.Obj(o, "failure");
        // A missing amount becomes 0 and a missing currency becomes "", while a missing refund
        // stays null so it differs from an explicit 0 refund.
        return new PhonePayment(paymentId, state, PhoneJson.Str(o, "provider"),
            PhoneJson.Long(o, "amountMinor") ?? 0, PhoneJson.Str(o, "currency") ?? "",
            PhoneJson.Bool(o, "walletPosted") == true, PhoneJson.Long(o, "refundedMinor"),
            failure is { } f ? PhoneJson.Str(f, "code") : null);
    }
}
