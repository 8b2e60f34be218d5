namespace VelreVan.Order;

/// <summary>
/// Whether an inbound callback may settle a checkout, decided against the one the app is
/// waiting on.
///
/// <para>A return with no matching checkout is not exotic: a callback left open from an
/// earlier session can still reach the app. Settling on it would check out an order the
/// user never asked for. The three arms are distinct on purpose so a rule can tell
/// "nothing is waiting" from "this is a repeat".</para>
/// </summary>
public static class ReturnMatches
{
    public static ReturnMatch Of(CheckoutReturnLink link, OrderAttempt? attempt)
    {
        // Nothing waiting, no order yet, or a different order: the callback is not for this
        // attempt.
        if (attempt?.OrderId is not { } orderId || link.OrderId != orderId)
        {
            return ReturnMatch.Ignored;
        }
        // The order matches, but no checkout is bound to it, so the callback cannot be a fresh
        // settlement.
        if (attempt.Checkout is not { OrderId: var checkoutId } checkout || checkoutId != orderId)
        {
            return ReturnMatch.Replayed;
        }
        // The binding answers URL smuggling and replay, so it has to hold for a
        // callback that carries one back. A callback whose binding is absent is still
        // held to the attempt id, which is what it always was.
        if (link.State is not null && link.State != checkout.ReturnState)
        {
            return ReturnMatch.Ignored;
        }
        // Only an unconsumed checkout accepts; a second return for the same checkout is a repeat.
        return checkout.Consumed ? ReturnMatch.Replayed : ReturnMatch.Accepted;
    }
}
