/*
 * Decides which ended calls count as missed, and how their number and name are shown and compared.
 * Candidate accepts only incoming calls that ended without connecting. They must not be taken
 * elsewhere, declined or busy, must not be monitor or line-check calls, and must have a number.
 */
using VelreVan.Board;
using VelreVan.Calls;
using VelreVan.Ring;
using Garvora.Voip;

namespace VelreVan.Calllog;

public static class MissedCallRules
{
	/// <summary>Сколько цифр с хвоста сравнивать, чтобы считать номера одним.</summary>
	const int Tail = 9;

	public static string? Number(PhoneCallView c) => !string.IsNullOrWhiteSpace(c.Number) ? c.Number.Trim() : null;

	public static bool EndedByUser(PhoneCallView c) => c.EndReason is { } reason && EndedByUserReasons.Contains(reason);

	public static bool Candidate(PhoneCallView c, Func<string, string>? monitorText = null)
	{
		if (c.Outgoing || c.State != VoipCallState.Ended) return false;
		if (c.ConnectedAt is not null) return false;
		if (c.AnsweredElsewhere || EndedByUser(c)) return false;
		if (MonitorText.IsMonitorName(c.Name, monitorText)) return false;
		var number = Number(c);
		return number is not null && !LogPeer.IsLineCheck(number, c.Name);
	}

	/// <summary>
	/// A missing outcome counts as confirmed; otherwise the kind must be non-default.
	/// </summary>
	public static bool Confirmed(RingOutcome? outcome) => outcome is null || outcome.Kind != default;

	public static string? Title(string? name, string? number) => string.IsNullOrWhiteSpace(name) || name == number ? number : name;

	/// <summary>
	/// The number becomes secondary text only when Title shows the name instead.
	/// </summary>
	public static string? Text(string? name, string? number) => string.IsNullOrWhiteSpace(name) || name == number ? null : number;

	public static bool SameNumber(string? a, string? b)
	{
		if (a is null || b is null) return false;
		var da = new string(a.Where(char.IsAsciiDigit).ToArray());
		var db = new string(b.Where(char.IsAsciiDigit).ToArray());
		if (da.Length == 0 || db.Length == 0) return a == b;
		// Compares at most the last 9 digits, fewer if one number is shorter. For example,
		// 79123456789 and 89123456789 both end in 123456789 and match.
		var n = Math.Min(Math.Min(da.Length, db.Length), Tail);
		return da[^n..] == db[^n..];
	}

	public static readonly IReadOnlySet<string> EndedByUserReasons = new HashSet<string>(StringComparer.Ordinal) { "declined", "busy" };
}
