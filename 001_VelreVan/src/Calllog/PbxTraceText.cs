using VelreVan.Api;

namespace VelreVan.Calllog;

/// <summary>The readable text of one recorded PBX routing step. The call log keeps the trace as
/// plain data (party, extension, result code); what to say about each step is decided here, at
/// render, in the words of the texts handed in.</summary>
public static class PbxTraceText
{
    /// <summary>A party as one short label: its name with the extension, or the number with the
    /// name beside it, falling back to the extension, the number or the party's kind.</summary>
    public static string Party(PhonePbxParty? p, PbxWords w)
    {
        // A null party renders as nothing, so the interpolated step templates print an empty slot
        // instead of failing.
        if (p is null) return "";
        // A party recognised as a conference but recorded under another kind is labelled as the
        // conference itself; its name and number are left out.
        if (p.Kind != "conference" && LogPeer.IsConferenceParty(p)) return w.Kind("conference") ?? p.Kind;
        var ext = p.Extension is null ? null : $"{w.Ext} {p.Extension}";
        // Show the number beside the name when the name isn't just the number again — a
        // saved/matched caller, or an operator's queue presence ("Operator (...)"): the queue
        // window and the recorded trace both want the person's own number right there, not only
        // further down the list where the queue block used to sit.
        var name = p.Name;
        // Digits-only comparison, so "+90 555" and "90555" count as the same value and the name is
        // dropped as a mere repeat of the number.
        var named = name is not null && (p.Number is null || Digits(name) != Digits(p.Number)) ? name : null;
        if (named is not null && ext is not null) return $"{named} ({ext})";
        // An operator is never labelled by its number here; it falls through to the name,
        // extension or kind below.
        if (p.Number is not null && p.Kind != "operator") return named is null ? p.Number : $"{p.Number} · {named}";
        return named ?? ext ?? p.Number ?? w.Kind(p.Kind) ?? p.Kind;
    }

    /// <summary>The same party label where it opens a line: a conference party is capitalised,
    /// every other party reads as <see cref="Party"/> gives it.</summary>
    public static string PartyTitle(PhonePbxParty? p, PbxWords w)
    {
        var s = Party(p, w);
        // Only a conference party is capitalised, because its label is the lower-case kind word
        // from the texts, while names and numbers keep their own spelling.
        return LogPeer.IsConferenceParty(p) ? w.Texts.Capital(s) : s;
    }

    private static string Target(PhonePbxTarget t, PbxWords w)
    {
        var who = t.Name is not null && t.Extension is not null ? $"{t.Name} ({w.Ext} {t.Extension})"
                : t.Name ?? (t.Extension is not null ? $"{w.Ext} {t.Extension}" : w.Kind(t.Kind) ?? t.Kind);
        // A code with no text in the bundle shows as the raw code, so an untranslated result still
        // reads rather than vanishing.
        var result = t.Result is not null ? w.Target(t.Result) ?? t.Result : null;
        // A declined/timed-out contact carries its own reason code, worded from the skip reasons.
        var reason = t.Reason is not null ? w.SkipReason(t.Reason) ?? t.Reason : null;
        // How long the phone rang: before it was answered, or before the attempt ended unanswered.
        string? rang = null;
        // An answered attempt shows its ring time even when it is zero; an unanswered one only
        // when it actually rang for more than zero seconds.
        if (t.Result == "answered" && t.RingSec is int secs) rang = PhoneTexts.FillTemplate(w.Word("answeredAfter"), ("n", secs));
        else if (t.Result != "answered" && t.Rang && t.RingSec > 0) rang = PhoneTexts.FillTemplate(w.Word("rangFor"), ("n", t.RingSec!));
        // Null or empty parts are dropped, so a target with only a name gives just "Name" with no
        // stray separators.
        return string.Join(" · ", new[] { who, result, reason, rang }.Where(x => !string.IsNullOrEmpty(x)));
    }

    /// <summary>Who answered an outbound call, as named in the call log. The colleague's name
    /// when there is one, falling back to the old fixed line.</summary>
    /// <param name="mode">The named-handle mode riding this detail request; null falls back on
    /// the persisted startup setting.</param>
    public static string? ColleagueAnswered(PhonePbxLogEntry e, PhoneTexts t, string? mode = null)
    {
        // No colleague recorded means no line at all, not the fallback text.
        if (e.AnsweredByColleague is not { } by) return null;
        // The per-row mode overrides the persisted startup setting for this one answer, so the
        // saved name matches what the ring showed on the phone.
        var who = by.Hidden ? null : VelreVan.Ring.AnsweredBy.Label(mode, by.Extension, by.Name, x => t.Fill("RingWhoExt", ("ext", x)), (n, x) => t.Fill("RingWhoNameExt", ("name", n), ("ext", x)));
        // A hidden colleague, or a label that comes back null, still gets the generic fixed line,
        // so the fact of a colleague answering is kept.
        return who is null ? t.Get("AnsweredByColleague") : t.Fill("RingAnsweredColleague", ("name", who));
    }

    /// <summary>The entry's status in words, with the {guest} label filled in and capitalised for
    /// the heading.</summary>
    public static string Status(PhonePbxLogEntry e, PbxWords w, string? guest)
        => w.Texts.Capital(PhoneTexts.FillTemplate(w.Status(e.Status) ?? e.Status, ("guest", guest)));

