using VelreVan.Api;
using VelreVan.Push;

namespace VelreVan.DeskPhones;

/// <summary>
/// A portal device-binding push: which phone it is about, and whether opening it asks for a detach.
/// A pure mapping over the push data.
/// </summary>
public sealed record DeskPhoneBindPush(
	string? OwnerId, string? LocationId, string? PhoneId, string? Link, string? MessageId, string? EventId,
	bool Detach = false)
{
	/// <summary>
	/// Matches requires both this type and Alert; other pushes are ignored.
	/// </summary>
	public const string ChatType = "work-chat";
	public const string Alert = "pbx.phone";
	public const string ActionDetach = "detach";

	/// <summary>The tab opened when the push carried no path of its own.</summary>
	public const string DevicesPath = "/telephony?tab=devices";

	/// <summary>A push without the phone and both owner ids stages nothing.</summary>
	public bool CanDetach => !string.IsNullOrWhiteSpace(PhoneId) && !string.IsNullOrWhiteSpace(LocationId) && !string.IsNullOrWhiteSpace(OwnerId);

	/// <summary>
	/// Stable across a quick re-open, keyed by message/event id.
	/// </summary>
	public string NoticeRequestId => "notice-" + (MessageId ?? EventId ?? PhoneId ?? "");

	/// <summary>
	/// A missing key reads as null and never matches.
	/// </summary>
	public static bool Matches(IReadOnlyDictionary<string, string> data) =>
		data.GetValueOrDefault("type") == ChatType && data.GetValueOrDefault("alert") == Alert;

	public static DeskPhoneBindPush? Parse(IReadOnlyDictionary<string, string> data, string? action = null)
	{
		// Returns null for other pushes so callers can try other parsers.
		if (!Matches(data)) return null;
		var link = NonBlank(data.GetValueOrDefault("link"));
		return new DeskPhoneBindPush(
			NonBlank(data.GetValueOrDefault("ownerId")),
			NonBlank(data.GetValueOrDefault("loc")),
			// Explicit field first — a link rewritten by an intermediary cannot change which phone this asks about —
			// with the link only as a fallback for an older payload.
			CleanPhoneId(data.GetValueOrDefault("phoneId")) ?? CleanPhoneId(PhoneFromLink(link)),
			link,
			NonBlank(data.GetValueOrDefault("messageId")),
			NonBlank(data.GetValueOrDefault("eventId")),
			(action ?? data.GetValueOrDefault("action")) == ActionDetach);
	}

	/// <summary>The push a cold start activated with, or null for a normal start.</summary>
	public static DeskPhoneBindPush? FromActivation(string? arg)
	{
		// Launch arguments that are not push data give a normal start.
		var data = PushData.FromLaunch(arg);
		return data is null ? null : Parse(data);
	}

	/// <summary>The (single) device-binding push among launch arguments.</summary>
	public static DeskPhoneBindPush? FromArgs(IEnumerable<string> args) =>
		args.Select(FromActivation).FirstOrDefault(p => p is not null);

	/// <summary>
	/// The notice's link as a path the app may open: a single absolute path under the admin origin.
	/// Null for anything else — absolute URLs, protocol-relative, backslashed, spaced or quoted.
	/// </summary>
	public static string? SafeAdminPath(string? link)
	{
		var path = (link ?? "").Trim();
		// Rejecting "//" and "/\" keeps the path from being read as another host once it is
		// appended to the admin base.
		if (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal) || path.StartsWith("/\\", StringComparison.Ordinal)
			|| path.Length > 512 || path.Any(c => char.IsWhiteSpace(c) || c is '"' or '\'' or '<' or '>'))
		{
			// Paths over 512 characters, or with whitespace, quotes or angle brackets, are refused
			// outright instead of being escaped.
			return null;
		}
		return path;
	}

	/// <summary>Full admin URL to open: base + lang segment + the notice's own link (or the tab).</summary>
	public string? AdminUrl(string adminWebBase, string? lang)
	{
		// A trailing slash is dropped so joining with "/" + lang does not double it; an empty base
		// gives no URL.
		var admin = (adminWebBase ?? "").Trim().TrimEnd('/');
		if (admin.Length == 0) return null;
		var code = string.IsNullOrWhiteSpace(lang) ? "en" : lang.Trim();
		return admin + "/" + code + (SafeAdminPath(Link) ?? DevicesPath);
	}

	/// <summary>The phone id from a "?phone=" deep link; null for anything else.</summary>
	public static string? PhoneFromLink(string? link)
	{
		if (link is null) return null;
		var q = link.IndexOf('?');
		if (q < 0) return null;
		// A fragment after the query is not part of any pair.
		var end = link.IndexOf('#', q);
		var query = end < 0 ? link[(q + 1)..] : link[(q + 1)..end];
		foreach (var pair in query.Split('&'))
		{
			if (!pair.StartsWith("phone=", StringComparison.Ordinal)) continue;
			// Only the first phone= pair counts; "+" is turned into a space before unescaping, as
			// in form encoding.
			return Uri.UnescapeDataString(pair["phone=".Length..].Replace('+', ' '));
		}
		return null;
	}

	/// <summary>A phone id safe to send in a self-serve call; null for anything else.</summary>
	public static string? CleanPhoneId(string? raw) =>
		raw?.Trim() is not { Length: >= 2 and <= 64 } s
		|| s.Any(c => !(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'))
			? null
			: s;

	/// <summary>
	/// Whitespace-only fields count as absent, and kept values are trimmed.
	/// </summary>
	private static string? NonBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
