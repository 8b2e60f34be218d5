using System.Globalization;
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.DeskPhones;

/// <summary>
/// The portal page's decisions, as pure functions over the model.
/// </summary>
public static class MyDeskPhonesRules
{
	// The client check is convenience; the server is authoritative.
	public static bool PinValid(string pin, int min, int max) =>
		pin.Length >= min
		&& pin.Length <= max
		&& pin.All(c => c is >= '0' and <= '9');

	/// <summary>
	/// Key of the PIN status line for an extension under the dial policy.
	/// </summary>
	public static string PinStatusKey(MyBindExtension? ext, DeskPhoneDialPolicy policy) =>
		ext is not { } row ? "DphPinNotSet"
		: row.PinSet && row.PinSetBy == "admin" ? "DphPinSetByAdmin"
		: row.PinSet ? "DphPinSet"
		: !row.BindByDial ? "DphPinNotSet"
		: policy == DeskPhoneDialPolicy.Pin ? "DphPinNotSetRequired"
		: policy == DeskPhoneDialPolicy.Open ? "DphPinNotSetOpen"
		: "DphPinNotSet";

	/// <summary>The one PIN state with a danger color: an open dial window.</summary>
	public static bool PinWarning(MyBindExtension ext, DeskPhoneDialPolicy policy) =>
		!ext.PinSet && ext.BindByDial && policy == DeskPhoneDialPolicy.Open;

	/// <summary>
	/// Every method other than Dial and Admin shares one generic label.
	/// </summary>
	public static string BoundKey(DeskPhoneBindMethod method) => method switch
	{
		DeskPhoneBindMethod.Dial => "DphBoundDial",
		DeskPhoneBindMethod.Admin => "DphBoundAdmin",
		_ => "DphBoundOther",
	};

	/// <summary>
	/// With a single extension the extension column tells the user nothing.
	/// </summary>
	public static bool ShowExtension(MyDeskPhones data) => data.Extensions.Count > 1;

	/// <summary>
	/// The section also shows when the journal could not be read, so that warning has a place.
	/// </summary>
	public static bool ShowRecent(MyDeskPhones data) => data.DialBinds.Count > 0 || data.JournalUnreadable;

	/// <summary>Drops trailing spaces and separator dots from a formatted time.</summary>
	public static string TrimTime(string text) => text.TrimEnd(' ', '·');

	/// <summary>Formats an ISO time in the given zone (local by default); empty when it does not parse.</summary>
	public static string Time(string? iso, CultureInfo culture, TimeZoneInfo? zone = null)
	{
		// Offset-less strings are read as UTC before being converted to the zone.
		if (string.IsNullOrWhiteSpace(iso)
			|| !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
		{
			return "";
		}
		// "g" gives the culture's short date plus short time.
		return TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local).ToString("g", culture);
	}

	/// <summary>Key of a phone-API reason for in-page feedback; null when it is not one of ours.</summary>
	public static string? ErrorKey(Exception e)
	{
		// Any other exception type yields null, so the caller handles it generically.
		if (e is not PhoneApiException ex) return null;
		var reason = ex.Body is { ValueKind: JsonValueKind.Object } b ? PhoneJson.Str(b, "reason") : null;
		// Offline is checked first, and NotDeployed last, so a specific code wins over an
		// unavailable service.
		return ex.Offline ? "DphOffline"
			: ex.Code == "no_extension" ? "DphNoExtension"
			: ex.Code is "not_my_phone" or "phone_not_found" ? "DphNotMine"
			: ex.Code == "forbidden" && reason == "not_my_phone" ? "DphNotMine"
			: ex.Code == "forbidden" && reason == "not_my_extension" ? "DphNoExtension"
			: ex.Code == "invalid_pin" ? "DphPinInvalid"
			: ex.NotDeployed ? "DphUnavailable"
			: null;
	}

	/// <summary>Machine code for a failed write — fed to the caller, which localizes it.</summary>
	public static string FailCode(Exception e) => e is PhoneApiException ex && ex.Code is { Length: > 0 } c ? c : "network";

	/// <summary>
	/// Detached phones leave the list, but their dial history stays, marked no longer bound.
	/// </summary>
	public static MyDeskPhones WithoutPhone(MyDeskPhones d, string phoneId) => d with
	{
		Phones = d.Phones.Where(p => p.PhoneId != phoneId).ToList(),
		DialBinds = d.DialBinds.Select(b => b.PhoneId == phoneId ? b with { StillBound = false } : b).ToList(),
	};

	/// <summary>
	/// A PIN set through this page is recorded as set by staff; clearing it also clears the setter.
	/// </summary>
	public static MyDeskPhones WithPin(MyDeskPhones d, MyBindPinResult r) => d with
	{
		Extensions = d.Extensions
			.Select(e => e.OperatorId == r.OperatorId
				? e with { PinSet = r.PinSet, PinSetAt = r.PinSetAt, PinSetBy = r.PinSet ? "staff" : null }
				: e)
			.ToList(),
	};
}
