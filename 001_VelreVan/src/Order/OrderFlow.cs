/*
 * Enums for the order flow: screen stages, which action is busy, a return result, and how that
 * return was matched.
 */
namespace VelreVan.Order;

public enum OrderStage
{
    Loading, Unavailable, Denied, Companion, Offer, Review, TopUp,
    Checking, Activate, Provisioning, Active, Disputed, Closed
}

public enum OrderBusy { Quote, Create, Checkout, Activate, Cancel, Refresh }

public enum ReturnResult { Success, Cancel }
public enum ReturnMatch { Accepted, Replayed, Ignored }
