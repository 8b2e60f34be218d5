using System.Text.RegularExpressions;

namespace VelreVan.Dial;

/// <summary>
/// Pure validation rules for dialpad and saved-contact phone-number input.
/// No state, no side effects.
/// </summary>
public static partial class DialInput {
  /// <summary>
  /// FromPaste cuts its result to this many characters. Truncation can leave a prefix that no
  /// longer matches the original number.
  /// </summary>
  private const int Max = 64; // protocol-agnostic safety cap

  // --- grammar, for reference ---
  // Formatting   [\s\u00A0\-().‐‑–/]              stripped before dialability
  //              whitespace, no-break space, '-', '(', ')', '.', U+2010, U+2011, U+2013, '/'
  // Dialable     ^\+?[0-9*#]+$                    after Formatting is removed
  // FromPaste    first non-blank line, trimmed, tel:/sip: prefix and user@host
  //              reduced, DialableOf'd if it can be, capped at Max (64)

  [GeneratedRegex(@"[\s\u00A0\-().‐‑–/]")]
  private static partial Regex Formatting();

  /// <summary>
  /// A '+' is allowed only as the first character. The '+' in "*+1" therefore fails here, though
  /// EmergencyNumbers.Normalize keeps it.
  /// </summary>
  [GeneratedRegex(@"^\+?[0-9*#]+$")]
  private static partial Regex Dialable();

  /// <summary>
  /// The sensible dialable form of pasted <paramref name="raw"/>: first non-blank
  /// line, trimmed, with a <c>tel:</c> or <c>sip:</c> prefix (case-insensitive)
  /// removed and, for <c>sip:</c>, the <c>@host</c> part too, then
  /// <see cref="DialableOf"/>'d where possible, capped at <c>Max</c>.
  /// </summary>
  public static string FromPaste(string raw) {
    // Only '\n' is split on. A trailing '\r' from CRLF text is removed by Trim, so "\r\n123" still
    // finds "123".
    var first = (raw ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
    string s;
    if (first.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) {
      s = first[4..]; //                                             tel:+49301234 -> +49301234
    } else if (first.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) {
      // "sips:" does not match this branch. It stays in the string, fails DialableOf, and the raw
      // text is returned capped.
      s = first[4..]; //                                             sip:001@pbx   -> 001
      var at = s.IndexOf('@');
      if (at >= 0) s = s[..at];
    } else {
      s = first;
    }
    // When the text is not dialable, the trimmed text is kept as is, so non-numeric pastes
    // survive, though capped.
    s = DialableOf(s) ?? s;
    return s.Length <= Max ? s : s[..Max];
  }

  /// <summary>
  /// <paramref name="q"/> with <c>Formatting</c> characters removed: the string
  /// that would be dialled if non-empty and dialable-sane
  /// (<c>Dialable()</c>, e.g. <c>(898) 878-9468</c> -> <c>8988789468</c>), else
  /// <see langword="null"/>.
  /// </summary>
  public static string? DialableOf(string? q) {
    // The input is trimmed before formatting is stripped, yet whitespace is also stripped by
    // Formatting. For example, " +1 (555) 010 " becomes "+15550 10" and then "+155501 0" and
    // finally "+15550100".
    var s = Formatting().Replace((q ?? "").Trim(), "");
    return s.Length > 0 && Dialable().IsMatch(s) ? s : null;
  }

  /// <summary>
  /// The dial string folded out of <paramref name="q"/>, but only when it differs
  /// from what was typed - i.e. formatting will actually be removed. A caller
  /// uses this to label the action so what it names is what will be dialled;
  /// <see langword="null"/> for anything <see cref="DialableOf"/> would not fold
  /// or rewrite.
  /// </summary>
  public static string? WillDial(string? q) {
    var d = DialableOf(q);
    // The comparison is against the trimmed input, so leading or trailing spaces alone do not
    // count as a rewrite. "911 " gives null, while "9-11" gives "911".
    return d != null && d != (q ?? "").Trim() ? d : null;
  }

  /// <summary>
  /// Whether <paramref name="number"/> (one of a contact's numbers) matches the
  /// typed string <paramref name="q"/>: the ASCII digits of the number contain
  /// the ASCII digits of the query.
  /// </summary>
  /// <remarks>
  /// <para>The query must hold at least two ASCII digits and be accepted by
  /// <see cref="DialableOf"/>; an empty number matches nothing.</para>
  ///
  /// <para>Plain ordinal substring matching on the digit runs.</para>
  ///
  /// <para><paramref name="q"/> and <paramref name="number"/> may be
  /// <see langword="null"/>.</para>
  /// </remarks>
  public static bool NumberMatches(string? number, string? q) {
    // Only ASCII digits count. '*', '#' and '+' are ignored here, so "*12" matches numbers
    // containing "12".
    string pattern = new string((q ?? "").Where(char.IsAsciiDigit).ToArray());
    // DialableOf rejects queries containing letters, so "ab12" matches nothing even though it
    // holds two digits.
    return pattern.Length >= 2 && DialableOf(q) != null && !string.IsNullOrEmpty(number)
        && new string((number ?? "").Where(char.IsAsciiDigit).ToArray())
               .Contains(pattern, StringComparison.Ordinal);
  }
}
