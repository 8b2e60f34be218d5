using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace VelreVan.Calls;

/// <summary>
/// Country-aware display grouping for telephone numbers — turns an E.164 line number
/// into its national presentation. The number-plan definitions are read from the
/// <c>VelreVan.number-plans.json</c> embedded resource.
/// </summary>
public static class LineNumberFormat
{
    /// <summary>
    /// Embedded resource name of the number-plan definitions.
    /// </summary>
    public const string ResourceName = "VelreVan.number-plans.json";

    /// <summary>
    /// Format an E.164 line number in its national form: the first display rule whose
    /// prefix matches and whose digit count fits is used, otherwise the national trunk
    /// prefix is put before the national significant number. Inputs that are not a
    /// usable number, or whose country is unknown, pass through trimmed.
    /// </summary>
    public static string Format(string e164)
    {
        // A null input becomes empty before parsing.
        var trimmed = (e164 ?? "").Trim();
        // Inputs that don't parse as a number pass through unchanged.
        if (CallLine.ParseNumber(trimmed) is null) return trimmed;

        foreach (var plan in Plans.Value)
        {
            // Plans are tried in load order, and a number whose national digits are too long or
            // short for one plan can still match a later plan with the same prefix.
            var prefix = "+" + plan.Cc;
            if (!trimmed.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // The national significant number is what follows the plus and country code:
            // "+4930123" with Cc "49" gives "30123".
            var nsn = trimmed.Substring(1 + plan.Cc.Length);
            if (nsn.Length < plan.NsnMin || nsn.Length > plan.NsnMax) continue;

            foreach (var display in plan.Display)
            {
                // A rule whose prefix matches but whose template has the wrong digit count gives
                // way to the next rule.
                if (!nsn.StartsWith(display.First, StringComparison.Ordinal)) continue;
                var formatted = Fill(display.Template, nsn);
                if (formatted != null) return formatted;
            }
            // With DialNational "0" and nsn "30123" this yields "030123"; a plan with no
            // dialNational yields the bare nsn.
            return plan.DialNational + nsn; // digit count is in plan; no display rule given
        }
        return trimmed; // unknown country — leave untouched
    }

    /// <summary>
    /// One loaded plan. The shared lazy <see cref="Plans"/> list is computed once and read
    /// concurrently, so the record stays immutable.
    /// </summary>
    /// <param name="Cc">Country code digits, without the leading plus.</param>
    /// <param name="NsnMin">Shortest national significant number.</param>
    /// <param name="NsnMax">Longest national significant number.</param>
    /// <param name="DialNational">National trunk prefix used when dialling it.</param>
    /// <param name="Display">Display rules in priority order.</param>
    private sealed record Plan(string Cc, int NsnMin, int NsnMax, string DialNational,
        IReadOnlyList<Display> Display);

    /// <summary>One display rule: numbers starting with <paramref name="First"/> render per the template.</summary>
    private sealed record Display(string First, string Template);

    /// <summary>
    /// Load the grouping definitions from the embedded manifest.
    /// </summary>
    /// <returns>The plans — a missing resource gives no plans, so every number passes through unchanged.</returns>
    private static IReadOnlyList<Plan> Load()
    {
        using var stream = typeof(LineNumberFormat).Assembly.GetManifestResourceStream(ResourceName);
        // A missing resource leaves the plan list empty, so every parsed number falls through to
        // the trimmed input.
        if (stream == null) return Array.Empty<Plan>();
        using var doc = JsonDocument.Parse(stream);
        var countries = doc.RootElement.GetProperty("countries");
        var plans = new List<Plan>();
        foreach (var country in countries.EnumerateObject())
        {
            var c = country.Value;
            var nsn = c.GetProperty("nsn").EnumerateArray().Select(x => x.GetInt32()).ToList();
            // A country with no listed lengths has no valid range and is left out rather than
            // matching everything.
            if (nsn.Count == 0) continue;
            var display = c.TryGetProperty("display", out var d)
                ? d.EnumerateArray().Select(x => new Display(
                    x.GetProperty("first").GetString() ?? "",
                    x.GetProperty("template").GetString() ?? ""))
                    .ToList()
                : new List<Display>();
            // NsnMin and NsnMax are the extremes of the listed lengths, so a gap such as [7, 9]
            // still admits 8 digits.
            plans.Add(new Plan(
                c.GetProperty("cc").GetString() ?? "",
                nsn.Min(),
                nsn.Max(),
                c.TryGetProperty("dialNational", out var dn) ? dn.GetString() ?? "" : "",
                display));
        }
        return plans;
    }

    /// <summary>
    /// Render <paramref name="nsn"/> into <paramref name="template"/>'s digit
    /// placeholders (<c>X</c>) — null when the digit counts disagree, so the caller
    /// moves on to the next rule / fallback.
    /// </summary>
    private static string? Fill(string template, string nsn)
    {
        // Template "XXX XXXX" has 7 placeholders, so it fills only a 7-digit nsn, giving "301
        // 2345" for "3012345".
        if (template.Count(c => c == 'X') != nsn.Length) return null;
        var i = 0;
        // Placeholders take the digits in order; every other template character is copied as is.
        return string.Concat(template.Select(c => c == 'X' ? nsn[i++] : c));
    }

    /// <summary>Lazily-loaded, immutable country number-plan definitions (shared, computed once).</summary>
    private static readonly Lazy<IReadOnlyList<Plan>> Plans = new(Load);
}
