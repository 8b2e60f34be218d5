using VelreVan.Board;
using VelreVan.Calls;
using VelreVan.Ring;
using Garvora.Voip;

namespace VelreVan.Calllog;

// Чистые правила одного «пропущенного» звонка — без состояния и провайдера.
public static class MissedCallRules
{
    private const int Tail = 9;

    public static string? Number(PhoneCallView c) =>
        !string.IsNullOrWhiteSpace(c.Number) ? c.Number.Trim() : null;

    // Звонок завершён самим пользователем (отклонён или занято).
    public static bool EndedByUser(PhoneCallView c)
    {
        var reason = c.EndReason;
        // Reasons are compared ordinally, so "Declined" does not count.
        return reason != null && EndedByUserReasons.Contains(reason);
    }

    // Кандидат в пропущенные: входящий, завершённый, без соединения, не принятый
    // в другом месте и не отклонённый, не монитор и не проверка связи.
    public static bool Candidate(PhoneCallView c, Func<string, string?>? monitorText = null)
    {
        // Only ended incoming calls qualify; ringing or outgoing ones never do.
        if (c.Outgoing || c.State != VoipCallState.Ended)
            return false;
        if (c.ConnectedAt.HasValue)
            return false;

        if (c.AnsweredElsewhere || EndedByUser(c))
            return false;
        if (MonitorText.IsMonitorName(c.Name, monitorText))
            return false;
        var number = Number(c);
        // The trimmed number is passed as the user part, so any phone-like number is never a line
        // check.
        return number != null && !LogPeer.IsLineCheck(number, c.Name);
    }

    /// <summary>
    /// A missing outcome counts as confirmed; only an explicit No rejects.
    /// </summary>
    public static bool Confirmed(RingOutcome? outcome) =>
        outcome == null || outcome.Kind != RingOutcomeKind.No;

    public static string Title(string? name, string number) =>
        string.IsNullOrWhiteSpace(name) || name == number ? number : name;

    public static string? Text(string? name, string number) =>
        string.IsNullOrWhiteSpace(name) || name == number ? null : number;

    // Номера совпадают, если совпадают их последние цифры (не больше Tail);
    // строки без цифр сравниваются целиком.
    public static bool SameNumber(string? a, string? b)
    {
        if (a == null || b == null)
            return false;
        var da = new string(a.Where(char.IsAsciiDigit).ToArray());
        var db = new string(b.Where(char.IsAsciiDigit).ToArray());
        // If either side has no digits the raw strings must match exactly, so "anon" matches only
        // "anon".
        if (da.Length == 0 || db.Length == 0)
            return a == b;
        // "+7 912 345 67 89" and "8 912 345 67 89" share the last nine digits 912345678 9 suffix
        // and match; a short side limits n to its own length.
        var n = Math.Min(Math.Min(da.Length, db.Length), Tail);
        return da[^n..] == db[^n..];
    }

    // Причины завершения, означающие действие самого пользователя.
    public static readonly IReadOnlySet<string> EndedByUserReasons =
        new HashSet<string>(StringComparer.Ordinal) { "declined", "busy" };
}
