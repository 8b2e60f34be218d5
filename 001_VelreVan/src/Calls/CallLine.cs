using System.Buffers;
using System.Text;
using System.Text.RegularExpressions;

namespace VelreVan.Calls;

// Leitungs-Anzeige im Telefon: Bezeichnung und Nummer der Leitung reisen als
// SIP-Header am INVITE (X-Garvora-Line*). Die Nummer gilt nur als E.164, die
// Bezeichnung ist freier Text des Benutzers; Clean entfernt Steuer- und
// Bidi-Zeichen, faltet Leerraum und kuerzt auf MaxChars.
public static partial class CallLine
{
    public const string Header = "X-Garvora-Line";
    public const string NumberHeader = "X-Garvora-Line-Number";
    public const string IdHeader = "X-Garvora-Line-Id";
    /// <summary>
    /// Counted in Unicode code points, including the spaces that Clean inserts; bidi controls and
    /// dropped whitespace do not count.
    /// </summary>
    public const int MaxChars = 40;             // Bezeichnung, nach dem Saeubern (codepoint-genau)
    public const string Separator = " · ";
    /// <summary>
    /// Checked against the UTF-16 length before decoding, so at most 512 chars are scanned.
    /// </summary>
    public const int RawMax = 512;              // Obergrenze vor dem Dekodieren

    /// <summary>
    /// Invalid UTF-8 sequences decode to nothing instead of U+FFFD, so broken bytes vanish from the
    /// label.
    /// </summary>
    private static readonly System.Text.Encoding Utf8Drop = System.Text.Encoding.GetEncoding(
        "utf-8", System.Text.EncoderFallback.ExceptionFallback,
        new System.Text.DecoderReplacementFallback(""));

    /// <summary>
    /// E.164: a plus, a leading non-zero digit, then 8 to 15 digits in total.
    /// </summary>
    [GeneratedRegex("^\\+[1-9][0-9]{7,14}$")]
    private static partial Regex NumberRe();

    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
    private static partial Regex IdRe();

    [GeneratedRegex("^[0-9+()\\-. ]+$")]
    private static partial Regex NumberLike();

    /// <summary>Nur E.164 (getrimmt); sonst null.</summary>
    public static string? ParseNumber(string? raw)
    {
        var s = raw?.Trim();
        return s != null && NumberRe().IsMatch(s) ? s : null;
    }

    /// <summary>Id aus 1 bis 64 Zeichen [A-Za-z0-9_-] (getrimmt); sonst null.</summary>
    public static string? ParseId(string? raw)
    {
        var s = raw?.Trim();
        return s != null && IdRe().IsMatch(s) ? s : null;
    }

    /// <summary>Ob die Bezeichnung nur die Nummer selbst ist (gleiche letzte 7 Ziffern).</summary>
    private static bool CaptionIsNumber(string caption, string e164)
    {
        if (!NumberLike().IsMatch(caption)) return false;
        var digits = new string(caption.Where(char.IsAsciiDigit).ToArray());
        // Compares only the last 7 digits, so "030 1234567" matches +49301234567. The index range
        // is safe because E.164 always has at least 8 digits.
        return digits.Length >= 7 && digits[^7..] == e164[^7..];
    }

    /// <summary>Bezeichnung und formatierte Nummer, getrennt durch Separator. Eine
    /// Bezeichnung, die nur die Nummer ist, entfaellt.</summary>
    public static string? Full(string? line, string? number)
    {
        var l = (line ?? "").Trim();
        var n = ParseNumber(number);
        var display = n is null ? null : LineNumberFormat.Format(n);
        if (display != null)
        {
            // A caption that only repeats the number is shown as the formatted number alone.
            if (l.Length == 0 || CaptionIsNumber(l, n!)) return display;
        }
        if (l.Length > 0 && display != null) return l + Separator + display;
        return l.Length > 0 ? l : null;
    }

    /// <summary>Kurzform fuer dicht besetzte Anzeigen: die Bezeichnung, sonst die
    /// formatierte Nummer.</summary>
    public static string? Short(string? line, string? number)
    {
        var l = (line ?? "").Trim();
        var n = ParseNumber(number);
        var display = n is null ? null : LineNumberFormat.Format(n);
        if (display != null)
        {
            if (l.Length == 0 || CaptionIsNumber(l, n!)) return display;
        }
        return l.Length != 0 ? l : null;
    }

