/*
 * Turns one self-serve context response into one of three outcomes: Ok with the parsed context and
 * extras, Denied, or Unavailable with a reason code. Classify decides by status and hands 2xx
 * bodies to Parse, which returns null on any contract break so Classify reports it as
 * Unavailable("bad_response"). Parse keeps only capabilities marked true and route ids the route
 * type recognises. Order ids and program names that fail their patterns become null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelreVan.SelfServe;

/// <summary>
/// What LOAD resolved, distinct on purpose: a refusal is never confused
/// with a network or response failure.
/// </summary>
public abstract record PhoneContextResult
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a switch over Ok, Denied and
    /// Unavailable covers every result.
    /// </summary>
    private PhoneContextResult() { }

    public sealed record Ok(
        PhoneSsContext Context,
        PhonePbxDetail? Pbx = null,
        string? Program = null,
        string? NextAction = null,
        string? OwnerId = null,
        string? CommerceReason = null) : PhoneContextResult;

    public sealed record Denied : PhoneContextResult;

    /// <summary>
    /// Code holds the failure reason, such as "offline", "bad_response" or "http_500".
    /// </summary>
    public sealed record Unavailable(string Code = "") : PhoneContextResult;

    public PhoneSsContext? ContextOrNull => this is Ok o ? o.Context : null;

    /// <summary>
    /// Classify one response. Pure over (status, body) so the exact
    /// field contract is testable without an HTTP server. 403 is
    /// authorisation; everything else is not.
    /// </summary>
    public static PhoneContextResult Classify(int status, string? body)
    {
        if (status is >= 200 and <= 299)
        {
            if (body == null) return new Unavailable("bad_response");
            try
            {
                // A JSON syntax error is caught below and reported as bad_response, the same as
                // Parse returning null.
                using var doc = JsonDocument.Parse(body);
                return Parse(doc.RootElement) ?? (PhoneContextResult)new Unavailable("bad_response");
            }
            catch (JsonException)
            {
                return new Unavailable("bad_response");
            }
        }
        if (status == 403) return new Denied();
        // Status 0 means no response arrived; any other status that is neither 2xx nor 403 becomes
        // its own code, so 503 yields "http_503".
        return new Unavailable(status == 0 ? "offline" : "http_" + status);
    }

    /// <summary>
    /// Parse an OK body. Null when the contract is broken — the caller
    /// makes that Unavailable, never Denied.
    /// </summary>
    public static Ok? Parse(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;

        // A missing or unrecognised account kind breaks the contract, so the whole body is
        // rejected.
        var accountKind = PhoneSsAccountKind.Of(Api.PhoneJson.Str(o, "accountKind"));
        if (accountKind == null) return null;

        var caps = Api.PhoneJson.Obj(o, "capabilities");
        var commerce = Api.PhoneJson.Obj(o, "commercePolicy");
        // A missing commercePolicy or routes list means no routes, not a failure.
        var routeIds = commerce.HasValue
            ? Api.PhoneJson.Strings(commerce.Value, "routes") ?? new List<string>()
            : new List<string>();
        var pbx = Api.PhoneJson.Obj(o, "pbx");

        // A capability is included only when its lowercase enum name maps to true inside
        // capabilities; a missing capabilities object gives an empty set.
        var context = new PhoneSsContext(
            accountKind,
            Enum.GetValues<PhoneSsCapability>()
                .Where(c => caps.HasValue &&
                    Api.PhoneJson.Bool(caps.Value, CapabilityId(c)) == true)
                .ToHashSet(),
            PhoneSsCommerceMode.Of(commerce.HasValue
                ? Api.PhoneJson.Str(commerce.Value, "mode")
                : null),
            routeIds.Select(PhoneSsCommerceRoute.Of)
                .OfType<PhoneSsCommerceRoute>()
                .ToHashSet(),
            Flags(o),
            PhoneSsPbxState.Of(pbx.HasValue
                ? Api.PhoneJson.Str(pbx.Value, "state")
                : null));

        var oid = pbx.HasValue ? Api.PhoneJson.Str(pbx.Value, "orderId") : null;
        // The detail exists whenever a pbx object is present; an orderId that fails OrderIdRe
        // becomes null while the other fields are kept.
        var order = pbx.HasValue ? new PhonePbxDetail(
            oid is { Length: > 0 } && OrderIdRe.IsMatch(oid) ? oid : null,
            Api.PhoneJson.Str(pbx.Value, "orderState"),
            Api.PhoneJson.Str(pbx.Value, "vmState")) : null;

        var program = commerce.HasValue ? Api.PhoneJson.Str(commerce.Value, "program") : null;

        return new Ok(
            context,
            order,
            program is { Length: > 0 } && ProgramRe.IsMatch(program) ? program : null,
            Api.PhoneJson.Str(o, "nextAction"),
            Api.PhoneJson.Str(o, "ownerId"),
            commerce.HasValue ? Api.PhoneJson.Str(commerce.Value, "reason") : null);
    }

    public static HashSet<PhoneSsFlag> Flags(JsonElement o)
    {
        var set = new HashSet<PhoneSsFlag>();
        // Only an explicit true for nativeManage adds a flag; absent or false leaves the set
        // empty.
        if (Api.PhoneJson.Bool(o, "nativeManage") == true)
            set.Add(PhoneSsFlag.NativeManage);
        return set;
    }

    public static string CapabilityId(PhoneSsCapability c) => c.ToString().ToLowerInvariant();

    static readonly Regex OrderIdRe =
        new(@"^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A program must start with a lowercase letter and be 2 to 64 characters long, so "a" alone is
    /// rejected.
    /// </summary>
    static readonly Regex ProgramRe =
        new(@"^[a-z][a-z0-9_]{1,63}$", RegexOptions.CultureInvariant);
}
