using System.Text.RegularExpressions;
namespace VelreVan.Intercom
{

	/// <summary>Guest intercom — anonymous KIOSK code.
	/// Own <c>gq-</c> identity, visitors never have one. Minter = OWNERS ONLY by
	/// server contract. <b>No quota, no TTL</b>,
	/// budget = <c>sites.balance</c>; same <see cref="IntercomDevice"/> contract,
	/// SIBLING ledgers, no co-mingling — exactly the kiosk family's geometry.</summary>
	public static class IntercomGuest
	{
		// ---- Fixed constants ----
		// The ticket's REAL expiry lives on its body (IcDevicesOff's
		// guest_ticket.ticket_expires_at) & is authoritative; this is only
		// the cadence, mirroring Kiosk's REGISTER_RENEW_AHEAD_MS family.
		/// <summary>Renew ahead N ms before expiry.</summary>
		public const long RenewAheadMs = 2000;
		/// <summary>Retry backoff after a failed mint, ms.</summary>
		public const long RetryMs = 5000;
		/// <summary>The guest's "visitor joined" one-shot notice dwell, ms.</summary>
		public const long JoinedNoticeMs = 4000;

		/// <summary>Device-id SHAPE (INVARIANT): <c>gq-</c> + 16
		/// lowercase hex. Shape-detect ONLY — never trust for authorization.</summary>
		public static readonly Regex DeviceIdRe =
			new(@"^gq-[0-9a-f]{16}$", RegexOptions.CultureInvariant);

		/// <summary>True iff the id is THIS minter family (shape only).</summary>
		public static bool IsGuestDevice(string deviceId) =>
			deviceId != null && deviceId.Length == 19 && DeviceIdRe.IsMatch(deviceId);

		/// <summary>Canonical deviceId — byte-exact twin
		/// <c>ic_guest_store.mjs#deviceIdFor</c>: <c>gq-</c> +
		/// <c>SHA-256("icomg1|"+installId+"|"+ownerId+"|"+locationId+"|"+sub)[0..8]</c>.
		/// Pinned by <c>GuestStoreTests</c> against shared vectors.</summary>
		public static string DeviceIdFor(string installId, string ownerId,
			string locationId, string sub)
		{
			// The "icomg1|" prefix, the field order and the "|" separators all feed the hash, so
			// changing any of them changes every derived id and breaks parity with the shared
			// vectors. A null argument concatenates as an empty string, so null and "" give the
			// same id.
			var h = System.Security.Cryptography.SHA256.HashData(
				System.Text.Encoding.UTF8.GetBytes(
					"icomg1|" + installId + "|" + ownerId + "|" + locationId + "|" + sub));
			// Eight digest bytes make 16 lowercase hex characters. With "gq-" that is the 19
			// characters that DeviceIdRe and IsGuestDevice expect.
			return "gq-" + Convert.ToHexStringLower(h, 0, 8);
		}

		/// <summary>Fresh random 8-byte hex identity for a new guest.</summary>
		public static string NewDeviceId() =>
			"gq-" + Convert.ToHexStringLower(
				System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));

		/// <summary>Derive the new <see cref="IntercomGuestCode"/> from a server
		/// reply (gist): deviceId from the body (absent→keep previous),
		/// url/expiry/until from the optional <c>guest_ticket</c> (the NESTED
		/// contract — top-level url/expiry/until would have poisoned the
		/// shared <see cref="IntercomDevice"/>, and would SILENTLY have yielded
		/// null every cycle); <see cref="IntercomGuestCode.Error"/> always
		/// cleared ("off"). Null-safe; expiry/until <c>null</c> or non-positive → keep.</summary>
		public static IntercomGuestCode CodeOf(IntercomDevice d, IntercomGuestCode prev) =>
			prev with
			{
				DeviceId = d.DeviceId is { Length: > 0 } ? d.DeviceId : prev.DeviceId,
				Url = d.GuestTicket?.Url is { Length: > 0 } ? d.GuestTicket.Url : prev.Url,
				TicketExpiresAt = d.GuestTicket?.TicketExpiresAt is > 0 and long te ? te : prev.TicketExpiresAt,
				Until = d.GuestTicket?.Until is > 0 and long u ? u : prev.Until,
				Busy = false,
				Error = null,
			};

		/// <summary>True iff a code should be re-minted: not busy, no error, a ticket is on hand, and we are within the renew-ahead window of its expiry.</summary>
		public static bool NeedsRenew(IntercomGuestCode c, long nowMs) =>
			c != null && !c.Busy && c.Error == null && c.Url != null
			&& c.TicketExpiresAt > 0 && nowMs >= c.TicketExpiresAt - RenewAheadMs;

		/// <summary>A failed mint worth a retry — same set as
		/// <see cref="IntercomCode.Retryable"/>: <c>offline</c>/
		/// <c>storage_unavailable</c>/<c>error</c>/<c>http_5*</c>.</summary>
		public static bool Retryable(string reason) =>
			reason is "offline" or "storage_unavailable" or "error"
			|| (reason?.StartsWith("http_5", StringComparison.Ordinal) ?? false);

		/// <summary>"M:SS" countdown text from a code's hard expiry (the GUEST
		/// notice's <c>{ttl}</c> param; ViewModel/renderer formats).</summary>
		public static string TtlText(IntercomGuestCode c, long nowMs)
		{
			// c must be non-null. Integer division drops the sub-second part, and Max turns a past
			// or unset expiry into 0, which renders "0:00". Example: 125,900 ms left gives 125 s,
			// shown as "2:05".
			var s = Math.Max(0, (c.TicketExpiresAt - nowMs) / 1000);
			// Minutes are not wrapped into hours, so 3,725 s renders "62:05". Invariant culture
			// keeps the digits the same under every device locale.
			return (s / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
				+ (s % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>Full refusal reason → (inline text key,
		/// <c>Ic.Call.why.*</c> CONTINUATION key or null). Full-word twin
		/// of <see cref="CallIntercomLogic.ReasonKeys"/>' guest_off/no_balance/
		/// cap_reached cases.</summary>
		public static (string Inline, string Why) ReasonKeys(string reason, bool owner) => reason switch
		{
			"guest_off" => ("CtrIcGuestWhyOff", owner ? "CtrIcCallEnableOwner" : "CtrIcCallEnableStaff"),
			"no_public_address" => ("CtrIcGuestWhyNoAddress", null),
			"rate_limited" => ("CtrIcGuestWhyLimit", null),
			"role" or "person" => ("CtrIcCallWhyNoRight", null),
			"cloud" or "location" => ("CtrIcWhyRegion", null),
			"intercom_off" => ("CtrIcWhyOff", null),
			"no_balance" => ("CtrWhyNoBalance", null),
			"cap_reached" => ("CtrWhyCapReached", null),
			"suspicious" => ("CtrIcGuestSilent", null),
			"offline" => ("CtrIcNoServer", null),
			_ => ("CtrUnavailable", null),
		};
	}
}
