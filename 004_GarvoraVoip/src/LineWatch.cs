using System.Text.RegularExpressions;

namespace Garvora.Voip;

/// <summary>
/// Pure logic behind <see cref="LineWatcher"/> — no socket, so every body
/// parser and validation edge is unit-testable from recorded bodies.
/// </summary>
public static partial class LineWatch
{
    public const string EventDialog = "dialog";
    public const string EventPresence = "presence";

    public const string StateFree = "free";
    public const string StateRinging = "ringing";
    public const string StateTalking = "talking";
    public const string StateOpen = "open";
    public const string StateClosed = "closed";
    public const string StateUnsupported = "unsupported";

    public const int MaxTargets = 60;
    /// <summary>
    /// One to sixteen characters, limited to digits, '*' and '#'.
    /// </summary>
    [GeneratedRegex(@"^[0-9*#]{1,16}$")] private static partial Regex TargetRe();
    public static bool IsTarget(string? s) => s is not null && TargetRe().IsMatch(s);

    public static readonly IReadOnlyList<string> Events = [EventDialog, EventPresence];

    /// <summary>
    /// Any event other than dialog gets the PIDF type.
    /// </summary>
    public static string Accept(string ev) => ev == EventDialog ? "application/dialog-info+xml" : "application/pidf+xml";

    /// <summary>
    /// The state read from one notification body, with the call direction and
    /// remote peer where the body reveals them.
    /// </summary>
    public sealed record Parsed(string State, string? Direction = null, string? Peer = null);

    /// <summary>
    /// An unknown event name gives null rather than a state.
    /// </summary>
    public static Parsed? Parse(string ev, string body) => ev switch
    {
        EventDialog => ParseDialog(body),
        EventPresence => ParsePresence(body),
        _ => null,
    };

    /// <summary>
    /// A readable <c>dialog-info</c> body, classified per dialog entry: the
    /// watch is talking as soon as one dialog is confirmed; ringing while one
    /// is early, trying or proceeding, taking direction and remote identity
    /// from the first such dialog; free when no dialog is active.
    /// </summary>
    public static Parsed? ParseDialog(string body)
    {
        // A body without "dialog-info" anywhere gives null, so it is not mistaken for an empty,
        // free line.
        if (!body.Contains("dialog-info", StringComparison.OrdinalIgnoreCase)) return null;
        var confirmed = false;
        var anyActive = false;
        string? busyDirection = null;
        string? busyPeer = null;
        string? confirmedPeer = null;
        var sawDialog = false;
        foreach (Match match in DialogRe().Matches(body))
        {
            sawDialog = true;
            var content = match.Groups[2].Value;
            // Only the first remote identity in each dialog is used, and it must be at most 128
            // non-space characters.
            var remote = RemoteIdentityRe().Match(content) is { Success: true } r
                ? r.Groups[1].Value : null;
            switch (StateRe().Match(content) is { Success: true } st ? st.Groups[1].Value.ToLowerInvariant() : null)
            {
                case "confirmed":
                    confirmed = true;
                    // A confirmed dialog always wins over ringing ones. The peer comes from the
                    // first confirmed dialog that names one.
                    confirmedPeer ??= remote;
                    break;
                case "early": case "trying": case "proceeding":
                    // Direction and peer are taken only from the first ringing-type dialog, even
                    // if it names no peer.
                    if (!anyActive)
                    {
                        // The direction is read from the opening tag's attributes (group 1), not
                        // from the dialog content.
                        busyDirection = DirectionRe().Match(match.Groups[1].Value) is { Success: true } d
                            ? d.Groups[1].Value.ToLowerInvariant() : null;
                        busyPeer = remote;
                    }
                    anyActive = true;
                    break;
            }
        }
        if (confirmed) return new Parsed(StateTalking, null, confirmedPeer);
        if (anyActive) return new Parsed(StateRinging,
            busyDirection is "initiator" or "recipient" ? busyDirection : null, busyPeer);
        // Dialogs that are all terminated, or that have no state, count as free.
        if (sawDialog) return new Parsed(StateFree);
        // Root `dialog-info state="partial"` means RFC 4235 delta: omitted
        // dialogs still exist and must not be reported free. A full state
        // without dialogs means every dialog is gone.
        return RootStateRe().Match(body) is { Success: true } root
            && root.Groups[1].Value.Equals("partial", StringComparison.OrdinalIgnoreCase)
            ? null : new Parsed(StateFree);
    }

    /// <summary>
    /// A PIDF <c>basic</c> status of <c>open</c> or <c>closed</c>; anything
    /// else returns null, which leaves the snapshot untouched.
    /// </summary>
    public static Parsed? ParsePresence(string body) =>
        (BasicRe().Match(body) is { Success: true } m ? m.Groups[1].Value.ToLowerInvariant() : null) switch
        {
            StateOpen => new Parsed(StateOpen),
            StateClosed => new Parsed(StateClosed),
            _ => null,
        };
    /// <summary>
    /// Group 1 holds the opening tag's attributes and group 2 the inner content. A self-closing
    /// dialog has empty content, so it has no state and counts only as seen. The lookahead keeps
    /// "dialog-info" from matching as a dialog.
    /// </summary>
    [GeneratedRegex(@"<(?:[\w-]+:)?dialog(?=[\s>/])([^>]*?)(?:/>|>(.*?)</(?:[\w-]+:)?dialog\s*>)", RegexOptions.Singleline | RegexOptions.IgnoreCase)] private static partial Regex DialogRe();
    [GeneratedRegex(@"<(?:[\w-]+:)?state\b[^>]*>\s*([a-z-]+)\s*</(?:[\w-]+:)?state\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)] private static partial Regex StateRe();
    [GeneratedRegex(@"\bdirection\s*=\s*[""']([a-z]+)[""']", RegexOptions.IgnoreCase)] private static partial Regex DirectionRe();
    [GeneratedRegex(@"<(?:[\w-]+:)?dialog-info\b[^>]*?\bstate\s*=\s*[""']([a-z]+)[""']", RegexOptions.Singleline | RegexOptions.IgnoreCase)] private static partial Regex RootStateRe();
    [GeneratedRegex(@"<(?:[\w-]+:)?remote\b[^>]*>.*?<(?:[\w-]+:)?identity\b[^>]*>\s*([^<\s]{1,128})\s*</(?:[\w-]+:)?identity\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)] private static partial Regex RemoteIdentityRe();
    [GeneratedRegex(@"<(?:[\w-]+:)?basic\s*>\s*([a-z]+)\s*</(?:[\w-]+:)?basic\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)] private static partial Regex BasicRe();
}
