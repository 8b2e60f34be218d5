/*
 * Declares storage for the current order attempt and the office calls an order conversation runs:
 * context, quote, create, order lookup, activate, cancel, payment and checkout. Quote, create,
 * activate, cancel and checkout each take a key string.
 */
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Order;

/// Keeps the current order attempt.
public interface IOrderAttemptStore
{
    OrderAttempt Load();
    void Save(OrderAttempt attempt);
}

/// The office calls an order conversation makes.
public interface IOrderPorts
{
    Task<PhoneContextResult> ContextAsync(string locationId);
    Task<OrderResult<PhoneOrderQuote>> QuoteAsync(string locationId, string presetId, string key);
    Task<OrderResult<PhoneOrderCreated>> CreateAsync(string quoteId, string termsVersion, string key);
    Task<OrderResult<PhonePbxOrder>> OrderAsync(string orderId);
    /// <summary>
    /// Activation names both an order id and a quote id.
    /// </summary>
    Task<OrderResult<string>> ActivateAsync(string orderId, string quoteId, string key);
    Task<OrderResult<string>> CancelAsync(string orderId, string key);
    Task<OrderResult<PhonePayment>> PaymentAsync(string paymentId);
    Task<OrderResult<string>> CheckoutAsync(string locationId, string orderId, string returnState, string key);
}
