using VelreVan.Api;
using VelreVan.Manage;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelreVan.Order;

/// <summary>
/// <see cref="CheckoutAttempt"/> is the handoff's half of the callback binding: which attempt
/// a return URL is allowed to settle.
///
/// <para>A separate record rather than a field list, so the binding can never drift from the
/// attempt it qualifies and so a pre-binding attempt deserialises to <c>null</c> instead of a
/// half-populated one.</para>
/// </summary>
public sealed record CheckoutAttempt(
    string OrderId,
    string ReturnState,
    long LaunchedAtMs,
    bool Consumed = false,
    string? PaymentId = null)
{
    /// <summary>Wire shape: <c>^[A-Za-z0-9_.~-]{16,128}$</c>.</summary>
    public static readonly Regex StateRe = new(@"^[A-Za-z0-9_.~-]{16,128}$", RegexOptions.CultureInvariant);

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["orderId"] = OrderId,
            ["returnState"] = ReturnState,
            ["launchedAtMs"] = LaunchedAtMs,
            ["consumed"] = Consumed
        };
        // The payment id, written only once one is known.
        if (PaymentId is not null)
        {
            o["paymentId"] = PaymentId;
        }
        return o;
    }

    /// <summary>Null for an attempt written before the binding existed: an unbinned attempt cannot
    /// accept any return, so reading one as absent is the fail-closed direction.</summary>
    public static CheckoutAttempt? FromJson(System.Text.Json.JsonElement o)
    {
        var orderId = PhoneJson.Str(o, "orderId");
        var state = PhoneJson.Str(o, "returnState");
        // A bad order id or a state outside the wire shape drops the whole checkout, not just the
        // field.
        if (!PhonePbxOrder.ValidId(orderId) || state is null || !StateRe.IsMatch(state))
        {
            return null;
        }
        // A payment id that fails validation reads as absent instead of rejecting the checkout.
        var paymentId = PhoneJson.Str(o, "paymentId");
        return new CheckoutAttempt(
            orderId,
            state,
            PhoneJson.Long(o, "launchedAtMs") ?? 0,
            PhoneJson.Bool(o, "consumed") ?? false,
            PhonePbxOrder.ValidId(paymentId) ? paymentId : null);
    }

    /// <summary>A high-entropy URL-safe value, minted per checkout.</summary>
    public static string NewState() => HandoffBinding.Token(32);
}
