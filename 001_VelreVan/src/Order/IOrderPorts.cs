/*
 * Asynchronous port for the phone order flow. It fetches location context, quotes a preset,
 * creates, reads, activates and cancels orders, reads payments and starts checkout. Quote, Create,
 * Activate, Cancel and Checkout also take a key string, and every result except the context comes
 * wrapped in OrderResult.
 */
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Order;

public interface IOrderPorts
{
    Task<PhoneContextResult> ContextAsync(string locationId);
    Task<OrderResult<PhoneOrderQuote>> QuoteAsync(string locationId, string presetId, string key);
    Task<OrderResult<PhoneOrderCreated>> CreateAsync(string quoteId, string termsVersion, string key);
    Task<OrderResult<PhonePbxOrder>> OrderAsync(string orderId);
    Task<OrderResult<string>> ActivateAsync(string orderId, string quoteId, string key);
    Task<OrderResult<string>> CancelAsync(string orderId, string key);
    Task<OrderResult<PhonePayment>> PaymentAsync(string paymentId);
    Task<OrderResult<string>> CheckoutAsync(string locationId, string orderId, string returnState, string key);
}
