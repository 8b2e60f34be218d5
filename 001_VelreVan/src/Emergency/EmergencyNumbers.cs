using System.Globalization;
using System.Text;

namespace VelreVan.Emergency;

/// <summary>
/// Which numbers are emergency services, per country. Nothing here dials anything.
/// </summary>
public static class EmergencyNumbers {
  // "AC:999;AD:110,112,116,118" - country code, colon, comma-separated numbers.
  private static Dictionary<string, string[]> Parse(string packed) {
    // Ordinal keys, so lookups need the code already trimmed and upper-cased, as NumbersFor does
    // before calling TryGetValue.
    var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
    // Empty records from a doubled or trailing ';' are dropped. A record whose colon is not at
    // index 2 is skipped without any error.
    foreach (var rec in packed.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
      var colon = rec.IndexOf(':');
      // A repeated country code replaces the earlier list rather than merging with it.
      if (colon == 2)
        map[rec[..2]] = rec[(colon + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries);
    }
    // An empty packed string yields an empty map, so every country falls back to the
    // unknown-country list.
    return map;
  }

  /// <summary>
  /// This is parsed once, on first use of the class. The map is never written afterwards, so
  /// concurrent reads see the same data.
  /// </summary>
  private static readonly Dictionary<string, string[]> Table = Parse(EmergencyTable.Packed);

  /// <summary>Number of countries with entries in the table.</summary>
  public static int CountryCount => Table.Count;

  /// <summary>
  /// Emergency numbers for one country: the country's list together with the
  /// always-valid pair, deduplicated, ordinal sort. An unknown country yields
  /// <c>112</c>, <c>911</c> and <c>999</c>.
  /// </summary>
  public static IReadOnlyList<string> NumbersFor(string? country) {
    // A null or blank country becomes "", which fails the length check and takes the fallback
    // list.
    var c = (country ?? "").Trim().ToUpperInvariant();
    // A two-letter code missing from the table also takes the fallback, so "ZZ" yields 112, 911
    // and 999.
    return c.Length == 2 && Table.TryGetValue(c, out var list)
      ? EmergencyTable.Always.Concat(list).Distinct().Order(StringComparer.Ordinal).ToList()
      : EmergencyTable.UnknownCountry.Order(StringComparer.Ordinal).ToList();
  }

  /// <summary>Dial-pad form of <paramref name="raw"/>: <c>+</c>, digits,
  /// <c>*</c> and <c>#</c> only, a <c>+</c> kept only at the start or after a <c>*</c>.</summary>
  public static string Normalize(string? raw) {
    // A '+' that is neither first nor after '*' is dropped, so "1+2" becomes "12". Letters and
    // spaces also vanish, so "9 1 1" becomes "911".
    var sb = new StringBuilder();
    foreach (var ch in raw ?? "")
      if (ch == '+') { if (sb.Length == 0 || sb[^1] == '*') sb.Append('+'); }
      else if (ch is >= '0' and <= '9' || ch == '#' || ch == '*') sb.Append(ch);
    return sb.ToString();
  }

  /// <summary>
  /// Whether <paramref name="number"/> is dialably-identical to any number in
  /// <paramref name="countries"/>' emergency lists (the caller supplies the
  /// candidate set, see <see cref="Countries"/>; an empty set counts as the
  /// unknown-country fallback).
  /// </summary>
  public static bool IsEmergency(string? number, IEnumerable<string> countries) {
    var e = (number ?? "").Trim();
    if (e.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) e = e[4..];
    else if (e.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) e = e[5..];
    else if (e.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) e = e[4..];
    var at = e.IndexOf('@');
    if (at >= 0) e = e[..at];

    var n = Normalize(e);
    // Numbers with '+', '*' or '#' never count as emergency numbers, because every table entry is
    // digits only.
    if (n.Length == 0 || n[0] == '+' || n.Contains('*') || n.Contains('#')) return false;

    var set = countries.ToList();
    // A null entry makes NumbersFor return the unknown-country list. An empty candidate set
    // therefore still recognises 112, 911 and 999.
    if (set.Count == 0) set.Add(null!);
    // This is an exact match after normalizing. "9110" or "0911" is not treated as 911.
    return set.Any(c => NumbersFor(c).Contains(n, StringComparer.Ordinal));
  }

  /// <summary>
  /// The <c>countries</c> argument for <see cref="IsEmergency"/>: the current
  /// region and the point's country, trimmed, upper-cased, two-letter codes
  /// only, deduplicated, input order.
  /// </summary>
  public static IReadOnlyList<string> Countries(string? systemRegion, string? pointCountry = null)
    => new[] { systemRegion, pointCountry }
         .Select(c => (c ?? "").Trim().ToUpperInvariant())
         .Where(c => c.Length == 2)
         .Distinct()
         .Cast<string>()
         .ToList();

  /// <summary>
  /// The OS region as an ISO-3166 alpha-2 code for <see cref="Countries"/>:
  /// the invariant region (<c>"IV"</c>) and a region that cannot be resolved
  /// both map to <see langword="null"/>.
  /// </summary>
  public static string? SystemRegion() {
    try {
      // This can throw when the OS region cannot be resolved, hence the catch below.
      var r = RegionInfo.CurrentRegion.TwoLetterISORegionName;
      // "IV" is excluded because it would pass the length check but match no country in the table.
      return r.Length == 2 && r != "IV" ? r : null;
    } catch (ArgumentException) { // an OS region that cannot be resolved - normal, not an error
      return null;
    }
  }
}
