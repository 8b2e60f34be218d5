using System.Collections.Frozen;
using System.Collections.Immutable;

namespace VelreVan.UiModel;

/// <summary>Wire strings and label keys of a <see cref="PhoneLiveAssistCatchup"/>.</summary>
public static class PhoneLiveAssistCatchups
{
    /// <summary>The id of a catch-up state.</summary>
    public static string Id(this PhoneLiveAssistCatchup v) => v switch
    {
        PhoneLiveAssistCatchup.None => "none",
        PhoneLiveAssistCatchup.Pending => "pending",
        PhoneLiveAssistCatchup.Unavailable => "unavailable",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The wire value of a catch-up state.</summary>
    public static string Wire(this PhoneLiveAssistCatchup v) => v switch
    {
        PhoneLiveAssistCatchup.None => "none",
        PhoneLiveAssistCatchup.Pending => "sent",
        PhoneLiveAssistCatchup.Unavailable => "unavailable",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The i18n key for a catch-up state's label, <c>null</c> when nothing is shown.</summary>
    public static string? LabelKey(this PhoneLiveAssistCatchup v) => v switch
    {
        PhoneLiveAssistCatchup.None => null,
        PhoneLiveAssistCatchup.Pending => "LaCatchupPending",
        PhoneLiveAssistCatchup.Unavailable => "LaCatchupUnavailable",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The catch-up state for a wire value, the default state on any other value.</summary>
    public static PhoneLiveAssistCatchup OfWire(string? wire) =>
        Enum.GetValues<PhoneLiveAssistCatchup>().Cast<PhoneLiveAssistCatchup?>()
            .FirstOrDefault(c => c!.Value.Wire() == wire).GetValueOrDefault();
}

/// <summary>Wire ids, label keys and tones of a <see cref="PhoneLiveAssistSpeaker"/>.</summary>
public static class PhoneLiveAssistSpeakers
{
    /// <summary>The wire id of a speaker.</summary>
    public static string Id(this PhoneLiveAssistSpeaker v) => v switch
    {
        PhoneLiveAssistSpeaker.Operator => "operator",
        PhoneLiveAssistSpeaker.Guest => "guest",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The i18n key for a speaker's label.</summary>
    public static string LabelKey(this PhoneLiveAssistSpeaker v) => v switch
    {
        PhoneLiveAssistSpeaker.Operator => "LaSpeakerYou",
        PhoneLiveAssistSpeaker.Guest => "LaSpeakerGuest",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The theme word a speaker's line is colored by.</summary>
    public static string Tone(this PhoneLiveAssistSpeaker v) => v switch
    {
        PhoneLiveAssistSpeaker.Operator => "accent",
        PhoneLiveAssistSpeaker.Guest => "neutral",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The speaker for a wire id, <c>null</c> on any other id.</summary>
    public static PhoneLiveAssistSpeaker? Of(string id) => Enum.GetValues<PhoneLiveAssistSpeaker>().Cast<PhoneLiveAssistSpeaker?>().FirstOrDefault(s => s!.Value.Id() == id);
}

/// <summary>Pure rules and keys behind the live-assist strip: call quality, chips, capture actions and i18n lookups.</summary>
public static class PhoneLiveAssistModel
{
    /// <summary>
    /// Elements and anchors share some strings, such as "call.quality" and "call.liveTranscript".
    /// Changing one without the other splits targets that currently coincide.
    /// </summary>
    public const string QualityElement = "call.quality";
    public const string QualitySheetElement = "call.qualitySheet";
    public const string TranscriptElement = "call.liveTranscript";
    public const string CoachElement = "call.coach";
    public const string ChecklistElement = "call.coachChecklist";

    public const int QualityPollMs = 1000;
    public const int QualityWindowMs = 3000;
    /// <summary>
    /// A shown score below this value counts as a problem.
    /// </summary>
    public const double ProblemBelow = 2.5;
    public const int Decimals = 1;

    public const string TranscriptStorageKey = "liveAssist.transcript";
    public const bool TranscriptDefaultOn = false;
    /// <summary>
    /// The coach is off in Menu mode. When no mode is given for it being on, it falls back to
    /// Button.
    /// </summary>
    public const PhoneUiMode CoachOffMode = PhoneUiMode.Menu;
    public const PhoneUiMode CoachOnModeFallback = PhoneUiMode.Button;
    public const string NoiseSettingsKey = "LaChipNoiseSettings";
    public const int LinesMax = 400;
    public const int CatchupMaxChars = 8000;

    public const string QLine = "LaQualityLine";
    public const string QUnstable = "LaQualityUnstable";
    public const string QMeasuring = "LaMeasuring";
    public const string QA11y = "LaQualityA11y";
    public const string QSheetTitle = "CqTitle";
    public const string QSheetNote = "LaQualitySheetNote";
    public const string QNoData = "LaNoData";
    public const string UnitMs = "CqMs";
    public const string UnitPct = "CqPct";
    public const string UnitKbps = "LaKbps";
    public const string EncryptedKey = "LaEncrypted";
    public const string NotEncryptedKey = "LaNotEncrypted";

    public const string TTitle = "LaTranscriptTitle";
    public const string TPartial = "LaPartial";
    public const string TCatchupTitle = "LaCatchupTitle";
    public const string TEmpty = "LaTranscriptEmpty";
    public const string TJumpLatest = "LaJumpLatest";
    public const string TOnlyNow = "LaTranscriptOnlyNow";

    public const string CChecklistTitle = "LaChecklistTitle";
    public const string CChecklistProgress = "LaChecklistProgress";
    public const string CGuestTitle = "LaGuestTitle";
    public const string CGuestNew = "LaGuestNew";
    public const string CGuestOrders = "LaGuestOrders";
    public const string CGuestReservation = "LaGuestReservation";
    public const string CGuestCallback = "LaGuestCallback";
    public const string TopicUnknownKey = "LaTopicUnknown";

    public const string AnchorCallQuality = "call.quality";
    public const string AnchorCallQualitySheet = "call.qualitySheet";
    public const string AnchorCallQuickToggles = "call.quickToggles";
    public const string AnchorCallToggleNoise = "call-toggle-noise";
    public const string AnchorCallToggleTranscript = "call-toggle-transcript";
    public const string AnchorCallToggleCoach = "call-toggle-coach";
    public const string AnchorCallCaptureState = "call-capture-state";
    public const string AnchorCallLiveTranscript = "call.liveTranscript";
    public const string AnchorTranscriptPartial = "transcript-partial";
    public const string AnchorTranscriptCatchup = "transcript-catchup";
    public const string AnchorTranscriptJumpLatest = "transcript-jump-latest";
    public const string AnchorCallCoachChecklist = "call.coachChecklist";
    public const string AnchorCoachGuestCard = "coach-guest-card";
    public const string AnchorCoachPaused = "coach-paused";

    /// <summary>Platforms on which the noise chip is never on.</summary>
    public static readonly IReadOnlySet<PhoneLiveAssistPlatform> NoiseNotOn = new HashSet<PhoneLiveAssistPlatform>
    {
        PhoneLiveAssistPlatform.Windows,
        PhoneLiveAssistPlatform.Extension,
    };

    /// <summary>Speakers whose partial lines are shown.</summary>
    public static readonly IReadOnlyList<string> PartialSpeakers = ["guest"];

    /// <summary>Frames that feed the transcript.</summary>
    public static readonly IReadOnlyList<string> TranscriptFrames = ["coach.transcript", "coach.partial", "coach.catchup"];

    /// <summary>Frames that feed the coach.</summary>
    public static readonly IReadOnlyList<string> CoachFrames = ["coach.call-start", "coach.hints", "coach.nudges", "coach.collection", "coach.guest-card", "coach.paused", "coach.call-end"];

    /// <summary>Capture error code -> i18n key.</summary>
    public static readonly IReadOnlyDictionary<string, string> CaptureErrors = new Dictionary<string, string>
    {
        ["law"] = "LaErrLaw",
        ["ai_budget"] = "LaErrBudget",
        ["no_right"] = "LaErrNoRight",
        ["forbidden"] = "LaErrNoRight",
        ["no_call"] = "LaErrNoCall",
        ["call_not_found"] = "LaErrNoCall",
        ["firmware"] = "LaErrFirmware",
        ["no_extension"] = "LaErrNoRight",
        ["coach_disabled"] = "LaErrNoRight",
        ["capture_unavailable"] = "LaErrFailed",
    };

    /// <summary>Pause reason -> i18n key.</summary>
    public static readonly IReadOnlyDictionary<string, string> Paused = new Dictionary<string, string>
    {
        ["ai_budget"] = "LaPausedBudget",
    };

    /// <summary>Call topic -> i18n key.</summary>
    public static readonly IReadOnlyDictionary<string, string> Topics = new Dictionary<string, string>
    {
        ["order"] = "LaTopicOrder",
        ["reservation"] = "LaTopicReservation",
        ["complaint"] = "LaTopicComplaint",
        ["question"] = "LaTopicQuestion",
    };

    /// <summary>Call topic -> its checklist nudges (id, i18n key).</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<(string Id, string Key)>> Nudges = new Dictionary<string, IReadOnlyList<(string Id, string Key)>>
    {
        ["order"] =
        [
            ("order.address", "LaNudgeOrderAddress"),
            ("order.time", "LaNudgeOrderTime"),
            ("order.phone", "LaNudgeOrderPhone"),
            ("order.upsell", "LaNudgeOrderUpsell"),
            ("order.total", "LaNudgeOrderTotal"),
        ],
        ["reservation"] =
        [
            ("reservation.date", "LaNudgeResDate"),
            ("reservation.time", "LaNudgeResTime"),
            ("reservation.guests", "LaNudgeResGuests"),
            ("reservation.name", "LaNudgeResName"),
            ("reservation.phone", "LaNudgeResPhone"),
        ],
        ["complaint"] =
        [
            ("complaint.apology", "LaNudgeComApology"),
            ("complaint.details", "LaNudgeComDetails"),
            ("complaint.escalation", "LaNudgeComEscalation"),
            ("complaint.compensation", "LaNudgeComCompensation"),
        ],
        ["question"] =
        [
            ("question.answered", "LaNudgeQAnswered"),
            ("question.offer", "LaNudgeQOffer"),
        ],
    };

    /// <summary>The i18n key for a capture error code; unknown or missing codes read as a plain failure.</summary>
    public static string CaptureErrorKey(string? code) =>
        code is not null && CaptureErrors.TryGetValue(code, out var key) ? key : "LaErrFailed";

    /// <summary>The i18n key for a pause reason; unknown or missing reasons read as the budget pause.</summary>
    public static string PausedKey(string? reason) =>
        reason is not null && Paused.TryGetValue(reason, out var key) ? key : "LaPausedBudget";

    /// <summary>The worst of the known loss figures, clamped to 0..100; <c>null</c> when neither direction is known.</summary>
    public static double? EffectiveLoss(double? lossIn, double? lossOut, double? concealedPct)
    {
        // Concealment alone does not count as a measurement. Without an inbound or outbound loss
        // figure, the result stays null even when concealedPct is known.
        if (lossIn is null && lossOut is null)
        {
            return null;
        }

        // Max runs only over the present values. The guard above ensures at least one is present,
        // so Max never sees an empty sequence.
        double?[] parts = [lossIn, lossOut, concealedPct];
        // Example: in 2, out null, concealed 7.5 gives 7.5. A negative or over-100 value is pulled
        // back to 0 or 100.
        return Math.Clamp(parts.Where(x => x.HasValue).Select(x => x!.Value).Max(), 0d, 100d);
    }

    /// <summary>A 0..5 quality score from loss, jitter and round-trip time (an E-model estimate scaled from MOS).</summary>
    public static double Score(double lossPct, double? jitterMs, double? rttMs)
    {
        // Round-trip time counts half (one way), jitter counts double, and 40 ms is added.
        // Example: rtt 100, jitter 10 gives delay 50+20+40 = 110. With no rtt, delay is 0 and
        // jitter is ignored entirely.
        var delay = rttMs is { } rtt ? Math.Max(0d, rtt * 0.5 + jitterMs.GetValueOrDefault() * 2d + 40d) : 0d;
        // Delay costs 0.024 per ms, plus a further 0.11 per ms above 177.3. Example: delay 110
        // costs 2.64; delay 200 costs 4.8 + 2.497 = 7.297.
        var delayImpairment = 0.024 * delay + (delay > 177.3 ? 0.11 * (delay - 177.3) : 0d);
        var loss = Math.Clamp(lossPct, 0d, 100d);
        // Loss impairment grows quickly and then flattens, approaching 95 as loss approaches 100.
        // Example: 5% loss costs 95*5/25 = 19; 20% loss costs 47.5.
        var lossImpairment = 95d * loss / (loss + 20d);
        // R starts at 93.2, and both impairments are subtracted from it. Clamping to 0..100 keeps
        // the cubic below within its intended range.
        var r = Math.Clamp(93.2 - delayImpairment - lossImpairment, 0d, 100d);
        // This maps R to a MOS figure, clamped to 1..4.5, then rescales 4.5 to 5. The score
        // therefore ranges from 1.11 to 5, never down to 0. Example: with no loss and no rtt, R is
        // 93.2, MOS is about 4.41, and the score is about 4.9.
        return Math.Clamp(1d + 0.035 * r + 7e-06 * r * (r - 60d) * (100d - r), 1d, 4.5) / 4.5 * 5d;
    }

    /// <summary>The score as shown: one decimal, halves away from zero.</summary>
    public static double Shown(double score) => Math.Round(score * 10d, MidpointRounding.AwayFromZero) / 10d;

    /// <summary>The best level whose minimum the shown score reaches.</summary>
    public static PhoneLiveAssistQualityLevel Level(double score)
    {
        // The level is taken from the rounded shown value rather than the raw score. A score of
        // 3.95 shows as 4.0, so it reaches a level whose minimum is 4.0 and matches the number on
        // screen.
        var shown = Shown(score);
        // The first level whose minimum is reached wins. Levels must therefore be declared from
        // best to worst, or a lower level would match first.
        foreach (var level in Enum.GetValues<PhoneLiveAssistQualityLevel>())
        {
            if (shown >= PhoneLiveAssistQualityLevels.Min(level))
            {
                return level;
            }
        }

        // Reached only when the shown score falls below every level's minimum.
        return PhoneLiveAssistQualityLevel.Poor;
    }

    /// <summary>The chip states for a platform/entitlement snapshot; transcript and coach share one state.</summary>
    public static PhoneLiveAssistChips Chips(PhoneLiveAssistChipInput i)
    {
        // Noise is on only when the platform allows it, the engine exists, and the user has chosen
        // it. Consent plays no part in it.
        var noise = NoiseNotOn.Contains(i.Platform) || !i.VoiceFxAvailable || !i.VoiceFxUserChoice
            ? PhoneLiveAssistChipState.Hidden
            : PhoneLiveAssistChipState.Available;
        // Rights, the call-assist switch and the law all gate before consent does. Without one of
        // them the chip is Hidden, not Consent, so no consent prompt is offered.
        var assist = !i.CoachRight || !i.CallAssist || !i.LawAllowed
            ? PhoneLiveAssistChipState.Hidden
            : i.Consent ? PhoneLiveAssistChipState.Available : PhoneLiveAssistChipState.Consent;
        return new PhoneLiveAssistChips(noise, assist, assist);
    }

    /// <summary>What a chip change asks of capture: attach when a channel goes on and nothing runs, detach the own capture when no channel stays on.</summary>
    public static PhoneLiveAssistCaptureAction CaptureAction(PhoneLiveAssistCapture capture, PhoneLiveAssistCaptureBy? by, bool transcript, bool coach, PhoneLiveAssistChange change)
    {
        // Turning a channel on attaches only when capture is Off or Failed. Any other capture
        // state is left alone, so a second channel going on does not attach twice.
        if (change is PhoneLiveAssistChange.TranscriptOn or PhoneLiveAssistChange.CoachOn)
        {
            return capture is PhoneLiveAssistCapture.Off or PhoneLiveAssistCapture.Failed
                ? PhoneLiveAssistCaptureAction.Attach
                : PhoneLiveAssistCaptureAction.None;
        }

        // The channel that is changing counts as already off, even if the passed flag still says
        // it is on.
        var transcriptStays = change != PhoneLiveAssistChange.TranscriptOff && transcript;
        var coachStays = change != PhoneLiveAssistChange.CoachOff && coach;
        // Detach only when nothing stays on, capture is On, and it was attached by Own. Capture
        // attached by Point or Board, or with no known source, is never detached here.
        return transcriptStays || coachStays || capture != PhoneLiveAssistCapture.On || by != PhoneLiveAssistCaptureBy.Own
            ? PhoneLiveAssistCaptureAction.None
            : PhoneLiveAssistCaptureAction.Detach;
    }

    /// <summary>The anchor of one quality field.</summary>
    public static string AnchorQualityField(string id) => "quality-field-" + id;

    /// <summary>The anchor of one transcript line.</summary>
    public static string AnchorTranscriptLine(string id) => "transcript-line-" + id;

    /// <summary>The anchor of one checklist item.</summary>
    public static string AnchorChecklistItem(string id) => "checklist-item-" + id;
}
