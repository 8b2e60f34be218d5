namespace Garvora.Voip;

/// <summary>Canonical <c>Reason:</c> texts this service puts on CANCEL / BYE.</summary>
public static class SipEndReason
{
    /// <summary>True iff <paramref name="reasons"/> carries a peer's answer on another
    /// agent — his Reason header handing the call away (RFC 3326): either the SIP
    /// cause 200, or Q.850 cause 26 "Answered elsewhere".</summary>
    public static bool AnsweredElsewhere(IEnumerable<string> reasons) => reasons
        .SelectMany(Split).Any(r =>
        {
            // Each reason looks like `protocol ;cause=N ;text="…"`. Parameters are trimmed, so
            // spaces around ';' are tolerated.
            var parts = r.Split(';').Select(p => p.Trim()).ToArray();
            // An empty or blank element, such as one from a trailing comma, never counts as a
            // match.
            if (parts.Length == 0 || parts[0].Length == 0) return false;
            // The protocol token is case-insensitive, so "q.850" and "sip" both match.
            var protocol = parts[0].ToUpperInvariant();
            string? cause = null;
            foreach (var p in parts.Skip(1))
            {
                var kv = p.Split('=', 2);
                // Only the first cause parameter counts.
                if (kv.Length == 2 && kv[0].Trim().Equals("cause", StringComparison.OrdinalIgnoreCase)) { cause = kv[1].Trim(); break; }
            }
            // The cause is compared as raw text, so a quoted "200" or "026" would not match.
            return (protocol == "SIP" && cause == "200") || (protocol == "Q.850" && cause == "26");
        });

    /// <summary>A Reason header is a comma-separated list of reasons, and any value may
    /// be a <b>quoted string</b> — <c>reason-value = token / quoted-string</c> — which
    /// is how a free-text <c>text="…"</c> carries a <c>,</c> of its own. Commas inside
    /// quotes therefore do not split.</summary>
    static IEnumerable<string> Split(string v)
    {
        var cur = new System.Text.StringBuilder();
        var quoted = false;
        foreach (var c in v)
        {
            // Each '"' toggles the quoting state and is still kept in the output. Only a comma
            // outside quotes separates reasons.
            if (c == '"') quoted = !quoted;
            if (c == ',' && !quoted) { yield return cur.ToString(); cur.Clear(); }
            else cur.Append(c);
        }
        // The final element is always yielded, so an empty header gives one empty reason, which
        // never matches.
        yield return cur.ToString();
    }

    public const string Cancel                 = "CANCEL";
    /// <summary>Diagnostic only.</summary>
    public const string CancelAnsweredElsewhere = "CANCEL answered elsewhere";
    /// <summary>Ring-board reason: another agent picked the call up.</summary>
    public const string BoardAnsweredElsewhere  = "board: answered elsewhere";
    /// <summary>Ring-board reason: the call ended elsewhere.</summary>
    public const string BoardEnded              = "board: ended";
    /// <summary>Board reason when our own ring timer expired.</summary>
    public const string RingTimeout             = "ring_timeout";
    /// <summary>Diagnostic only: the call was redirected to a deskphone extension.</summary>
    public const string Redirected              = "redirected";
}
