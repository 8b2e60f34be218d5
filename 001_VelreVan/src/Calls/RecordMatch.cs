using VelreVan.Api;

namespace VelreVan.Calls;

/// <summary>К какому разговору относится эта запись.</summary>
public static class RecordMatch
{
    /// <summary>Разговор записи: если он один и локально говорят не больше чем по
    /// одной линии — он; иначе единственный, чей номер собеседника совпадает с
    /// <paramref name="number"/>. Несколько совпадений или ни одного — <c>null</c>.</summary>
    public static PhoneRecordCall? Call(string number, int localTalking, IReadOnlyList<PhoneRecordCall> calls)
    {
        // With a single call and at most one local line talking, no number check is made, even for
        // an empty number.
        if (calls.Count == 1 && localTalking <= 1) return calls[0];
        var mine = Digits(number);
        // A number without digits can never match.
        if (mine.Length == 0) return null;
        // A missing peer number never matches. Example: "15550102030" and "5550102030" match on
        // their last seven digits, "0102030".
        var hit = calls.Where(c => Same(mine, Digits(c.PeerNumber ?? ""))).ToList();
        return hit.Count == 1 ? hit[0] : null;
    }

    /// <summary>
    /// Only ASCII digits are kept: "+1 (555) 010-2030" becomes "15550102030".
    /// </summary>
    internal static string Digits(string s) => new string(s.Where(char.IsAsciiDigit).ToArray());

    // Номера от семи цифр сравниваются по последним семи, короче — только на равенство.
    internal static bool Same(string a, string b) => a.Length != 0 && b.Length != 0 &&
        (Math.Min(a.Length, b.Length) < 7 ? a == b : a[^7..] == b[^7..]);
}
