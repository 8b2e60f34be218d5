using VelreVan.Api;

namespace VelreVan.Order;

/// The backend actions the order stage sheet may start.
public enum OrderBusy { Quote, Create, Checkout, Activate, Cancel, Refresh }

/// Where an operator order conversation stands.
public enum OrderStage
{
    /// <summary>
    /// The stages run from Loading through Active, with Denied, Unavailable, Disputed and Closed as
    /// side or end states.
    /// </summary>
    Loading,
    Unavailable,
    Denied,
    /// <summary>
    /// Companion stands apart from the order flow stages, and its meaning is set by the stage code.
    /// </summary>
    Companion,
    Offer,
    Review,
    /// <summary>
    /// TopUp sits between Review and Checking, where the balance must be raised before payment goes
    /// on.
    /// </summary>
    TopUp,
    Checking,
    Activate,
    Provisioning,
    Active,
    Disputed,
    Closed,
}

/// What the success return may do to the office answer.
public enum ReturnMatch { Accepted, Replayed, Ignored }

/// Which of the two external-payment returns arrived.
public enum ReturnResult { Success, Cancel }
