using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace VelreVan.Intercom;

/// <summary>Language lock reducer: detects the peer's language from speech and offers or applies a lock.</summary>
public static partial class LangLock
{
    /// <summary>Completed ASR lines to arm a candidate.</summary>
    public const int CandidateFinals = 2;
    /// <summary>Weighted words inside a candidate to arm one.</summary>
    public const int CandidateWords = 6;
    /// <summary>Words to lock on the very first segment in a fresh room.</summary>
    public const int FirstAcceptWords = 2;
    /// <summary>Finals count to lock on the very first segment in a fresh room.</summary>
    public const int FirstAcceptFinals = 2;
    public const int OfferCollapseSec = 30;

    public static string Base(string code) =>
        code.Trim().Replace('_', '-').ToLowerInvariant().Split('-')[0];

    public static bool Same(string? a, string? b) =>
        a is { Length: > 0 } && b is { Length: > 0 } && Base(a) == Base(b);

    public static string Wire(LangClass c) => c switch
    {
        LangClass.Human => "human", LangClass.Expected => "expected", _ => "detected",
    };

    public static string Wire(LangOfferKind k) => k == LangOfferKind.Same ? "same" : "switch";

    public static LangClass? ClassOf(string? s) => s switch
    {
        "human" => LangClass.Human, "expected" => LangClass.Expected, "detected" => LangClass.Detected, _ => null,
    };

    public static LangOfferKind? KindOf(string? s) => s switch
    {
        "switch" => LangOfferKind.Switch, "same" => LangOfferKind.Same, _ => null,
    };

    public static LangLockView View(LangLockState s) =>
        new(s.Locked?.Lang, s.Locked?.Cls, s.Offer, s.Notice, s.Off);

    [GeneratedRegex(@"\p{IsCJKUnifiedIdeographs}|\p{IsHiragana}|\p{IsKatakana}|\p{IsHalfwidthandFullwidthForms}")]
    private static partial Regex HanKana();
    [GeneratedRegex(@"[\p{IsThai}\p{IsLao}\p{IsMyanmar}\p{IsKhmer}]")]
    private static partial Regex SeaLetter();

    // Weighted speech count per whitespace-separated token: han/kana count 1 per 2 matches, sea-language
    // letters (combining marks excluded) 1 per 4, and any other letter or digit left in the token adds 1.
    public static int SpeechWords(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var n = 0;
        foreach (var seg in Regex.Split(text, @"\s+"))
        {
            if (seg.Length == 0) continue;
            var han = HanKana().Matches(seg).Count;
            var sea = SeaLetter().Matches(seg).Count(m => char.GetUnicodeCategory(m.Value[0]) is not
                (UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark));
            var rest = SeaLetter().Replace(HanKana().Replace(seg, ""), "");
            var other = false;
            for (var i = 0; i < rest.Length && !other; i++)
            {
                var c = char.GetUnicodeCategory(rest, i);
                other = c is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
                    or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or UnicodeCategory.OtherNumber
                    or UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber;
                if (char.IsHighSurrogate(rest[i])) i++;
            }
            n += (han + 1) / 2 + (sea + 3) / 4 + (other ? 1 : 0);
        }
        return n;
    }

    private static bool DeclinedHas(LangLockState s, string lang) => s.Declined.Contains(Base(lang));

    private static LangLockState Propose(LangLockState s, LangOfferKind kind, string lang, long now)
    {
        if (s.Offer is { } o && o.Kind == kind && Same(o.Lang, lang)) return s;
        var seq = s.Seq + 1;
        var id = "o" + seq.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return s with { Seq = seq, Offer = new LangLockOffer(id, kind, lang, s.Locked?.Lang, now, false) };
    }

    // A final speech segment: candidate counting and the lock or offer decision.
    private static LangLockState OnSpeech(LangLockState s, LangLockEvent.Speech e)
    {
        if (!e.Final || e.Lang is not { Length: > 0 } || e.Echo || s.Off) return s;
        var lang = e.Lang;
        var words = Math.Max(0, e.Words);
        if (s.Locked is { } lk && Same(lang, lk.Lang))
        {
            return s.Candidate is null ? s : s with { Candidate = null };
        }
        if (s.Locked is { Cls: LangClass.Human })
        {
            return s.Candidate is null ? s : s with { Candidate = null };
        }
        var c = s.Candidate is { } cc && Same(cc.Lang, lang)
            ? new LangLockCandidate(lang, cc.Finals + 1, cc.Words + words)
            : new LangLockCandidate(lang, 1, words);
        // First segment in a fresh room: accept early instead of waiting 6 words.
        if (s.Locked is null)
        {
            if (Same(lang, s.Self)) return s with { Candidate = null };
            if (words >= FirstAcceptWords || c.Finals >= FirstAcceptFinals)
                return s with { Candidate = null, Locked = new LangLocked(lang, LangClass.Detected), Notice = new LangLockNotice("auto", lang, null) };
            return s with { Candidate = c };
        }
        if (c.Finals < CandidateFinals && c.Words < CandidateWords) return s with { Candidate = c };
        var cleared = s with { Candidate = null };
        if (Same(lang, s.Self))
        {
            if (!s.Askable || DeclinedHas(s, lang)) return cleared;
            return Propose(cleared, LangOfferKind.Same, lang, e.Now);
        }
        if (DeclinedHas(s, lang)) return cleared;
        if (!s.Askable)
            return cleared with { Locked = new LangLocked(lang, LangClass.Expected), Offer = null, Notice = new LangLockNotice("auto", lang, s.Locked.Lang) };
        return Propose(cleared, LangOfferKind.Switch, lang, e.Now);
    }

