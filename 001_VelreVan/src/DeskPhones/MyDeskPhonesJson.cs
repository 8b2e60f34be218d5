/*
 * Turns the JSON bodies of the self-serve phone responses into app records: Phones builds the
 * whole page model from one response object, while Detached and BindPin decode the replies to
 * single writes. Each list is read element by element through the PhoneJson helpers, and a row
 * lacking a required id is skipped rather than failing the whole parse. Wire strings for the
 * binding method and dial policy map to enums. The methods keep no shared state.
 */
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.DeskPhones;

/// <summary>
/// Decodes the <c>/self-serve/phones</c> responses into the app model. Pure JSON in, model out.
/// </summary>
public static class MyDeskPhonesJson
{
	// The fallback window when the server sends no pinLength.
	public const int PinMinDefault = 4;

	public const int PinMaxDefault = 8;

	/// <summary>
	/// A missing binding object passes null here, which lands on Other just like any unrecognised
	/// string.
	/// </summary>
	public static DeskPhoneBindMethod Method(string? wire) => wire switch
	{
		"dial" => DeskPhoneBindMethod.Dial,
		"admin" => DeskPhoneBindMethod.Admin,
		"auto" => DeskPhoneBindMethod.Auto,
		"staff_left" => DeskPhoneBindMethod.StaffLeft,
		"migration" => DeskPhoneBindMethod.Migration,
		"app" => DeskPhoneBindMethod.App,
		_ => DeskPhoneBindMethod.Other,
	};

	/// <summary>
	/// Null or unknown policy strings fall through to Open.
	/// </summary>
	public static DeskPhoneDialPolicy Policy(string? wire) => wire switch
	{
		"off" => DeskPhoneDialPolicy.Off,
		"pin" => DeskPhoneDialPolicy.Pin,
		_ => DeskPhoneDialPolicy.Open,
	};

	public static MyDeskPhones Phones(JsonElement o)
	{
		var policy = PhoneJson.Obj(o, "policy");
		var pinLength = policy is { } pol ? PhoneJson.Obj(pol, "pinLength") : null;
		// Each bound falls back on its own, so a pinLength carrying only min 6 gives a window of 6
		// to 8.
		var min = pinLength is { } ln ? PhoneJson.Int(ln, "min") ?? PinMinDefault : PinMinDefault;
		var max = pinLength is { } lx ? PhoneJson.Int(lx, "max") ?? PinMaxDefault : PinMaxDefault;

		var phones = new List<MyDeskPhone>();
		foreach (var el in PhoneJson.Objects(o, "phones"))
		{
			var phoneId = PhoneJson.Str(el, "phoneId");
			var operatorId = PhoneJson.Str(el, "operatorId");
			// A phone row needs both ids to be kept; its label falls back to the phone id.
			if (phoneId is null || operatorId is null) continue;
			var binding = PhoneJson.Obj(el, "binding");
			phones.Add(new MyDeskPhone(
				phoneId,
				PhoneJson.Str(el, "label") ?? phoneId,
				PhoneJson.Str(el, "vendor"),
				PhoneJson.Str(el, "model"),
				operatorId,
				PhoneJson.Str(el, "extension"),
				Method(binding is { } b ? PhoneJson.Str(b, "method") : null),
				binding is { } bound ? PhoneJson.Str(bound, "at") : null));
		}

		var dialBinds = new List<MyDialBind>();
		foreach (var el in PhoneJson.Objects(o, "dialBinds"))
		{
			var phoneId = PhoneJson.Str(el, "phoneId");
			var at = PhoneJson.Str(el, "at");
			// A dial-bind row without a time is dropped; stillBound is false unless the server
			// says true.
			if (phoneId is null || at is null) continue;
			dialBinds.Add(new MyDialBind(at, phoneId, PhoneJson.Str(el, "label") ?? phoneId,
				PhoneJson.Str(el, "operatorId"), PhoneJson.Str(el, "extension"),
				PhoneJson.Bool(el, "stillBound") ?? false));
		}

		var extensions = new List<MyBindExtension>();
		foreach (var el in PhoneJson.Objects(o, "extensions"))
		{
			var operatorId = PhoneJson.Str(el, "operatorId");
			if (operatorId is null) continue;
			var bindPin = PhoneJson.Obj(el, "bindPin");
			// A missing bindByDial counts as true, while the PIN counts as set only when set is
			// literally true.
			extensions.Add(new MyBindExtension(
				operatorId,
				PhoneJson.Str(el, "extension") ?? "",
				PhoneJson.Bool(el, "bindByDial") ?? true,
				bindPin is { } p && PhoneJson.Bool(p, "set") == true,
				bindPin is { } q ? PhoneJson.Str(q, "setAt") : null,
				bindPin is { } r ? PhoneJson.Str(r, "setBy") : null));
		}

		bool journalUnreadable = PhoneJson.Objects(o, "warnings")
			.Any(w => PhoneJson.Str(w, "code") == "journal_unreadable");

		// Math.Max keeps the window non-empty: a server min of 10 with no max gives 10 to 10
		// rather than 10 to 8.
		return new MyDeskPhones(phones, dialBinds, extensions, Policy(policy is { } p2 ? PhoneJson.Str(p2, "byDial") : null),
			min, Math.Max(max, min), journalUnreadable);
	}

	/// <summary>
	/// When the reply omits phoneId, the id the caller asked to detach is used.
	/// </summary>
	public static MyDeskPhoneDetached Detached(JsonElement o, string phoneId) =>
		new(PhoneJson.Str(o, "phoneId") ?? phoneId, PhoneJson.Str(o, "to"));

	public static MyBindPinResult BindPin(JsonElement o, string operatorId)
	{
		var pin = PhoneJson.Obj(o, "bindPin");
		return new MyBindPinResult(
			PhoneJson.Str(o, "operatorId") ?? operatorId,
			pin is { } p && PhoneJson.Bool(p, "set") == true,
			pin is { } q ? PhoneJson.Str(q, "setAt") : null);
	}
}

/// <summary>Results of a self-serve write that matter to the page beyond success/failure.</summary>
public sealed record MyBindPinResult(string OperatorId, bool PinSet, string? PinSetAt);
