using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.Calls;

namespace VelreVan.Calllog;

// Собеседник записи журнала — общий разбор, чтобы все экраны видели одно.
// kind="conference" или адрес комнаты — конференция; status="conference" —
// конференция для не входящих записей.
public static partial class LogPeer
{
    public const string KindConference = "conference";
    public const string StatusConference = "conference";

    // Минимум цифр в видимом номере, чтобы его считать настоящим телефоном.
    public const int MinCardDigits = 6;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each line is its own alternative.
    /// </summary>
    public static bool IsConference(PhonePbxLogEntry e) =>
        IsConferenceParty(e.To)
        || e.Status == StatusConference && e.Direction != "inbound"
        || e.Direction == "outbound" && PbxIdentity.IsAdhocRoom(e.PeerNumber);

    // Сторона — конференция: kind="conference" либо адрес комнаты.
    public static bool IsConferenceParty(PhonePbxParty? p) =>
        p is { Kind: KindConference }
        || (p != null && PbxIdentity.IsAdhocRoom(p.Number));

    // Настоящий внешний номер собеседника: не конференция, похож на телефон,
    // не совпадает с внутренними номерами сторон и содержит не меньше
    // MinCardDigits цифр.
    public static string? ExternalNumber(PhonePbxLogEntry e)
    {
        if (IsConference(e))
            return null;

        var number = e.PeerNumber?.Trim();
        if (string.IsNullOrEmpty(number) || !IsPhoneLike(number))
            return null;
        // A peer number equal to any party's extension is an internal line, not an external
        // number.
        if (number == e.From.Extension || number == e.To.Extension || number == e.AnsweredBy?.Extension)
            return null;
        // Digits are counted only, so "12-34-5" with five digits is rejected.
        if (number.Count(char.IsAsciiDigit) < MinCardDigits)
            return null;
        return number;
    }

    // Проверка связи: адрес не похож на номер, а имя — «line check» или «проверка связи».
    public static bool IsLineCheck(string? user, string? displayName)
    {
        // A user part that looks like a phone number is never a line check, whatever the display
        // name.
        if (!string.IsNullOrWhiteSpace(user) && IsPhoneLike(user))
            return false;
        var name = displayName?.Trim().ToLowerInvariant();
        // The name is compared trimmed and lower-cased, so only these two exact phrases match.
        return name == "line check" || name == "проверка связи";
    }

    public static bool IsPhoneLike(string s) =>
        PhoneLike().IsMatch(s.Trim());

    // Ключ номера — только его цифры.
    public static string? Key(string? number)
    {
        if (number == null)
            return null;
        var digits = new string(number.Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 0 ? null : digits;
    }

    // Заголовок позиции: «Имя · номер»; для конференции — «конференция · комната».
    public static string? Title(
        PhonePbxLogEntry e, string? mineName, string? baseName,
        string conference)
    {
        if (IsConference(e))
        {
            // The room name shows only when the To side is itself the conference.
            var room = IsConferenceParty(e.To) && !string.IsNullOrWhiteSpace(e.To.Name)
                ? e.To.Name.Trim() : null;
            return room == null ? conference : $"{conference} · {room}";
        }
        // The first non-blank of mine, base and peer name wins, in that order.
        var name = new[] { mineName, baseName, e.PeerName }
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim();
        if (name == null)
            return e.PeerNumber;
        return e.PeerNumber == null ? name : $"{name} · {e.PeerNumber}";
    }

    /// <summary>
    /// An optional leading +, a digit first, then digits, spaces, hyphens, parentheses and dots.
    /// </summary>
    [GeneratedRegex("^\\+?[0-9][0-9\\s\\-().]*$")]
    private static partial Regex PhoneLike();
}