    /// <summary>One recorded routing step in readable words, flagged as an alert where the step
    /// went wrong. A dial step carries its attempts as sub-lines.</summary>
    public static TraceLine Step(PhonePbxTraceStep s, PbxWords w, string? guest) => s.Kind switch
    {
        "rule"     => new($"{w.Word("stepRule")}: {s.RuleName}{(s.Action is { } a ? " → " + (w.Action(a) ?? a) : "")}"),
        "mode"     => new($"{w.Word("stepMode")}: {(s.Mode is { } m ? w.Action(m) ?? m : "")}"),
        "fallback" => new($"{w.Word("stepFallback")}: {(s.Action is { } a ? w.Action(a) ?? a : "")}"),
        "noanswer" => new(w.Word("stepNoanswer")),
        "group"    => new(Line(w, guest, w.Word("stepGroup"), ("name", s.Detail ?? s.Extension), ("ext", s.Extension))),
        "skip"     => new(Line(w, guest, w.Word("stepSkip"), ("who", s.TargetList.FirstOrDefault() is { } st ? Target(st with { Result = null }, w) : s.Extension), ("reason", s.Detail is { } reason ? w.SkipReason(reason) ?? reason : null))),
        "queue"    => ((System.Func<TraceLine>)(() =>
                        {
                            // A queue step with no action reads as a join, and the join wording is
                            // also the fallback when the action's own text is missing.
                            var action = s.Action ?? "join";
                            // The queue template picks which of these placeholders it uses; unused
                            // ones are simply not found by the replace.
                            return new TraceLine(Line(w, guest, w.Queue(action) ?? w.Queue("join") ?? action,
                                ("name", s.Queue ?? s.Detail ?? s.Extension ?? ""),
                                ("who", s.TargetList.FirstOrDefault() is { } qt ? Target(qt with { Result = null }, w) : s.Extension),
                                ("reason", s.Detail is { } qReason ? w.QueueLeaveReason(qReason) ?? qReason : null),
                                ("position", s.Position ?? 0),
                                ("wait", WaitText(s.WaitSec ?? 0, w.Texts))),
                                Warn: action == "abandon" || action == "timeout");
                        }))(),
        "transfer" => ((System.Func<TraceLine>)(() => {
                        // A null result is not a failure; only an explicit result other than
                        // "success" marks the transfer failed.
                        var failed = s.Result is not null && s.Result != "success";
                        var line = Line(w, guest, w.Word(failed ? "stepTransferFailed" : "stepTransfer"),
                            ("kind", s.Detail is { } dk ? w.TransferKind(dk) ?? dk : null),
                            ("by", Party(s.By, w)),
                            ("to", Party(s.To, w)));
                        // A failed transfer appends its result code, worded where the texts have
                        // it, after a colon.
                        return new TraceLine(failed ? $"{line}: {w.TransferResult(s.Result) ?? s.Result}" : line, Warn: failed);
                    }))(),
        "release"  => new(w.Word("stepRelease")),
        "blocked"  => new(w.Word("blocked"), Warn: true),
        "legcap"   => new(w.Word("legCap"), Warn: true),
        "app" when s.App == "linecheck" => ((System.Func<TraceLine>)(() =>
            {
                // Echo test / listen period — the verdict code worded, then the detail.
                var line = string.Join(" · ", new[] { (w.StepApp("linecheck") ?? "linecheck") + (s.Result is { } v ? ": " + (w.LineCheckVerdict(v) ?? v) : ""), s.Detail }
                    .Where(x => !string.IsNullOrEmpty(x)));
                // Only a "good" or "fair" verdict is quiet; any other verdict raises an alert, and
                // no verdict at all raises none.
                return new TraceLine(line, Warn: s.Result is not null && s.Result is not ("good" or "fair"));
            }))(),
        "app"      => new($"{w.StepApp(s.App) ?? s.App}{(s.Detail is { } d ? ": " + d : "")}"),
        "dial"     => new($"{w.Word("stepDial")}{(s.TimeoutSec is int sec ? " (" + PhoneTexts.FillTemplate(w.Word("stepDialTimeout"), ("n", sec)) + ")" : "")}{(s.Result is { } dr ? " — " + w.Word("stepDialResult") + ": " + PhoneTexts.FillTemplate(w.DialResult(dr) ?? dr, ("guest", guest)) : "")}",
                          s.TargetList.Select(t => Target(t, w)).ToList()),
        _          => new(s.Kind)
    };

    /// <summary>
    /// From a minute upward this gives m:ss with the seconds zero-padded, e.g. 125 gives "2:05";
    /// below that it uses the localised short-seconds text.
    /// </summary>
    private static string WaitText(int sec, PhoneTexts t)
        => sec >= 60 ? $"{sec / 60}:{sec % 60:00}" : t.Fill("SettingsSecondsShort", ("n", sec));

    /// <summary>A line's readable text: the template, the {guest} label, and the given
    /// {placeholders}, capitalised. The templated step kinds above build their lines this way.</summary>
    private static string Line(PbxWords w, string? guest, string template, params (string Name, object? Value)[] p)
        => w.Texts.Capital(PhoneTexts.FillTemplate(template, new (string Name, object? Value)[] { ("guest", guest) }.Concat(p).ToArray()));

    /// <summary>
    /// Keeps only ASCII digits, e.g. "+1 (555) 010" gives "1555010", so formatting differences
    /// don't block the match.
    /// </summary>
    private static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());
}