    /// <summary>Name und Leitung in einer Zeile; ein Bezeichnungs-Vorspann im Namen entfaellt.</summary>
    public static string? OneLine(string? name, string? line, string? number)
    {
        var label = Short(line, number);
        if (label == null) return name;
        // Strip only against the trimmed raw line; if the label came from the number, the name
        // stays unchanged.
        var stripped = !string.IsNullOrWhiteSpace(line) ? StripTag(name, line.Trim()) : name;
        var n = (stripped ?? "").Trim();
        if (n.Length == 0) return label;
        return n == label ? n : n + Separator + label;
    }

    /// <summary>Headerwert dekodieren: %XX als Bytes, alles andere als UTF-8; ungueltige
    /// Folgen entfallen, danach Clean. null bei leerem, zu langem oder kaputtem Wert.</summary>
    public static string? DecodeHeader(string? raw)
    {
        var s = raw?.Trim();
        if (string.IsNullOrEmpty(s) || s.Length > RawMax) return null;
        var bytes = new List<byte>(s.Length);
        Span<byte> buffer = stackalloc byte[4];
        int i = 0;
        while (i < s.Length)
        {
            if (s[i] == '%')
            {
                // A percent sign needs two following hex digits, so a truncated escape at the end
                // rejects the whole value.
                if (i + 2 >= s.Length) return null;
                int high = Hex(s[i + 1]);
                int low = Hex(s[i + 2]);
                if (high < 0 || low < 0) return null;
                bytes.Add((byte)(high * 16 + low));
                i += 3;
            }
            else if (Rune.DecodeFromUtf16(s.AsSpan(i), out var rune, out var used) != OperationStatus.Done)
            {
                i++;
            }
            else
            {
                int count = rune.EncodeToUtf8(buffer);
                for (int k = 0; k < count; k++) bytes.Add(buffer[k]);
                i += used;
            }
        }
        // Percent-decoded bytes and literal text share one byte stream, so an escape may complete
        // a multi-byte character.
        return Clean(Utf8Drop.GetString(bytes.ToArray()));
    }

    /// <summary>Bezeichnung saeubern: Bidi-Steuerzeichen entfallen, Steuer- und
    /// Leerzeichen falten zu einem Leerzeichen, hoechstens MaxChars Zeichen.</summary>
    public static string? Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var sb = new StringBuilder(Math.Min(text.Length, 80));
        bool pendingSpace = false;
        int count = 0;
        foreach (var r in text.EnumerateRunes())
        {
            // The limit is checked before each rune, so trailing bidi or whitespace runes past the
            // limit are never examined.
            if (count >= MaxChars) break;
            if (IsBidiControl(r.Value)) continue;
            if (Rune.IsControl(r) || Rune.IsWhiteSpace(r))
            {
                // Whitespace is only noted, so leading runs vanish and inner runs fold into one
                // space; a trailing run leaves no space behind.
                pendingSpace = sb.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
                // The inserted space counts toward MaxChars, and the text may end right after it;
                // the final Trim removes it.
                if (++count >= MaxChars) break;
            }
            sb.Append(r.ToString());
            count++;
        }
        var result = sb.ToString().Trim();
        return result.Length != 0 ? result : null;
    }

    /// <summary>Name ohne den Vorspann `&lt;Bezeichnung&gt; `; bleibt danach nichts uebrig,
    /// der ganze Name.</summary>
    public static string? StripTag(string? name, string? line)
    {
        if (name == null || string.IsNullOrWhiteSpace(line)) return name;
        var tag = line + " ";
        if (!name.StartsWith(tag, StringComparison.Ordinal)) return name;
        var rest = name[tag.Length..].Trim();
        // If only the tag would remain, keep the full name so something is still shown.
        return rest.Length > 0 ? rest : name;
    }

    public static string? OneLine(string? name, string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return name;
        var l = (StripTag(name, line) ?? "").Trim();
        // With an empty name the line alone is shown.
        if (l.Length == 0) return line;
        return l == line ? l : l + Separator + line;
    }

    private static int Hex(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };

    private static bool IsBidiControl(int cp) =>
        cp is >= 0x202A and <= 0x202E or >= 0x2066 and <= 0x2069;
}
