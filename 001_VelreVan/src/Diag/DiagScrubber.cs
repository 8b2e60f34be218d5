using System.Text.RegularExpressions;

namespace VelreVan.Diag;

/// <summary>
/// 05/17#2 — metin scrub'u: kimlik başlıkları, sırlar, digest parametreleri, bearer/basic,
/// JWT, e-posta ve uzun telefon numaraları maskelenir; ham metin yukarı gitmez.
/// </summary>
public static partial class DiagScrubber
{
    [GeneratedRegex(@"(?i)\b(proxy-authorization|authorization|www-authenticate|proxy-authenticate|cookie|set-cookie)(\s*:\s*)[^\r\n]*")]
    private static partial Regex HeaderLine();

    /// <summary>
    /// The key and separator, including an optional quote, are kept. Only the value up to
    /// whitespace, a quote, comma, semicolon, ampersand, brace or angle bracket is masked, so
    /// password="abc" becomes password="[redacted]".
    /// </summary>
    [GeneratedRegex(@"(?i)\b(password|passwd|pwd|ha1b?|secret|credential|token|id_?token|refresh_?token|access_?token|api_?key|pin)(""?\s*[=:]\s*""?)([^\s""',;&}<>]+)")]
    private static partial Regex SecretKv();

    [GeneratedRegex(@"(?i)\b(response|cnonce|nonce)=""[^""]*""")]
    private static partial Regex DigestParam();

    [GeneratedRegex(@"(?i)\b(bearer|basic)\s+[A-Za-z0-9._~+/=-]{8,}")]
    private static partial Regex Bearer();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}")]
    private static partial Regex Jwt();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    // 7-15 haneli numaralar (E.164 dahil); 1-6 haneli dahili numaralar dokunulmaz.
    [GeneratedRegex(@"(?<![\w.])\+?\d{7,15}(?![\w.])")]
    private static partial Regex LongNumber();

    // Sırası: başlık satırları, anahtar=değer sırları, digest, bearer/basic, jwt, e-posta, telefon.
    public static string Scrub(string line)
    {
        // Header lines go first and mask everything after the colon, so later passes never leave
        // pieces of those values behind.
        var s = HeaderLine().Replace(line, m => m.Groups[1].Value + m.Groups[2].Value + "[redacted]");
        s = SecretKv().Replace(s, m => m.Groups[1].Value + m.Groups[2].Value + "[redacted]");
        s = DigestParam().Replace(s, m => m.Groups[1].Value + "=\"[redacted]\"");
        // Values shorter than 8 chars after bearer/basic are left as they are.
        s = Bearer().Replace(s, m => m.Groups[1].Value + " [token]");
        s = Jwt().Replace(s, "[jwt]");
        // E-mail runs before the phone pass, so a 7+ digit local part becomes [email] as a whole.
        s = Email().Replace(s, "[email]");
        // Only 7–15 digit runs with an optional +, and not touching letters, digits or dots,
        // become [phone]. Digits inside a dotted string like 1.2.3456789 stay.
        return LongNumber().Replace(s, "[phone]");
    }
}
