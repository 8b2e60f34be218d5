using VelreVan.Api;

namespace VelreVan.Ring;

/// <summary>
/// UI-free resolution of the live ringing screens that PhoneStatus already fetches.
/// Phone's RINGING card and maree's detached ring strip both need the SAME answers
/// ("my ring", "is it taken", "who's ringing"), so they live here, pure —
/// these are the only things Phone can't derive from button state.
/// </summary>
public static class RingWho
{
    public const long RingPollMs       = 2_000;
    public const long RingFastPollMs   =   700;
    public const long RingFastWindowMs = 12_000;
    public const long AnswerPollMs     =   500;
    public const long AnswerFastWindowMs = 5_000;
    public const long AnsweredShowMs   = 3_000;
    public const int  MaxNames         = 4;

    /// <summary>700 ms, but only for the first 12 s of a ring (then 2 s).</summary>
    public static long RingPollFor(long elapsedMs, bool found) =>
        found || elapsedMs >= RingFastWindowMs ? RingPollMs : RingFastPollMs;

    /// <summary>500 ms, but only for the first 5 s after the local answer (then 2 s).</summary>
    public static long AnswerPollFor(long elapsedMs, bool found) =>
        found || elapsedMs >= AnswerFastWindowMs ? RingPollMs : AnswerPollMs;

    /// <summary>The block for this page's incoming call: the row it keyed us by (deep
    /// link / action target), else the unambiguous one containing one of our extensions.
    /// Ambiguous (two matches, no key) → null rather than the wrong call.</summary>
    public static PhoneRingingBlock? FindMine(IReadOnlyList<PhoneRingingBlock> blocks,
        IReadOnlySet<string> myExtensions, string? key)
    {
        if (blocks == null) return null;
        if (!string.IsNullOrWhiteSpace(key))
            return blocks.FirstOrDefault(b => b.Key == key);
        // With no extensions of mine, nothing can match, so skip the scan.
        if (myExtensions.Count == 0) return null;
        // Take(2) is enough to tell "exactly one" from "several"; two matches return null rather
        // than guess between calls.
        var mine = blocks.Where(b => b.RingingList.Any(myExtensions.Contains)).Take(2).ToList();
        return mine.Count == 1 ? mine[0] : null;
    }

    public static bool Taken(PhoneRingingBlock b) => b.Answered || b.AnsweredBy is not null;

    /// <summary>Taken, and not by any of my extensions.</summary>
    public static bool TakenByOther(PhoneRingingBlock b, IReadOnlySet<string> myExtensions) =>
        Taken(b) && (b.AnsweredBy is null || !myExtensions.Contains(b.AnsweredBy));

    /// <summary>One ringing screen for my page. <paramref name="answeredLabel"/> maps the
    /// peer's raw answeredBy extension the way I usually know them (HomePilot maps to
    /// phone_users[].extension, which for a tablet can be the staff extension rather than
    /// the one its calls arrive on) — default is to show it as is.</summary>
    public static IncomingRingView Incoming(PhoneRingingBlock block, IReadOnlySet<string> myExtensions,
        Func<string, string> nameOf, long nowServerMs, Func<string, string>? answeredLabel = null)
    {
        // Without a separate mapping, answered-by extensions are labelled the same way as ringers.
        answeredLabel ??= nameOf;
        var others = block.RingingList.Where(e => !myExtensions.Contains(e)).ToList();
        // The "taken" state only shows while the answer is recent; once stale, the view falls back
        // to the ringing list.
        var takenByOther = TakenByOther(block, myExtensions) && AnsweredRecently(block, nowServerMs);
        return new IncomingRingView(
            Key: block.Key,
            GroupName: string.IsNullOrWhiteSpace(block.Group?.Name) ? null : block.Group!.Name,
            Queue: block.Group?.Queue ?? false,
            Others: takenByOther ? new List<string>() : others.Select(nameOf).ToList(),
            AnsweredBy: takenByOther && block.AnsweredBy is { } by ? answeredLabel(by) : null,
            OnlyMe: !takenByOther && !Taken(block) && others.Count == 0 && block.RingingList.Any(myExtensions.Contains),
            Answered: takenByOther);
    }

    /// <summary>The visible ringing screens from ONE snapshot: filtered to this page,
    /// ordered as the server sent them. mineOnly (Phone) keeps blocks containing one of
    /// my extensions; default (marée) keeps every block. Stale unavailable answers
    /// (cancelled / nobody picked up) are dropped in both. <paramref name="answeredLabel"/>
    /// as for <see cref="Incoming"/>.</summary>
    public static IReadOnlyList<RingStrip> Strips(IReadOnlyList<PhoneRingingBlock> blocks,
        IReadOnlySet<string> myExtensions, bool mineOnly, Func<string, string> nameOf,
        long nowServerMs, Func<string, string>? answeredLabel = null)
    {
        if (blocks == null) return Array.Empty<RingStrip>();
        answeredLabel ??= nameOf;
        var strips = new List<RingStrip>();
        foreach (var b in blocks)
        {
            var mineContains = b.RingingList.Any(myExtensions.Contains);
            if (mineOnly && !mineContains) continue;
            var answered = Taken(b);
            if (answered && !TakenByOther(b, myExtensions)) continue;      // my own answer
            if (answered && !AnsweredRecently(b, nowServerMs)) continue;   // stale unavailable
            // An unanswered block with nobody ringing is dropped unless it is a queue group, which
            // legitimately has an empty list while it is being assembled.
            if (!answered && b.RingingList.Count == 0 && b.Group?.Queue != true) continue;
            strips.Add(new RingStrip(
                Key: b.Key,
                GroupName: string.IsNullOrWhiteSpace(b.Group?.Name) ? null : b.Group!.Name,
                Queue: b.Group?.Queue ?? false,
                RingingNames: answered ? new List<string>() : b.RingingList.Where(e => !myExtensions.Contains(e)).Select(nameOf).ToList(),
                IncludesMe: mineContains,
                AnsweredBy: answered && b.AnsweredBy is { } by ? answeredLabel(by) : null,
                Answered: answered,
                ElapsedMs: b.StartedAt is { } s && RingTime.ParseIso(s) is { } t
                    ? Math.Max(0L, nowServerMs - t) : null));
        }
        return strips;
    }

