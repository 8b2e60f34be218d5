using System.Text.RegularExpressions;

namespace VelreVan.Handoff;

/// <summary>
/// Parses the links the app is activated with: tel:, callto:, sip:, sips:
/// and the app's own garvora-phone:call URL.
/// </summary>
public static partial class CallRequestParser
{
    public const string ExtraNumber = "number";
    public const string ExtraDisplayName = "displayName";
    public const string ExtraOwnerId = "ownerId";
    public const string ExtraLocationId = "locationId";
    public const string ExtraSource = "source";
    public const string ExtraSourceRef = "sourceRef";

    private const int MaxNumber = 64;
    private const int MaxText = 120;

    /// <summary>
    /// Digits and dial symbols with one optional leading plus; a further plus is allowed only right
    /// after a star and before a digit.
    /// </summary>
    [GeneratedRegex(@"^\+?(?:[0-9*#,;]|(?<=\*)\+(?=[0-9]))+$")]
    private static partial Regex Phone();

    /// <summary>
    /// User part of 1 to 64 characters, with an optional host of up to 253 and an optional port of
    /// up to five digits.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._~!$&'()*+,;=%-]{1,64}(@[A-Za-z0-9.-]{1,253}(:[0-9]{1,5})?)?$")]
    private static partial Regex SipAddr();

    /// <summary>The plain link schemes a number may arrive under.</summary>
    public static readonly string[] LinkSchemes = ["tel", "callto", "sip", "sips"];

    public static CallRequest? Parse(string? data)
    {
        // Null, empty or blank input yields no request.
        if (data?.Trim() is not { Length: > 0 } s) return null;

        var colon = s.IndexOf(':');
        // A colon at the start means no scheme, so it is rejected like no colon at all.
        if (colon <= 0) return null;

        var scheme = s[..colon].ToLowerInvariant();
        var rest = s[(colon + 1)..];

        // A tel or sip link whose number fails the checks falls through to null rather than to
        // another case.
        return scheme switch
        {
            "tel" or "callto" when CleanPhone(rest) is { } n =>
                new CallRequest(n, CallOrigin.Tel),
            "sip" or "sips" when Sip(rest) is { } id =>
                new CallRequest(
                    scheme == "sips" && id.StartsWith("sip:", StringComparison.Ordinal) ? "sips" + id[3..] : id,
                    CallOrigin.Sip),
            "garvora-phone" => FromProtocol(rest),
            _ => null,
        };
    }

    /// <summary>A bare tel:/sip:/callto: with no number in it.</summary>
    public static bool IsLinkWithoutNumber(string? data)
    {
        var s = data?.Trim();
        if (s is not { Length: > 0 }) return false;
        // A link that parses has a number, so only failed parses are checked for a known link
        // scheme.
        if (Parse(s) != null) return false;

        var colon = s.IndexOf(':');
        return colon > 0 && LinkSchemes.Contains(s[..colon].ToLowerInvariant());
    }

    private static CallRequest? FromProtocol(string rest)
    {
        // Accepts call, /call and //call, with or without a trailing slash.
        rest = rest.TrimStart('/');
        var query = rest.IndexOf('?');
        var action = (query < 0 ? rest : rest[..query]).TrimEnd('/');
        if (!action.Equals("call", StringComparison.OrdinalIgnoreCase)) return null;

        var q = Query(query < 0 ? "" : rest[(query + 1)..]);
        if (!q.TryGetValue(ExtraNumber, out var raw) || CleanPhone(raw) is not { } n) return null;

        return new CallRequest(
            Number: n,
            Origin: CallOrigin.Protocol,
            DisplayName: Text(q.GetValueOrDefault(ExtraDisplayName)) ?? Text(q.GetValueOrDefault("name")),
            Source: Text(q.GetValueOrDefault(ExtraSource)),
            SourceRef: Text(q.GetValueOrDefault(ExtraSourceRef))
                ?? Text(q.GetValueOrDefault("ref")),
            OwnerId: Text(q.GetValueOrDefault(ExtraOwnerId)),
            LocationId: Text(q.GetValueOrDefault(ExtraLocationId)));
    }

    /// <summary>Null when it isn't something we can call.</summary>
    public static string? CleanPhone(string raw)
    {
        // Undecoding runs before the checks, so %2B reaches them as a plus.
        var s = Decode(raw).Trim();

        // A trailing ;name=value parameter list is not part of the number.
        var semi = s.IndexOf(';');
        // A semicolon not followed by any = stays, since , and ; are dial pauses.
        if (semi >= 0 && s[(semi + 1)..].Contains('=')) s = s[..semi];

        s = new string(s.Where(c => !" ()-./\u00A0".Contains(c)).ToArray());
        // More than four characters are required, so short codes starting 00 are not turned into
        // international numbers; 0049301 becomes +49301.
        if (s.StartsWith("00", StringComparison.Ordinal) && s.Length > 4) s = "+" + s[2..];

        // The extra one allows the leading plus on top of 64 digits.
        return s.Length is > 0 and <= MaxNumber + 1 && Phone().IsMatch(s) ? s : null;
    }

    /// <summary>A sip address, or a bare number given as sip:.</summary>
    private static string? Sip(string rest)
    {
        var id = Decode(rest).Trim();
        var cut = id.IndexOfAny(['?', ';']);
        if (cut >= 0) id = id[..cut];
        if (!SipAddr().IsMatch(id)) return null;

        // Without a host it is a plain number.
        return !id.Contains('@') ? CleanPhone(id) : "sip:" + id;
    }

    /// <summary>What to dial for a typed or supplied target: sip:/sips: pass
    /// through, a tel: prefix is stripped, the rest keeps only digits,
    /// letters and #, *, +.</summary>
    public static string? DialTarget(string raw)
    {
        var t = raw.Trim();
        if (t.Length == 0) return null;
        if (t.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) return t;
        if (t.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) t = t[4..];
        var kept = new string(t.Where(c => char.IsDigit(c) || c is '#' or '*' or '+' || char.IsLetter(c)).ToArray());
        return kept.Length > 0 ? kept : null;
    }

    private static Dictionary<string, string> Query(string raw)
    {
        var q = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in raw.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Decode(eq < 0 ? pair : pair[..eq]);
            // A repeated key keeps its last value; a key with no = maps to an empty value.
            if (key.Length > 0) q[key] = Decode(eq < 0 ? "" : pair[(eq + 1)..]);
        }
        return q;
    }

    private static string Decode(string s)
    {
        // Malformed escapes leave the text as it was instead of failing the whole link.
        try { return Uri.UnescapeDataString(s); }
        catch (UriFormatException) { return s; }
    }

    /// <summary>Display text only: strip control chars, bound the length.
    /// The number itself is validated and never touched here.</summary>
    private static string? Text(string? s) => s == null ? null :
        new string(s.Trim().Where(c => !char.IsControl(c)).ToArray()) is { Length: > 0 } t
            ? (t.Length <= MaxText ? t : t[..MaxText])
            : null;
}
