namespace Garvora.Voip;

using System;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>An unsolicited NOTIFY of message-summary, RFC 3842 — the lamp.</summary>
/// <param name="Waiting">Whether new content remains to pick up. This, and nothing else, is what lights the lamp.</param>
/// <param name="NewCount">Messages still to hear; 0 when the notifier omits counts, which "waiting" permits.</param>
/// <param name="OldCount">Messages already heard; ditto.</param>
/// <param name="Account">The box's own identity.</param>
public sealed record MwiSummary(bool Waiting, int NewCount, int OldCount, string? Account)
{
    // Bodies longer than this are refused unparsed.
    public const int MaxBody = 4096;

    /// <summary>
    /// The pattern is anchored at the start and caps each count at six digits, so int.Parse cannot
    /// overflow. Anything after the first pair is ignored.
    /// </summary>
    static readonly Regex Counts = new(@"^\s*(\d{1,6})\s*/\s*(\d{1,6})", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null rather than guessing when no waiting indication is present — a
    /// notifier that omits it is malformed.
    /// </summary>
    public static MwiSummary? Parse(string body)
    {
        // Bound the work a hostile notifier can make us do.
        if (body.Length > MaxBody) return null;

        bool? waiting = null;
        int newCount = 0, oldCount = 0;
        string? account = null;

        // Header names are matched without regard to case, and a repeated header overwrites the
        // earlier one.
        foreach (string raw in SipUri.Lines(body))
        {
            int colon = raw.IndexOf(':');
            // Lines with no colon, or with nothing before it, are skipped.
            if (colon <= 0) continue;

            string name = raw[..colon].Trim().ToLowerInvariant();
            string value = raw[(colon + 1)..].Trim();

            switch (name)
            {
                case "messages-waiting":
                    switch (value.ToLowerInvariant())
                    {
                        case "yes": waiting = true; break;
                        case "no": waiting = false; break;
                        // One bad flag rejects the whole body, even if a valid flag appeared
                        // earlier.
                        default: return null; // a third value is only ever a mangling
                    }
                    break;

                case "message-account":
                    // Tolerate a URI dressed in angle brackets.
                    string acc = value.TrimStart('<').TrimEnd('>');
                    // A bare "<>" leaves no account.
                    account = acc.Length > 0 ? acc : null;
                    break;

                case "voice-message":
                    // "new/old (urgentNew/urgentOld)" — only the first pair counts here.
                    Match m = Counts.Match(value);
                    // A voice-message value that doesn't match keeps whatever counts were already
                    // set, 0 by default.
                    if (m.Success)
                    {
                        newCount = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                        oldCount = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    }
                    break;
            }
        }

        // Counts and account never stand in for the flag; without one the whole body is rejected.
        if (waiting is not bool w) return null;
        return new MwiSummary(w, newCount, oldCount, account);
    }
}
