using VelreVan.Api;

namespace VelreVan.Calllog;

// What to show for a recording's transcript. It combines the stored entry, the newest job
// (the canonical one, or this install's own start when that is newer), the body fetch and
// the caller's access. No access wins over everything, even while a job is live. An expired
// entry says Expired.
//
// `TextLoad.Failed` carries the HTTP status. A 403 on the body fetch lands on the same
// NoAccess view as the client's own deny list; an offline failure and any other failure
// are LoadFailed. A failed job's `BudgetExhausted` and `Error` come through unchanged.
//
// `.Loading` (body not fetched yet) and `.Running` (entry still being written, or a live
// job) are distinct and both transient.
public abstract record TranscriptView
{
    public sealed record Hidden : TranscriptView;

    public sealed record Loading : TranscriptView;

    public sealed record Ready(PhoneCallText Text) : TranscriptView;

    public sealed record Empty : TranscriptView;

    public sealed record Running : TranscriptView;

    public sealed record None : TranscriptView;

    public sealed record Failed(bool Budget, string Reason) : TranscriptView;

    public sealed record Expired(int? Days) : TranscriptView;

    public sealed record NoAccess(NoAccessReason Reason) : TranscriptView;

    public sealed record LoadFailed(bool Offline) : TranscriptView;
}

public static class TranscriptLogic
{
    public const string ScopeTranscript = "transcript";

    public const string StatusExpired = "expired";

    /// <summary>Silence after which a job counts as dead and is safe to replace.</summary>
    public const long StaleJobMs = 15 * 60 * 1000;

    /// <summary>
    /// The same, for a deferred Yandex job — a whole call can run for hours, so the short
    /// timeout would call a real job dead.
    /// </summary>
    public const long StaleDeferredJobMs = 25L * 60 * 60 * 1000;

    /// <summary>The entry the owner reads: the declared primary, else the first transcript.</summary>
    public static PhoneTextEntry? TranscriptEntry(PhoneRecording r)
        => (r.PrimaryTranscriptId is { } id
               ? r.TextList.FirstOrDefault(t => t.TextId == id)
               : null) ?? r.TextList.FirstOrDefault(t => t.Kind == ScopeTranscript);

    /// <summary>The summary entry, primary transcript excluded (the transcript is shown once).</summary>
    public static PhoneTextEntry? SummaryEntry(PhoneRecording r)
    {
        var tid = TranscriptEntry(r)?.TextId;
        // The transcript id is excluded so an entry declared primary is never also returned as the
        // summary; with no transcript, tid is null and no entry is excluded.
        return r.TextList.FirstOrDefault(t => t.Kind == "summary" && t.TextId != tid);
    }

    /// <summary>Why this cache can be judged no-access without fetching — null otherwise.</summary>
    public static NoAccessReason? NoAccess(PhoneRecording r, bool isOwner)
    {
        if (isOwner)
            return null;
        var deny = r.MyDenyScopes;
        // A non-null but empty deny list counts as a full deny, not as no restriction; a null list
        // means no deny scopes are known.
        if (deny is not null && (deny.Count == 0 || deny.Contains(ScopeTranscript)))
            return NoAccessReason.Denied;
        var share = r.MyShareScopes;
        // Share scopes only narrow access when present; a null list lets the transcript through to
        // the body fetch.
        if (share is not null && !share.Contains(ScopeTranscript))
            return NoAccessReason.ShareWithoutTranscript;
        return null;
    }

    /// <summary>Whether a job is pending or processing and has been heard from recently.</summary>
    public static bool IsAlive(PhoneSttJob? job, long nowMs)
    {
        if (job is null || job.Status is not ("pending" or "processing"))
            return false;
        // The last update counts as the heartbeat, with the start time as fallback; a job with
        // neither is treated as alive rather than dead.
        var seen = job.UpdatedAtMs > 0 ? job.UpdatedAtMs : job.StartedAtMs;
        if (seen <= 0)
            return true;
        var stale = job.Engine == "yandex-deferred" ? StaleDeferredJobMs : StaleJobMs;
        return nowMs - seen < stale;
    }

    /// <summary>The canonical job, unless this install's own start is at least as new.</summary>
    public static PhoneSttJob? Fresher(PhoneSttJob? canon, PhoneSttJob? local)
    {
        if (local is null)
            return canon;
        if (canon is null)
            return local;
        var canonAt = canon.UpdatedAtMs > 0 ? canon.UpdatedAtMs : canon.StartedAtMs;
        var localAt = local.UpdatedAtMs > 0 ? local.UpdatedAtMs : local.StartedAtMs;
        // A tie goes to the local job, so this install's own start wins when it is exactly as new
        // as the canonical one.
        return localAt < canonAt ? canon : local;
    }

