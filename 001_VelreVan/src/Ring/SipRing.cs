using System;
using System.Collections.Generic;
using System.Linq;
using VelreVan.Api;

namespace VelreVan.Ring;

/// <summary>Ring-group presentation synthesized from the UA's own SIP subscriptions: ringing ⇒
/// block with the ringing lines, answered ⇒ answered-by block. Pure logic on the current line map.</summary>
public static class SipRing
{
    const string KeyPrefix = "sipring";

    /// <summary>Tolerance between our own answer time and the observed talking start of a line
    /// for it to count as the answering line.</summary>
    public const long AnswerMatchMs = 3_000;

    /// <summary>ANSWERED-block lifetime: 10 s.</summary>
    public const long AnswerKeepMs = 10_000;

    /// <summary>Block id: the ring key if present, otherwise derived from the call-id.</summary>
    public static string Key(string? ringKey, string callId)
        => string.IsNullOrWhiteSpace(ringKey)
            ? KeyPrefix + new string(callId.Where(char.IsAsciiLetterOrDigit).Take(32).ToArray())
            : ringKey;

    /// <summary>Wire URI/number → comparable digits core (scheme/params/domain cut off,
    /// non-digits out).</summary>
    public static string Digits(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "";
        // Prefixes are stripped in this order and case-insensitively. Example: "SIP:+49 30
        // 1234567@host;user=phone" gives "49301234567".
        var s = After(After(After(v, "sip:"), "sips:"), "tel:");
        var at = s.IndexOf('@');
        if (at >= 0) s = s[..at];
        var semi = s.IndexOf(';');
        if (semi >= 0) s = s[..semi];
        return new string(s.Where(char.IsAsciiDigit).ToArray());
    }

    /// <summary>Does the line peer belong to this call's caller: equal digits, a common suffix of
    /// at least 7 (at most 10) digits, or either side unknown.</summary>
    public static bool SamePeer(string? peer, string? caller)
    {
        var p = Digits(peer);
        var c = Digits(caller);
        // An unknown side counts as a match, so a missing peer never hides a ringing or answering
        // line.
        if (p.Length == 0 || c.Length == 0 || p == c) return true;
        // Example: "+491701234567" against "01701234567" compares the last 10 digits,
        // "1701234567", so they match despite different prefixes.
        var n = Math.Min(Math.Min(p.Length, c.Length), 10);
        return n >= 7 && p[^n..] == c[^n..];
    }

    /// <summary>The other extensions currently ringing from this caller, not initiated by the line
    /// itself, ordered by ringing start.</summary>
    public static IReadOnlyList<string> RingingPeers(
        IReadOnlyDictionary<string, SipLinePresence> lines, string myExtension, string? caller)
        => [.. lines
            .Where(kv => kv.Key != myExtension
                && kv.Value.Dialog == SipLinePresence.Ringing
                && kv.Value.Direction != "initiator"
                && SamePeer(kv.Value.Peer, caller))
            .OrderBy(kv => kv.Value.RingingSinceMs ?? long.MaxValue)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key)];

    /// <summary>Every given line has a known dialog state.</summary>
    public static bool Covers(IReadOnlyDictionary<string, SipLinePresence> lines, IEnumerable<string> people)
        => people.All(p => lines.TryGetValue(p, out var l) && l.Dialog != null);

    /// <summary>Answered-by: EXACTLY one rung extension currently talking with this caller whose
    /// talking start is within <see cref="AnswerMatchMs"/> of <paramref name="endedAtMs"/>.
    /// None or several hits return null.</summary>
    public static string? AnsweredBy(IEnumerable<string> rang, IReadOnlyDictionary<string, SipLinePresence> lines,
        long endedAtMs, string? caller)
    {
        // Take(2) is enough to tell a single hit from an ambiguous one.
        var hits = rang
            .Where(ext => lines.TryGetValue(ext, out var l)
                && l.Dialog == SipLinePresence.Talking
                && l.TalkingSinceMs is { } t
                && Math.Abs(t - endedAtMs) <= AnswerMatchMs
                && SamePeer(l.Peer, caller))
            .Take(2)
            .ToList();
        // Several hits return null, because naming one of them would be a guess.
        return hits is [var only] ? only : null;
    }

    /// <summary>Ringing block: own extension first, then the ringing peers.</summary>
    public static PhoneRingingBlock RingingBlock(string key, PhoneRingGroup group, long startedAtMs, string myExtension,
        IReadOnlyList<string> peers)
        => new(key, group, Iso(startedAtMs), [myExtension, .. peers]);

    /// <summary>ANSWERED block (no ringing peers).</summary>
    public static PhoneRingingBlock AnsweredBlock(string key, PhoneRingGroup group, long startedAtMs,
        string answeredBy, long answeredAtMs)
        => new(key, group, Iso(startedAtMs), [], answeredBy, Iso(answeredAtMs), true);

    static string Iso(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToString("O");

    static string After(string s, string prefix)
        => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? s[prefix.Length..] : s;
}
