/*
 * Parses PBX order and payment JSON bodies into immutable records, and turns ISO-8601 instants
 * into epoch milliseconds. Each parser checks the id, the state and, for orders, the quote, and
 * returns null when any check fails, so a caller never gets a half-valid record. Optional fields
 * that are absent get fixed defaults. Payment ids are checked with the order id pattern, so both
 * kinds of id follow one rule.
 */
namespace VelreVan.Api
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.Json;
    using System.Text.RegularExpressions;

    /// <summary>The PBX order state machine.</summary>
    public sealed record PhonePbxOrder(
        string OrderId,
        string LocationId,
        string State,
        long Revision,
        long Generation,
        PhoneOrderQuote Quote,
        string? OperationId,
        string PaymentStatus,
        string VmStatus,
        string NextAction,
        string? FailureCode,
        bool FailureRetryable)
    {
        /// <summary>Opaque order id bound.</summary>
        internal static readonly Regex OrderIdRe = new("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);

        /// <summary>Every state the portal publishes.</summary>
        public static readonly IReadOnlySet<string> States = new HashSet<string>(StringComparer.Ordinal)
        { "awaiting_payment", "ready_to_activate", "provisioning", "active",
          "failed_retryable", "failed_final", "cancelling", "cancelled", "ending", "ended" };

        /// <summary>Dead ends — nothing further can happen to the order.</summary>
        public static readonly IReadOnlySet<string> TerminalStates = new HashSet<string>(StringComparer.Ordinal)
        { "cancelled", "failed_final", "ended" };

        /// <summary>True for a well-formed order id.</summary>
        public static bool ValidId(string? id) => id is not null && OrderIdRe.IsMatch(id);

        /// <summary>Parses the order body, dropping one with an invalid id/state/quote.</summary>
        public static PhonePbxOrder? Parse(JsonElement o)
        {
            // ValidId rejects null and anything that is not 1 to 128 letters, digits, underscores
            // or hyphens; "ord 1" fails because of its space.
            var id = PhoneJson.Str(o, "orderId");
            if (!ValidId(id)) return null;
            // The state must exactly match one of the ten published states, because the set
            // compares ordinally; "Active" is rejected.
            var state = PhoneJson.Str(o, "state");
            if (state is null || !States.Contains(state)) return null;
            // An order without a quote element is dropped entirely rather than built with an empty
            // quote.
            if (PhoneJson.Obj(o, "quote") is not { } quoteEl) return null;
            // The quote parser can still reject the element, and that also drops the order.
            var quote = PhoneOrderQuote.Parse(quoteEl);
            if (quote is null) return null;
            // The failure object is optional; its code and retryable flag are read only when it is
            // present.
            var failure = PhoneJson.Obj(o, "failure");
            // Defaults: locationId "", revision and generation 0, paymentStatus "none", vmStatus
            // "absent", nextAction "none". Retryable is false unless a failure object carries
            // retryable true. The id and state are non-null here, because the checks above
            // returned early otherwise.
            return new PhonePbxOrder(
                id!,
                PhoneJson.Str(o, "locationId") ?? "",
                state!,
                PhoneJson.Long(o, "revision") ?? 0,
                PhoneJson.Long(o, "generation") ?? 0,
                quote,
                PhoneJson.Str(o, "operationId"),
                PhoneJson.Str(o, "paymentStatus") ?? "none",
                PhoneJson.Str(o, "vmStatus") ?? "absent",
                PhoneJson.Str(o, "nextAction") ?? "none",
                failure is { } f ? PhoneJson.Str(f, "code") : null,
                failure is { } r && (PhoneJson.Bool(r, "retryable") ?? false));
        }

        /// <summary>Whether the state is a dead end.</summary>
        public bool Terminal => TerminalStates.Contains(State);
    }

    /// <summary>The PBX collection payment.</summary>
    public sealed record PhonePayment(
        string PaymentId,
        string State,
        string? Provider,
        long AmountMinor,
        string Currency,
        bool WalletPosted,
        long? RefundedMinor,
        string? FailureCode)
    {
        /// <summary>
        /// Ordinal comparison, so only exact lowercase state names are accepted.
        /// </summary>
        static readonly HashSet<string> KnownStates = new(StringComparer.Ordinal)
        { "created", "pending", "settled", "failed", "refunded", "disputed" };

        /// <summary>Parses the payment body, dropping one with an invalid id or state.</summary>
        public static PhonePayment? Parse(JsonElement o)
        {
            // Payment ids must pass the same 1 to 128 character pattern as order ids.
            var id = PhoneJson.Str(o, "paymentId");
            if (!PhonePbxOrder.ValidId(id)) return null;
            var state = PhoneJson.Str(o, "state");
            if (state is null || !KnownStates.Contains(state)) return null;
            var failure = PhoneJson.Obj(o, "failure");
            // An absent amount becomes 0 and an absent currency becomes "". walletPosted is false
            // unless the body holds true. refundedMinor stays null when absent, so a missing
            // refund stays distinct from a refund of 0.
            return new PhonePayment(
                id!,
                state!,
                PhoneJson.Str(o, "provider"),
                PhoneJson.Long(o, "amountMinor") ?? 0,
                PhoneJson.Str(o, "currency") ?? "",
                PhoneJson.Bool(o, "walletPosted") ?? false,
                PhoneJson.Long(o, "refundedMinor"),
                failure is { } f ? PhoneJson.Str(f, "code") : null);
        }
    }

    /// <summary>Parsing helpers for order payloads.</summary>
    public static class PhoneOrderJson
    {
        /// <summary>The instant (epoch ms) carried by an ISO8601 string, or null for null/malformed input.</summary>
        public static long? InstantMs(string? iso)
            => iso is not null && DateTimeOffset.TryParse(
                iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
                ? t.ToUnixTimeMilliseconds()
                : null;
    }
}
