using System.Text.RegularExpressions;
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.SelfServe;

/// <summary>The PBX self-serve view the server grants one account
/// (/ws/context → pbx): the bounded identifiers /ws/pbx/voicemail-config
/// is addressed by. orderId/orderState is the existing contract shape;
/// vmState is the voicemail marker carried through the same guard.</summary>
public sealed record PhonePbxDetail(string OrderId, string OrderState, string VmState);

/// <summary>Result of loading the acting-account context — 'offline' when
/// the request never resolves, http_&lt;code&gt; on a non-2xx, bad_response
/// on a malformed body; the server already did the clamping, so nothing
/// here trusts an unknown string to widen what the page shows.
///
/// Fail-closed: every transport failure collapses to the same fixed
/// Unavailable(Code) — 'bad_response' included. A body that fails the
/// clamps is not salvaged.</summary>
public abstract record PhoneContextResult
{
    /// <summary>
    /// The private constructor keeps the variant set closed to the nested Ok, Denied and
    /// Unavailable records.
    /// </summary>
    private PhoneContextResult() { }

    /// <summary>The acting-account context, or null for every non-Ok
    /// result — the one place that collapses the variant so a consumer
    /// need not switch.</summary>
    public PhoneSsContext? ContextOrNull => this is Ok ok ? ok.Context : null;

    /// <summary>Wire transport → result. Total: never throws.</summary>
    public static PhoneContextResult Classify(int status, string? body)
    {
        // Any 2xx counts as success; the body still has to pass the clamping parse.
        if (status >= 200 && status <= 299)
        {
            if (body is null)
            {
                return new Unavailable("bad_response");
            }
            try
            {
                using var doc = JsonDocument.Parse(body);
                // Parse returning null (not an object, or no known accountKind) maps to the same
                // bad_response as a JSON error.
                return (PhoneContextResult?)Parse(doc.RootElement) ?? new Unavailable("bad_response");
            }
            // A malformed body collapses to the same bad_response.
            catch (JsonException) { return new Unavailable("bad_response"); }
        }

        // Only 403 becomes Denied; status 0 means the request never resolved and reads as offline,
        // so 500 gives http_500.
        return status == 403
            ? new Denied()
            : new Unavailable(status == 0 ? "offline" : $"http_{status}");
    }

    /// <summary>The clamping parse. Null when the element is not an object
    /// or accountKind (the frame's one hard requirement) does not resolve,
    /// in which case Classify falls back to bad_response.</summary>
    public static Ok? Parse(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // accountKind is the one required field; everything else degrades to null or empty when
        // absent.
        var kind = PhoneSsAccountKind.Of(PhoneJson.Str(o, "accountKind"));
        if (kind is null)
        {
            return null;
        }

        var caps = PhoneJson.Obj(o, "capabilities");
        var commerce = PhoneJson.Obj(o, "commercePolicy");
        // A missing commercePolicy or routes array yields an empty route set, and unknown route
        // strings are dropped by OfType.
        var routes = (commerce == null ? null : PhoneJson.Strings(commerce.Value, "routes"))
            ?? [];
        var pbx = PhoneJson.Obj(o, "pbx");

        // Capability ids are looked up lowercased — the /ws/context token.
        var context = new PhoneSsContext(
            kind,
            Enum.GetValues<PhoneSsCapability>()
                .Where(c => caps is { } ca && PhoneJson.Bool(ca, CapabilityId(c)) == true)
                .ToHashSet(),
            PhoneSsCommerceMode.Of(commerce == null ? null : PhoneJson.Str(commerce.Value, "mode")),
            routes.Select(PhoneSsCommerceRoute.Of).OfType<PhoneSsCommerceRoute>().ToHashSet(),
            new HashSet<PhoneSsFlag>(),
            PhoneSsPbxState.Of(pbx == null ? null : PhoneJson.Str(pbx.Value, "state")));

        // orderId that fails the pattern, including a missing or empty one, is stored as null
        // while orderState and vmState pass through unchecked.
        PhonePbxDetail? pbxDetail = pbx is { } p
            ? new PhonePbxDetail(
                OrderIdRe.IsMatch(PhoneJson.Str(p, "orderId") ?? "")
                    ? PhoneJson.Str(p, "orderId") : null,
                PhoneJson.Str(p, "orderState"),
                PhoneJson.Str(p, "vmState"))
            : null;
        return new Ok(
            context,
            pbxDetail,
            commerce is { } cm && PhoneJson.Str(cm, "program") is { } prog && ProgramRe.IsMatch(prog)
                ? prog : null,
            PhoneJson.Str(o, "nextAction"),
            PhoneJson.Str(o, "ownerId"),
            commerce is { } cr ? PhoneJson.Str(cr, "reason") : null);
    }

    /// <summary>PhoneSsCapability as the /ws/context token: the member
    /// name lowercased.</summary>
    public static string CapabilityId(PhoneSsCapability c) => c.ToString().ToLowerInvariant();

    /// <summary>Order-shaped ids only: the value is rendered and sent back
    /// to voicemail-config.</summary>
    private static readonly Regex OrderIdRe = new("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);

    /// <summary>The commercePolicy program key — a bounded identifier,
    /// clamped at parse, the only path it enters through, exactly how
    /// orderId is handled.</summary>
    private static readonly Regex ProgramRe = new("^[a-z][a-z0-9_]{1,63}$", RegexOptions.CultureInvariant);

    /// <summary>Success: a real, clamped acting-account context.</summary>
    /// <param name="Pbx">PBX order identifiers; orderId is present only
    /// when it passes the clamp.</param>
    /// <param name="Program">The program key the server volunteers for a
    /// program account. Null when absent or when it fails the clamp.</param>
    /// <param name="NextAction">The server-resolved pointer for this shape,
    /// taken as sent rather than computed from the commerce fields.</param>
    public sealed record Ok(
        PhoneSsContext Context,
        PhonePbxDetail? Pbx = null,
        string? Program = null,
        string? NextAction = null,
        string? OwnerId = null,
        string? CommerceReason = null) : PhoneContextResult;

    /// <summary>The server refused the context (HTTP 403).</summary>
    public sealed record Denied : PhoneContextResult;

    /// <summary>Fail-closed transport failure or malformed body — 'offline',
    /// 'bad_response', or http_&lt;code&gt;.</summary>
    public sealed record Unavailable(string Code = "") : PhoneContextResult;
}
