namespace VelreVan.Contacts;

/// <summary>
/// One colleague a member asked to be reminded about, and when. Id joins the
/// location and the extension, so a line in two locations is two reminders.
/// </summary>
public sealed record ColleagueReminder(
	string LocationId, string Extension, string Name, long DueAt,
	ReminderWhy Why = ReminderWhy.Busy, bool Notified = false ) {
	/// <summary>
	/// Nothing escapes the slash, so a location id holding "/" can share an Id with another pair.
	/// </summary>
	public string Id => $"{LocationId}/{Extension}";
}
