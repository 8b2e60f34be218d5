using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.Manage;

namespace VelreVan.Order;

/// <summary>The in-flight hosted-checkout attempt, minted locally. <c>ReturnState</c> (16-128 URL-safe
/// chars) makes a stale, replayed or forged return link inert: a link whose state no longer matches the
/// launched attempt is not acted on. The persisted <c>Consumed</c> flag makes the return one-shot.
/// <c>PaymentId</c> rides along for diagnostics.</summary>
public sealed record CheckoutAttempt(string OrderId, string ReturnState, long LaunchedAtMs,
	bool Consumed = false, string? PaymentId = null)
{
	/// <summary>
	/// Characters are limited to the URL-unreserved set, so a state travels in a query string
	/// without escaping.
	/// </summary>
	public static readonly Regex StateRe = new("^[A-Za-z0-9_.~-]{16,128}$", RegexOptions.CultureInvariant);

	public JsonObject ToJson()
	{
		var n = new JsonObject
		{
			["orderId"] = OrderId, ["returnState"] = ReturnState,
			["launchedAtMs"] = LaunchedAtMs, ["consumed"] = Consumed,
		};
		// paymentId is written only when set. FromJson reads an absent key as null.
		if (PaymentId != null) n["paymentId"] = PaymentId;
		return n;
	}

	public static CheckoutAttempt? FromJson(JsonElement o)
	{
		var oid = PhoneJson.Str(o, "orderId");
		var st = PhoneJson.Str(o, "returnState");
		// An invalid order id or state drops the whole attempt. A missing launchedAtMs reads as 0,
		// and a missing consumed flag reads as false.
		if (!PhonePbxOrder.ValidId(oid) || st == null || !StateRe.IsMatch(st)) return null;
		var pid = PhoneJson.Str(o, "paymentId");
		return new CheckoutAttempt(oid, st, PhoneJson.Long(o, "launchedAtMs") ?? 0,
			PhoneJson.Bool(o, "consumed") ?? false,
			PhonePbxOrder.ValidId(pid) ? pid : null);
	}

	/// <summary>A fresh return token from 32 random bytes.</summary>
	public static string NewState() => HandoffBinding.Token(32);
}
