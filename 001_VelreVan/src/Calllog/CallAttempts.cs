using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Calllog;

/// <summary>
/// Groups call log items into rows of attempts: an item joins the last row for the same peer and
/// direction when it starts no earlier than that row's newest item and no later than a minute
/// after it ended, and that item went unanswered. Rows are listed newest first.
/// </summary>
public static class CallAttempts
{
    // How long after an unanswered call ends a new one to the same peer still counts as another try (ms)
    public const long WindowMs = 60_000;

    // Numbers of at most this many digits are extensions
    private const int MaxExtension = 5;

    /// <summary>
    /// One peer's attempts, the newest the primary and the rest the earlier tries, newest first.
    /// </summary>
    public sealed record Row(LogItem Latest, IReadOnlyList<LogItem> Earlier)
    {
        public string Key => Latest.Key;
        public int Attempts => Earlier.Count + 1;
        public IEnumerable<LogItem> All => [Latest, .. Earlier];
    }

    /// <summary>
    /// Builds the attempt rows from a call log in any order. An empty log gives no rows.
    /// </summary>
    public static IReadOnlyList<Row>
        Group(IEnumerable<LogItem> items)
    {
        // Items are walked oldest first so a try is only ever joined to an earlier one. The
        // ordinal key tie-break keeps the result stable when two items share a start time.
        var recencyOrder = items
            .OrderBy(i => i.AtMs)
            .ThenBy(i => i.Key, StringComparer.Ordinal)
            .ToList();

        var groups = new List<List<LogItem>>();
        // Each peer points at its newest row only. An item is tested against that row's last item
        // alone.
        var latest = new Dictionary<string, List<LogItem>>(StringComparer.Ordinal);

        foreach (var item in recencyOrder)
        {
            string? peer = PeerOf(item);
            // An item without a peer key never joins a row and always stands alone.
            if (peer is not null && latest.TryGetValue(peer, out var g)
                && Follows(g[^1], item))
                g.Add(item);
            else
            {
                List<LogItem> fresh = [item];
                groups.Add(fresh);
                // A new row replaces the peer's previous one, so older rows for that peer take no
                // further items.
                if (peer is not null)
                    latest[peer] = fresh;
            }
        }

        // Each row's earlier tries are listed newest first. A group [a, b, c] becomes Latest c
        // with Earlier [b, a].
        return groups
            .Select(g => new Row(g[^1], [.. Enumerable.Reverse(g.Take(g.Count - 1))]))
            .OrderByDescending(r => r.Latest.AtMs)
            .ThenByDescending(r => r.Latest.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Whether the later item is the next try after the earlier one's call: the earlier one went
    /// unanswered, and the later one starts no earlier than it and within the window after its end.
    /// </summary>
    public static bool Follows(LogItem prev, LogItem next)
        => !Answered(prev) && next.AtMs >= prev.AtMs && next.AtMs <= EndMs(prev) + WindowMs;

    /// <summary>
    /// Whether an item was answered; an item of an unknown kind counts as answered.
    /// </summary>
    public static bool Answered(LogItem item) => item switch
    {
        LogItem.Server s => Answered(s.Entry),
        LogItem.Local l => l.Call.Connected,
        _ => true,
    };

    /// <summary>
    /// A server record was answered when it has an answer time, someone who answered it, the
    /// status "answered" or any talk time.
    /// </summary>
    public static bool Answered(Api.PhonePbxLogEntry e)
        => e.AnsweredAtMs is not null
           || e.AnsweredBy is not null || e.AnsweredByColleague is not null
           || e.Status == "answered"
           || e.TalkSec > 0;

    /// <summary>
    /// A server record without an end time ends at its start plus its duration. Starting at 1000 ms
    /// with 30 s gives 31000.
    /// </summary>
    public static long EndMs(LogItem item) => item switch
    {
        LogItem.Server s => s.Entry.EndedAtMs ?? s.AtMs + (s.Entry.DurationSec * 1000L),
        LogItem.Local l => l.Call.EndMs,
        _ => item.AtMs,
    };

    /// <summary>
    /// Roles decide the direction when present; the direction field is read only when there are
    /// none.
    /// </summary>
    public static bool Outbound(Api.PhonePbxLogEntry e)
        => e.Roles.Count > 0 ? e.Roles.Contains("caller") : e.Direction == "outbound";

    /// <summary>
    /// A number's peer across notations: digits only, the last eight of a longer number. A number
    /// of five digits or fewer is an extension and is prefixed, so it stays apart from the tail of
    /// a longer number. Null when there are no digits.
    /// </summary>
    public static string? PeerKey(string? number)
    {
        // Every non-digit is dropped, including a leading plus sign.
        string digits = new(number?.Where(char.IsAsciiDigit).ToArray() ?? []);
        if (digits.Length == 0) return null;
        // A short number such as "123" becomes "x123", so it can never equal the tail of a longer
        // number.
        if (digits.Length <= MaxExtension) return "x" + digits;
        // Only the last eight digits are kept, so the same number with or without a country prefix
        // maps to one peer.
        return digits.Length > 8 ? digits[^8..] : digits;
    }

    private static string? PeerOf(LogItem item)
    {
        switch (item)
        {
            // Conferences, line checks and echo calls get no peer, so each stays a row of its own.
            case LogItem.Server { Entry: var e } when !LogPeer.IsConference(e) &&
                                       e.Special is not ("linecheck" or "echo"):
                return PeerKey(e.PeerNumber) is { } key ? $"{Outbound(e)}|{key}" : null;
            case LogItem.Local { Call: var c } when PeerKey(c.Number) is { } k &&
                                       !LogPeer.IsLineCheck(c.Number, c.Name):
                return $"{c.Outgoing}|{k}";
        }

        return null;
    }
}