    // Pure reduction for every event: detect, resolve offers, keep the decline memory, build the notice.
    public static LangLockState Reduce(LangLockState s, LangLockEvent e) => e switch
    {
        LangLockEvent.Init i => LangLockState.Empty with
        {
            Self = i.Self,
            Initial = i.Initial is { Length: > 0 } initial ? new LangLocked(initial, LangClass.Expected) : null,
            Locked = i.Lang is { Length: > 0 } lang ? new LangLocked(lang, i.Cls ?? LangClass.Expected)
                : i.Initial is { Length: > 0 } fallback ? new LangLocked(fallback, LangClass.Expected) : null,
            Askable = i.Askable,
            Seq = s.Seq,
        },
        LangLockEvent.SelfLang self =>
            s with
            {
                Self = self.Lang,
                Offer = s.Offer is { Kind: LangOfferKind.Same } o && !Same(o.Lang, self.Lang) ? null : s.Offer,
                Candidate = null,
            },
        LangLockEvent.Choose c =>
            s with
            {
                Locked = c.Lang is { Length: > 0 } cl ? new LangLocked(cl, c.Cls) : null,
                Candidate = null,
                Offer = null,
                Notice = c.ByPeer && c.Lang is { Length: > 0 } bl && !Same(s.Locked?.Lang, bl)
                    ? new LangLockNotice("changed", bl, s.Locked?.Lang) : null,
                Off = false,
            },
        LangLockEvent.Speech sp => OnSpeech(s, sp),
        LangLockEvent.Answer a when s.Offer is { } o && o.Id == a.Id =>
            o.Kind == LangOfferKind.Switch
                ? (a.Accept
                    ? s with { Offer = null, Candidate = null, Locked = new LangLocked(o.Lang, LangClass.Human) }
                    : s with
                    {
                        Offer = null,
                        Candidate = null,
                        Declined = [.. s.Declined, Base(o.Lang)],
                    })
                : (a.Accept
                    ? s with { Offer = null, Candidate = null, Off = true }
                    : s with
                    {
                        Offer = null,
                        Candidate = null,
                        Declined = [.. s.Declined, Base(s.Self ?? o.Lang)],
                    }),
        // The offer card collapses (not dismissed) after a grace window.
        LangLockEvent.Tick t when s.Offer is { Collapsed: false } o
            && t.Now - o.At >= OfferCollapseSec * 1000 => s with { Offer = o with { Collapsed = true } },
        LangLockEvent.AskableChanged a => s with { Askable = a.Askable },
        LangLockEvent.Dismiss => s.Notice is null ? s : s with { Notice = null },
        LangLockEvent.Reset => s with
        {
            Locked = s.Initial, Candidate = null, Offer = null, Notice = null, Declined = [], Off = false,
        },
        _ => s,
    };
}

/// <summary>Whether solo mode is available on this device.</summary>
/// <param name="Available">Whether solo mode is wirable on this device.</param>
/// <param name="Reason">Why it isn't, when not.</param>
/// <param name="StaffLang">The staff's own language tag, if known.</param>
/// <param name="DefaultGuestLang">The guest's suggested language tag, if known.</param>
public sealed record SoloInfo(bool Available, string Reason, string StaffLang, string DefaultGuestLang)
{
    public static SoloInfo Parse(System.Text.Json.JsonElement e) => new(
        e.TryGetProperty("available", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.True,
        SoloJson.Str(e, "reason"), SoloJson.Str(e, "staffLang"), SoloJson.Str(e, "defaultGuestLang"));
}

/// <summary>What the host can do for self-wiring.</summary>
/// <param name="Headset">Whether a headset-class output can be detected.</param>
/// <param name="HeadsetMic">Whether a headset mic can be detected.</param>
/// <param name="DualCapture">Whether simultaneous dual capture is available.</param>
/// <param name="DualOutput">Whether simultaneous dual output is available.</param>
public sealed record SoloCaps(bool Headset, bool HeadsetMic, bool DualCapture, bool DualOutput)
{
    /// <summary>The "no host helper" answer.</summary>
    public static readonly SoloCaps None = new(false, false, false, false);
}

/// <summary>Wiring plan for solo mode: the capture, output, mic and talk choices.</summary>
/// <param name="Ok">Whether the plan is usable.</param>
/// <param name="Reason">Why it failed when <paramref name="Ok"/> is false.</param>
/// <param name="MeMic">Which mic lane should be "me".</param>
/// <param name="Capture">Which capture source to use.</param>
/// <param name="Speaker">Whether the peer's speaker is live or deferred.</param>
/// <param name="Talk">Talk-button behavior preference.</param>
/// <param name="TalkChoice">Whether the user should be offered a talk-behavior choice.</param>
public sealed record SoloPlan(
    bool Ok, string Reason, string MeMic, string Capture, string Speaker, string Talk, bool TalkChoice)
{
    public const string MicHeadset = "headset", MicPhone = "phone";
    public const string CaptureDual = "dual", CaptureSwitch = "switch";
    public const string SpeakerLive = "live", SpeakerDeferred = "deferred";
    public const string TalkAuto = "auto", TalkPtt = "ptt";

    /// <summary>Parses a plan; null when the element is not an object.</summary>
    public static SoloPlan Parse(System.Text.Json.JsonElement e) =>
        e.ValueKind != System.Text.Json.JsonValueKind.Object ? null!
        : new SoloPlan(
            SoloJson.Bool(e, "ok"), SoloJson.Str(e, "reason"),
            SoloJson.Str(e, "meMic") ?? MicHeadset, SoloJson.Str(e, "capture") ?? CaptureSwitch,
            SoloJson.Str(e, "speaker") ?? SpeakerDeferred, SoloJson.Str(e, "talk") ?? TalkPtt,
            SoloJson.Bool(e, "talkChoice"));
}
