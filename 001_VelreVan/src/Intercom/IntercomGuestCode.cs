namespace VelreVan.Intercom
{

	/// <summary>A guest intercom code's state: the <c>gq-</c> identity, the
	/// ticket url with its hard expiry and validity end, the busy/error flags
	/// of the current mint, and whether it came from an entry.</summary>
	public sealed record IntercomGuestCode(
		string DeviceId,
		string Url = null,
		long TicketExpiresAt = 0,
		long Until = 0,
		bool Busy = true,
		string Error = null,
		bool FromEntry = false);
}