    /// <summary>"A · B · C +1" — full list when short enough.</summary>
    public static string ShortList(IReadOnlyList<string> names, int max = MaxNames) =>
        names.Count > max ? string.Join(" · ", names.Take(max)) + " +" + (names.Count - max)
                          : string.Join(" · ", names);

    /// <summary>m:ss from ms, both apps' elapsed clock.</summary>
    public static string Clock(long ms)
    {
        // Integer division truncates to whole seconds, and negatives clamp to 0:00. Example: 125
        // 999 ms → 125 s → "2:05".
        var s = Math.Max(0L, ms / 1000);
        // Invariant culture keeps the digits and separator the same on every device locale.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{s / 60}:{s % 60:00}");
    }

    /// <summary>Is the ACTIVE call for this page being recorded right now. Key first
    /// (the page's call), else the single active call, else unknown (false).</summary>
    public static bool Recording(IReadOnlyList<PhoneMyCall> myCalls, string? key)
    {
        if (myCalls == null) return false;
        // Only calls in the "talking" state count as active; ringing or held calls are ignored.
        var active = myCalls.Where(c => c.State == "talking").ToList();
        // A key that matches no active call falls through to the single-active-call rule rather
        // than returning false.
        if (!string.IsNullOrWhiteSpace(key) && active.FirstOrDefault(c => c.Key == key) is { } mine)
            return mine.Recording;
        // Zero or several active calls without a key match give false, since the call cannot be
        // chosen.
        return active.Count == 1 && active[0].Recording;
    }

    /// <summary>The ACTIVE call's announcement / caller-message state (null when nothing).
    /// Key first, else the single active call.</summary>
    public static PhoneMySecretary? Secretary(IReadOnlyList<PhoneMyCall> myCalls, string? key)
    {
        if (myCalls == null) return null;
        var active = myCalls.Where(c => c.State == "talking").ToList();
        if (!string.IsNullOrWhiteSpace(key) && active.FirstOrDefault(c => c.Key == key) is { } mine)
            return mine.Secretary;
        // As with Recording, several active calls without a key match give null.
        return active.Count == 1 ? active[0].Secretary : null;
    }

    /// <summary>Does ANY active call on this page have the recorded name pending —
    /// the Announce toggle's bubble needs to know even when the ring is another page's
    /// (the broadcast goes to every ringer).</summary>
    public static bool SecretaryPending(IReadOnlyList<PhoneMyCall>? myCalls) =>
        (myCalls ?? Array.Empty<PhoneMyCall>())
            .Any(c => c.Secretary?.Stage is "announce" or "offer");

    /// <summary>
    /// A block with no AnsweredAt, or one that does not parse, counts as recent, so an answer stays
    /// visible until a timestamp proves it older than AnsweredShowMs (3 s). Example: answered at t,
    /// now t+3000 → shown; t+3001 → stale.
    /// </summary>
    internal static bool AnsweredRecently(PhoneRingingBlock b, long nowServerMs) =>
        b.AnsweredAt is { } a && RingTime.ParseIso(a) is { } t ? nowServerMs - t <= AnsweredShowMs : true;
}

/// <summary>One ring row for a given page — the page UI's whole ringing contract.</summary>
public sealed record IncomingRingView(
    string Key,
    string? GroupName = null,
    bool Queue = false,
    IReadOnlyList<string>? Others = null,
    bool OnlyMe = false,
    string? AnsweredBy = null,
    bool Answered = false)
{
    /// <summary>
    /// Callers can enumerate without null checks when Others was omitted.
    /// </summary>
    public IReadOnlyList<string> OthersList => Others ?? Array.Empty<string>();
}

/// <summary>One ringing screen on marée's detached strip: a group being called, or the
/// composer finishing a group call (Queue with nobody listed yet).</summary>
public sealed record RingStrip(string Key, string? GroupName = null, bool Queue = false,
    IReadOnlyList<string>? RingingNames = null, bool IncludesMe = false,
    string? AnsweredBy = null, bool Answered = false, long? ElapsedMs = null)
{
    public IReadOnlyList<string> Names => RingingNames ?? Array.Empty<string>();
}

/// <summary>The ONE format both languages accept for a ringing block's start-of-ring
/// instant (HomePilot sends its local time, Misrad's sends 'Z', the track accepts both)
/// — a single parse so the screens can't disagree on when a ring began.</summary>
public static class RingTime
{
    public static long? ParseIso(string? s) =>
        !string.IsNullOrWhiteSpace(s)
        && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var t)
            ? t.ToUnixTimeMilliseconds() : null;
}
