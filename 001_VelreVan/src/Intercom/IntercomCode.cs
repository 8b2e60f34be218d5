namespace VelreVan.Intercom;

using System.Globalization;
using System.Linq;

/// <summary>Код сопряжения. Диктуемый алфавит — буквы и цифры, которые не спутаешь на чужом языке.</summary>
public static class IntercomCode
{
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ"; //без 0/O, 1/I, L

    public const string QrPrefix = "garvora-icom:1:";

    /// <summary>Как пришло от человека — в годное для api.</summary>
    public static string? Normalize(string raw)
    {
        if (raw == null) return null;
        string s = raw.Trim();
        // The QR prefix is stripped before normalizing, so a scanned link and a dictated code
        // reach the api the same way.
        if (s.StartsWith(QrPrefix, StringComparison.OrdinalIgnoreCase)) s = s[QrPrefix.Length..];
        string n = new(s.ToUpperInvariant().Where(c => c != ' ' && c != '-').ToArray());
        // Only an 8-character code built wholly from the alphabet passes; anything else gives
        // null. For example, "abcd-efgh" becomes "ABCDEFGH" and is accepted.
        return n.Length == 8 && !n.Any(c => !Alphabet.Contains(c)) ? n : null;
    }

    /// <summary>
    /// This only adds a dash to an 8-character code, e.g. "ABCDEFGH" becomes "ABCD-EFGH". Any other
    /// length is returned unchanged.
    /// </summary>
    public static string Display(string code) =>
        code.Length == 8 ? code[..4] + "-" + code[4..] : code;

    /// <summary>До истечения; округление вверх, чтобы не показать 0:00 живой ссылкой.</summary>
    public static int SecondsLeft(long expiresAtMs, long nowMs) =>
        (int)Math.Max(0, Math.Ceiling((expiresAtMs - nowMs) / 1000.0));

    /// <summary>
    /// 125 seconds shows as "2:05". The invariant culture keeps the digits the same whatever the
    /// phone's locale.
    /// </summary>
    public static string Countdown(int sec) => string.Create(CultureInfo.InvariantCulture, $"{sec / 60}:{(sec % 60):00}");
}
