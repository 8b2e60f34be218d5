using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text.Json;
namespace VelreVan.Api;

/// <summary>
/// A self-serve PBX order as the wire reports it: its lifecycle state
/// (awaiting_payment → ready_to_activate → provisioning → active, plus the
/// failure, cancel and end states), the quote, payment and VM status, the
/// next action and any failure.
/// </summary>
public sealed record PhonePbxOrder(
    string OrderId, string LocationId, string State, long Revision, long Generation,
    PhoneOrderQuote Quote, string? OperationId, string PaymentStatus, string VmStatus,
    string NextAction, string? FailureCode, bool FailureRetryable)
{
    /// <summary>
    /// Terminal follows the wire State string only; a state outside TerminalStates, including any
    /// Parse never accepts, counts as not terminal.
    /// </summary>
    public bool Terminal => TerminalStates.Contains(State);

    /// <summary>
    /// Null fails; otherwise the id must be 1 to 128 characters drawn from ASCII letters, digits,
    /// underscore and hyphen.
    /// </summary>
    public static bool ValidId(string? id) => id != null && OrderIdRe.IsMatch(id);

    /// <summary>The 10 order lifecycle states, exhaustive.</summary>
    public static readonly IReadOnlySet<string> States = new HashSet<string>(StringComparer.Ordinal)
    {
        "awaiting_payment", "ready_to_activate", "provisioning", "active", "failed_retryable",
        "failed_final", "cancelling", "cancelled", "ending", "ended",
    };

    /// <summary>A finished order: no further lifecycle change follows.</summary>
    public static readonly IReadOnlySet<string> TerminalStates = new HashSet<string>(StringComparer.Ordinal)
        { "cancelled", "failed_final", "ended" };

    /// <summary>
    /// Anchored at both ends so no extra characters slip through; CultureInvariant keeps the letter
    /// ranges the same whatever the machine's culture.
    /// </summary>
    internal static readonly Regex OrderIdRe = new("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null, not a partial order, when the id, state or quote is missing or invalid; all
    /// other fields fall back to defaults.
    /// </summary>
    public static PhonePbxOrder? Parse(JsonElement o)
    {
        var orderId = PhoneJson.Str(o, "orderId");
        if (orderId == null || !ValidId(orderId)) return null;
        var state = PhoneJson.Str(o, "state");
        // An unknown state rejects the whole order rather than being carried as an unrecognised
        // string.
        if (state == null || !States.Contains(state)) return null;
        var quoteEl = PhoneJson.Obj(o, "quote");
        if (quoteEl is not { } q) return null;
        var quote = PhoneOrderQuote.Parse(q);
        if (quote == null) return null;
        var failure = PhoneJson.Obj(o, "failure");
        // Defaults when absent: locationId "", revision and generation 0, paymentStatus "none",
        // vmStatus "absent", nextAction "none".
        return new PhonePbxOrder(orderId,
            PhoneJson.Str(o, "locationId") ?? "",
            state, PhoneJson.Long(o, "revision") ?? 0, PhoneJson.Long(o, "generation") ?? 0,
            quote,
            PhoneJson.Str(o, "operationId"),
            PhoneJson.Str(o, "paymentStatus") ?? "none",
            PhoneJson.Str(o, "vmStatus") ?? "absent",
            PhoneJson.Str(o, "nextAction") ?? "none",
            failure is { } f ? PhoneJson.Str(f, "code") : null,
            failure is { } f2 && PhoneJson.Bool(f2, "retryable") == true);
    }
}
