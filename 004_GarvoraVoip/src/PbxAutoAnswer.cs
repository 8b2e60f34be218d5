/*
 * Decides from an INVITE's headers whether the call is auto-answered and after how many seconds.
 * Items splits each header value into comma-separated entries, Split reads each entry as an
 * angle-bracketed URI followed by parameters, and Seconds turns a delay into a number. Call-Info
 * answer-after entries count only when their SIP host equals the given domain, and Alert-Info
 * info=alert-autoanswer is consulted only when no Call-Info entry qualified. The smallest delay
 * found wins, it is clamped to 0 to 10 seconds, and the intercom or page kind comes from
 * X-Garvora-Icom.
 */
using System.Linq;

namespace Garvora.Voip;

/// <summary>
/// PBX auto-answer headers: Call-Info answer-after and Alert-Info info=alert-autoanswer.
/// </summary>
public sealed record PbxAutoAnswer(int DelaySec = 0, string? Kind = null)
{
    public const string CallInfoHeader = "Call-Info";
    public const string AlertInfoHeader = "Alert-Info";
    public const string IcomHeader = "X-Garvora-Icom";

    public const string KindIntercom = "intercom";
    public const string KindPage = "page";

    public const int MaxDelaySec = 10;
    /// <summary>
    /// Caps each entry, while a whole header value may have up to four times this, or 2,048
    /// characters.
    /// </summary>
    private const int MaxHeaderLen = 512;

    public bool IsPage => Kind == KindPage;

    public static PbxAutoAnswer? Of(SipMessage invite, string? domain)
        => Parse(invite.HeaderAll(CallInfoHeader), invite.HeaderAll(AlertInfoHeader),
            invite.Header(IcomHeader), domain);

    public static PbxAutoAnswer? Parse(IEnumerable<string> callInfo, IEnumerable<string> alertInfo, string? icom, string? domain)
    {
        // With no domain, domainHost is empty and every Call-Info entry is skipped below.
        var domainHost = NormHost(domain ?? "");
        var hasEntry = false;
        var entry = 0;
        foreach (var raw in Items(callInfo))
        {
            if (raw.Length > MaxHeaderLen) continue;
            var parsed = Split(raw);
            if (parsed == null) continue;
            var (uri, parameters) = parsed.Value;
            // HostOfSip returns an empty host for non-SIP URIs, and the length check keeps that
            // empty host from matching an empty domain.
            if (domainHost.Length == 0 || HostOfSip(uri) != domainHost) continue;
            if (parameters.TryGetValue("answer-after", out var v) && Seconds(v) is { } seconds)
            {
                // For example, answer-after=5 and answer-after=2 from the domain give 2.
                entry = hasEntry ? Math.Min(entry, seconds) : seconds;
                hasEntry = true;
            }
        }
        if (!hasEntry)
        {
            foreach (var raw in Items(alertInfo))
            {
                if (raw.Length > MaxHeaderLen) continue;
                var parsed = Split(raw);
                if (parsed == null) continue;
                var parameters = parsed.Value.Parameters;
                // A missing delay means 0, but a delay that is present and not one to four digits
                // drops the entry. Unlike Call-Info, the URI host is not compared with the domain
                // here.
                if (parameters.TryGetValue("info", out var info)
                    && info.Equals("alert-autoanswer", StringComparison.OrdinalIgnoreCase)
                    && (!parameters.TryGetValue("delay", out var d) || Seconds(d) is { } delay))
                {
                    // The condition above already required any delay to parse, so the Value read
                    // holds.
                    var seconds = parameters.TryGetValue("delay", out var value) ? Seconds(value)!.Value : 0;
                    entry = hasEntry ? Math.Min(entry, seconds) : seconds;
                    hasEntry = true;
                }
            }
        }
        if (!hasEntry) return null;
        var kind = icom?.Trim().ToLowerInvariant();
        // Seconds allows up to 9999, so for example a delay of 30 becomes 10. An Icom value of "
        // Page " becomes page, and any other value gives a null kind.
        return new PbxAutoAnswer(Math.Clamp(entry, 0, MaxDelaySec),
            kind == KindIntercom || kind == KindPage ? kind : null);
    }

    private static IEnumerable<string> Items(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            // Values longer than 2,048 characters are skipped whole.
            if (value.Length > 4 * MaxHeaderLen) continue;
            var angle = false;
            var quote = false;
            var start = 0;
            for (var index = 0; index < value.Length; index++)
            {
                switch (value[index])
                {
                    case '"':
                        quote = !quote;
                        break;
                    case '<':
                        if (!quote) angle = true;
                        break;
                    case '>':
                        if (!quote) angle = false;
                        break;
                    // Commas inside quotes or angle brackets do not split, so in <sip:a,b@h>;x=1,
                    // <sip:c@h> only the second comma separates entries.
                    case ',' when !quote && !angle:
                    {
                        var item = value[start..index].Trim();
                        if (item.Length > 0) yield return item;
                        start = index + 1;
                        break;
                    }
                }
            }
            var last = value[start..].Trim();
            if (last.Length > 0) yield return last;
        }
    }

    private static (string Uri, Dictionary<string, string> Parameters)? Split(string value)
    {
        var trimmed = value.Trim();
        if (!trimmed.StartsWith('<')) return null;
        var close = trimmed.IndexOf('>');
        // A missing '>' gives -1, and <> gives 1, and both mean no usable URI.
        if (close <= 1) return null;
        var uri = trimmed[1..close].Trim();
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var token in trimmed[(close + 1)..].Split(';'))
        {
            var item = token.Trim();
            if (item.Length == 0) continue;
            var equals = item.IndexOf('=');
            var name = (equals < 0 ? item : item[..equals]).Trim().ToLowerInvariant();
            // A parameter without '=' gets an empty value. Outer quotes are stripped, and TryAdd
            // keeps the first of any repeated name.
            var value2 = equals < 0 ? "" : item[(equals + 1)..].Trim().Trim('"');
            if (name.Length > 0) parameters.TryAdd(name, value2);
        }
        return (uri, parameters);
    }

    private static int? Seconds(string value)
    {
        var trimmed = value.Trim();
        // Only one to four ASCII digits pass, so a sign, a space inside or a value over 9999
        // cannot reach int.Parse.
        if (trimmed is not { Length: > 0 and <= 4 } || !trimmed.All(char.IsAsciiDigit)) return null;
        return int.Parse(trimmed);
    }

    private static string HostOfSip(string uri)
    {
        string rest;
        if (uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) rest = uri[4..];
        else if (uri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) rest = uri[5..];
        else return "";
        // Name-addr may carry a userinfo (`sip:41375@203.0.113.10`) - strip it.
        var at = rest.LastIndexOf('@');
        if (at >= 0) rest = rest[(at + 1)..];
        return NormHost(rest.Split(';', 2)[0].Split('?', 2)[0]);
    }

    // Lower-case, without port; IPv6 keeps its brackets.
    private static string NormHost(string h)
    {
        var x = h.Trim().ToLowerInvariant();
        if (x.StartsWith('['))
        {
            var close = x.IndexOf(']');
            // For example, [2001:db8::1]:5060 becomes [2001:db8::1], and a missing closing bracket
            // is added.
            return (close >= 0 ? x[..close] : x) + "]";
        }
        // The first colon ends the host, and a trailing dot is dropped, so PBX.Example.com.:5060
        // becomes pbx.example.com.
        return x.Split(':', 2)[0].TrimEnd('.');
    }
}
