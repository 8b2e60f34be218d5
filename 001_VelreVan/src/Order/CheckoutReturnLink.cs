using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Garvora.Core.Config;

namespace VelreVan.Order;

/// <summary>
/// The validated shape of a checkout return: the https URL the WebView is handed on return, or the
/// <c>garvora-phone://app-return…</c> URL. Any other URI / host / path fails closed (null).
/// </summary>
public sealed record CheckoutReturnLink(string OrderId, string? PaymentId, string? Result, string? State)
{
	public const string Path = "/phone/app-return";
	public const string ProtocolHost = "app-return";

	/// <summary>
	/// Applies to order and payment ids: 1 to 128 characters, letters, digits, '_' and '-' only.
	/// </summary>
	private static readonly Regex IdRe = new("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);

	/// <summary>The brand hosts taken from each brand's admin web base; brands whose base is not an
	/// absolute URI are skipped.</summary>
	public static IReadOnlySet<string> BrandHosts { get; } = Brands.All
		.Select(b => Uri.TryCreate(b.AdminWebBase, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : null)
		.OfType<string>()
		.ToHashSet(StringComparer.Ordinal);

	/// <summary>Parse a launch or WebView URL. Two accepted shapes: the site's https return URL, and the
	/// <c>garvora-phone://app-return?…</c> flavor. An unknown result value reads as no result.</summary>
	public static CheckoutReturnLink? Parse(string? raw, IReadOnlySet<string>? hosts = null,
		string scheme = "garvora-phone")
	{
		var s = raw?.Trim();
		// The 2048-char cap applies after trimming.
		if (string.IsNullOrEmpty(s) || s.Length > 2048) return null;
		string query;
		var proto = scheme + ":";
		if (s.StartsWith(proto, StringComparison.OrdinalIgnoreCase))
		{
			// Not a .NET URI kind: everything after "garvora-phone:" is the "//app-return?…" body.
			var body = s[proto.Length..].TrimStart('/');
			var q = body.IndexOf('?', StringComparison.Ordinal);
			// The query is required, so a bare app-return link without '?' is rejected. Trailing
			// slashes before '?' are tolerated, and the host compares case-insensitively.
			if (q < 0 || !string.Equals(body[..q].TrimEnd('/'), ProtocolHost, StringComparison.OrdinalIgnoreCase)) return null;
			query = body[(q + 1)..];
		}
		else
		{
			if (!System.Uri.TryCreate(s, UriKind.Absolute, out var u)) return null;
			// Only https on its default port (443) with no user info passes.
			if (u.Scheme != System.Uri.UriSchemeHttps || u.UserInfo.Length > 0 || !u.IsDefaultPort) return null;
			// The host is lowercased before lookup, so a caller-supplied hosts set must hold
			// lowercase names to match.
			if (!(hosts ?? BrandHosts).Contains(u.Host.ToLowerInvariant())) return null;
			// The path must match exactly apart from trailing slashes, and the comparison is
			// case-sensitive.
			if (u.AbsolutePath.TrimEnd('/') != Path) return null;
			query = u.Query.TrimStart('?');
		}
		if (string.IsNullOrEmpty(query)) return null;
		var q2 = Query(query);
		if (!q2.TryGetValue("order", out var oid) || !IdRe.IsMatch(oid)) return null;
		var res = q2.TryGetValue("result", out var rv) && rv is "success" or "cancel" ? rv : null;
		return new CheckoutReturnLink(oid,
			q2.TryGetValue("payment", out var pid) && IdRe.IsMatch(pid) ? pid : null,
			res,
			q2.TryGetValue("state", out var st) && CheckoutAttempt.StateRe.IsMatch(st) ? st : null);
	}

	private static Dictionary<string, string> Query(string raw)
	{
		var d = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var pair in raw.Split('&'))
		{
			var eq = pair.IndexOf('=');
			// A pair without '=' or with an empty key is skipped.
			if (eq <= 0) continue;
			try
			{
				// '+' becomes a space before unescaping, so an encoded %2B still decodes to a
				// literal '+'.
				var k = Uri.UnescapeDataString(pair[..eq].Replace('+', ' '));
				var v = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
				// dup keys: first wins (a URL smuggling a second order can't switch the opened order)
				d.TryAdd(k, v);
			}
			catch (UriFormatException) { continue; }
		}
		return d;
	}
}

/// <summary>
/// The return policy against the single live attempt: match -> accept once; a different or missing
/// checkout for the order, or a consumed attempt -> replayed; unknown order or stale state -> ignored.
/// </summary>
public static class ReturnMatches
{
	public static ReturnMatch Of(CheckoutReturnLink link, OrderAttempt? attempt)
	{
		var orderId = attempt?.OrderId;
		// A link for any order other than the live attempt's is ignored, including when no attempt
		// exists.
		if (orderId == null || link.OrderId != orderId) return ReturnMatch.Ignored;   // unknown / no attempt
		var ck = attempt!.Checkout;
		if (ck == null || ck.OrderId != orderId) return ReturnMatch.Replayed;        // same id, no matching checkout
		// A link without a state skips this check. The stale check runs before the consumed check,
		// so a stale link on a consumed attempt reads as ignored, not replayed.
		if (link.State != null && link.State != ck.ReturnState) return ReturnMatch.Ignored; // stale
		if (!ck.Consumed) return ReturnMatch.Accepted;
		return ReturnMatch.Replayed;                                                  // consumed
	}
}

/// <summary>The two self-serve presets; <see cref="Default"/> is pre-selected.</summary>
public static class OrderPresets
{
	public const string Default = "micro";
	public static readonly IReadOnlyList<string> SelfServe = ["micro", "standard"];
}
