/*
 * Classifies PBX log entries for display: it detects conference calls, picks an external peer
 * number, recognises line-check calls, builds a digits-only peer key and a title. ExternalNumber
 * and Title both check IsConference first, so a conference entry never yields a peer number and
 * always gets the conference title.
 */
using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.Calls;
using Garvora.Voip;

namespace VelreVan.Calllog;

public static partial class LogPeer
{
	public const string KindConference = "conference";
	public const string StatusConference = "conference";
	/// <summary>Номер с меньшим числом цифр внешним не считается.</summary>
	public const int MinCardDigits = 6;

	public static bool IsConference(PhonePbxLogEntry e)
	{
		// Since && binds tighter than ||, the "conference" status counts only on non-inbound
		// calls.
		return IsConferenceParty(e.To) || e.Status == StatusConference && e.Direction != "inbound" || e.Direction == "outbound" && PbxIdentity.IsAdhocRoom(e.PeerNumber);
	}

	public static bool IsConferenceParty(PhonePbxParty? p) => p is not null && (p.Kind == KindConference || PbxIdentity.IsAdhocRoom(p.Number));

	public static string? ExternalNumber(PhonePbxLogEntry e)
	{
		if (IsConference(e)) return null;
		var number = e.PeerNumber?.Trim();
		if (string.IsNullOrEmpty(number) || !IsPhoneLike(number)) return null;
		// A number equal to the caller, callee or answering extension is internal, so it is
		// rejected.
		if (number == e.From.Extension || number == e.To.Extension || number == e.AnsweredBy?.Extension) return null;
		// For example, "12-34" has 4 digits and gives null, while "+7 (495) 123" has 7 and is
		// returned.
		return number.Count(char.IsAsciiDigit) < MinCardDigits ? null : number;
	}

	/// <summary>Проверка связи: номера нет или он не похож на телефонный, а имя - «line check» или «проверка связи».</summary>
	public static bool IsLineCheck(string? user, string? displayName)
	{
		return (string.IsNullOrWhiteSpace(user) || !IsPhoneLike(user)) && displayName?.Trim().ToLowerInvariant() is "line check" or "проверка связи";
	}

	public static bool IsPhoneLike(string s) => PhoneLike().IsMatch(s.Trim());

	/// <summary>
	/// Must start with an optional plus and a digit, so any letter fails the match.
	/// </summary>
	[GeneratedRegex(@"^\+?[0-9][0-9\s\-().]*$")]
	private static partial Regex PhoneLike();

	/// <summary>Ключ собеседника: все цифры номера.</summary>
	public static string? Key(string? number) => number is null ? null : new string(number.Where(char.IsAsciiDigit).ToArray()) is { Length: > 0 } digits ? digits : null;

	/// <summary>Заголовок записи: конференция с ее именем или имя собеседника с номером.</summary>
	public static string Title(PhonePbxLogEntry e, string? mineName, string? baseName, string conference)
	{
		if (IsConference(e)) return IsConferenceParty(e.To) && !string.IsNullOrWhiteSpace(e.To.Name) ? conference + " · " + e.To.Name.Trim() : conference;
		// The first non-blank of the three names is used; with no name at all the title is just
		// PeerNumber.
		return new[] { mineName, baseName, e.PeerName }.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim() is { } name ? (e.PeerNumber is null ? name : name + " · " + e.PeerNumber) : e.PeerNumber;
	}
}