    /// <summary>What the transcript panel shows.</summary>
    /// <param name="body">The transcript body fetch's outcome — see
    /// <see cref="TextLoad"/>.</param>
    public static TranscriptView View(
        PhoneRecording? r, bool isOwner, TextLoad? body, PhoneSttJob? localJob, long nowMs)
    {
        if (r is null)
            return new TranscriptView.Hidden();
        // The no-access check runs before any job or entry is looked at, so a live job never
        // reveals progress to a reader without rights.
        if (NoAccess(r, isOwner) is { } why)
            return new TranscriptView.NoAccess(why);
        var job = Fresher(r.Stt, localJob);
        var e = TranscriptEntry(r);
        if (e is not null)
        {
            // Expiry is checked before the body result, so a body loaded earlier is not shown for
            // an expired entry.
            if (e.Status == StatusExpired)
                return new TranscriptView.Expired(r.TextsExpiredDays);
            // The entry decides the view once it exists; a live or failed job is only consulted
            // when there is no transcript entry at all.
            return body switch
            {
                TextLoad.Loaded l => IsBlank(l.Text)
                    ? new TranscriptView.Empty()
                    : new TranscriptView.Ready(l.Text),
                TextLoad.Failed { Offline: true } => new TranscriptView.LoadFailed(true),
                // Denied despite the cached scopes: the list can change under us, and the
                // answer is the same as a deny known in advance.
                TextLoad.Failed { Status: 403 } => new TranscriptView.NoAccess(NoAccessReason.Server),
                TextLoad.Failed => new TranscriptView.LoadFailed(false),
                _ => e.Status == "writing"
                    ? new TranscriptView.Running()
                    : new TranscriptView.Loading(),
            };
        }
        if (IsAlive(job, nowMs))
            return new TranscriptView.Running();
        // A job that is neither alive nor failed, including a stale pending one, falls through to
        // None.
        return job?.Status == "failed"
            ? new TranscriptView.Failed(job.BudgetExhausted, job.Error)
            : new TranscriptView.None();
    }

    /// <summary>Text that carries nothing worth keeping: no real content in any segment or the body.</summary>
    public static bool IsBlank(PhoneCallText t)
        => t.SegmentList.All(s => string.IsNullOrWhiteSpace(s.Text))
           && string.IsNullOrWhiteSpace(t.Body);

    /// <summary>
    /// Transcript lines that match the query — all of them on a blank one.
    /// </summary>
    public static IReadOnlyList<PhoneTextSegment> Matching(IReadOnlyList<PhoneTextSegment> segments, string query)
    {
        var q = query.Trim();
        // A blank query returns the caller's list itself, not a copy.
        return q.Length == 0
            ? segments
            : segments.Where(s => s.Text.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    /// <summary>
    /// The hit offsets inside a line: every non-overlapping occurrence
    /// (case-insensitive, not ordinal — the query typed by hand must find the line).
    /// </summary>
    /// <remarks>
    /// Offsets are in .NET string terms.
    /// </remarks>
    /// <returns>
    /// <c>(start, length)</c> pairs, ascending, non-overlapping.
    /// </returns>
    public static IReadOnlyList<(int Start, int Length)> Hits(string text, string query)
    {
        var q = query.Trim();
        var hits = new List<(int, int)>();
        if (q.Length == 0)
            return hits;
        var i = text.IndexOf(q, StringComparison.CurrentCultureIgnoreCase);
        while (i >= 0)
        {
            // The hit length is the query length, which may differ from the matched text's length
            // under culture comparison.
            hits.Add((i, q.Length));
            // The search restarts after the whole match, so for "aa" in "aaaa" the hits are (0,2)
            // and (2,2), not three overlapping ones.
            i = text.IndexOf(q, i + q.Length, StringComparison.CurrentCultureIgnoreCase);
        }
        return hits;
    }

    /// <summary>
    /// Why starting is a dead end and the recording must say so before the button —
    /// null when a start can proceed. Today the only one is a transcript of the caller's
    /// own voice.
    /// </summary>
    public static NoStartReason? NoStart(PhoneRecording? r)
        => r?.OwnTranscript == true ? NoStartReason.OwnTranscript : null;

    /// <summary>Whether showing the start affordance is sensible for this view.</summary>
    public static bool CanStart(TranscriptView v, bool hasAudio, NoStartReason? noStart = null)
        => noStart is null && (v is TranscriptView.None or TranscriptView.Failed
           || (v is TranscriptView.Expired && hasAudio));
}

