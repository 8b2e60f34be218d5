namespace VelreVan.UiModel;

/// <summary>The independently toggleable live-assist features.</summary>
public enum PhoneLiveAssistToggle
{
    /// <summary>The noise-suppression toggle.</summary>
    Noise,
    /// <summary>The live transcript toggle.</summary>
    Transcript,
    /// <summary>The live coach toggle.</summary>
    Coach,
}

/// <summary>Extension members for <see cref="PhoneLiveAssistToggle"/>.</summary>
public static class PhoneLiveAssistToggles
{
    /// <summary>Stable id (`"noise"` / `"transcript"` / `"coach"`).</summary>
    public static string Id(this PhoneLiveAssistToggle v) => v switch
    {
        PhoneLiveAssistToggle.Noise => "noise",
        PhoneLiveAssistToggle.Transcript => "transcript",
        PhoneLiveAssistToggle.Coach => "coach",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The i18n key for the toggle's chip label.</summary>
    public static string LabelKey(this PhoneLiveAssistToggle v) => v switch
    {
        PhoneLiveAssistToggle.Noise => "LaChipNoise",
        PhoneLiveAssistToggle.Transcript => "LaChipTranscript",
        PhoneLiveAssistToggle.Coach => "LaChipCoach",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The chip's anchor id.</summary>
    public static string Anchor(this PhoneLiveAssistToggle v) => v switch
    {
        PhoneLiveAssistToggle.Noise => "call-toggle-noise",
        PhoneLiveAssistToggle.Transcript => "call-toggle-transcript",
        PhoneLiveAssistToggle.Coach => "call-toggle-coach",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>How a toggle's on/off state is remembered.</summary>
    public static PhoneLiveAssistRemember Remember(this PhoneLiveAssistToggle v) => v switch
    {
        PhoneLiveAssistToggle.Noise => PhoneLiveAssistRemember.None,
        PhoneLiveAssistToggle.Transcript => PhoneLiveAssistRemember.Device,
        PhoneLiveAssistToggle.Coach => PhoneLiveAssistRemember.ViewMode,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Whether the toggle takes part in the attachment.</summary>
    public static bool Attach(this PhoneLiveAssistToggle v) => v switch
    {
        PhoneLiveAssistToggle.Noise => false,
        PhoneLiveAssistToggle.Transcript => true,
        PhoneLiveAssistToggle.Coach => true,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}

/// <summary>A call-quality level.</summary>
public enum PhoneLiveAssistQualityLevel
{
    /// <summary>Score &gt;= 4: 3 bars, success tone, not a problem state.</summary>
    Excellent,
    /// <summary>Score &gt;= 2.5 and below excellent: 2 bars, warning tone, not a problem state.</summary>
    Good,
    /// <summary>Score below 2.5: 1 bar, danger tone, a problem state.</summary>
    Poor,
}

/// <summary>Extension members for <see cref="PhoneLiveAssistQualityLevel"/>.</summary>
public static class PhoneLiveAssistQualityLevels
{
    /// <summary>Stable id (`"excellent"` / `"good"` / `"poor"`).</summary>
    public static string Id(this PhoneLiveAssistQualityLevel v) => v switch
    {
        PhoneLiveAssistQualityLevel.Excellent => "excellent",
        PhoneLiveAssistQualityLevel.Good => "good",
        PhoneLiveAssistQualityLevel.Poor => "poor",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The inclusive lower score threshold of this level's band.</summary>
    public static double Min(this PhoneLiveAssistQualityLevel v) => v switch
    {
        PhoneLiveAssistQualityLevel.Excellent => 4.0,
        PhoneLiveAssistQualityLevel.Good => 2.5,
        PhoneLiveAssistQualityLevel.Poor => 0.0,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The i18n key for the level's label.</summary>
    public static string LabelKey(this PhoneLiveAssistQualityLevel v) => v switch
    {
        PhoneLiveAssistQualityLevel.Excellent => "CqExcellent",
        PhoneLiveAssistQualityLevel.Good => "CqGood",
        PhoneLiveAssistQualityLevel.Poor => "CqPoor",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The status tone this level uses.</summary>
    public static string Tone(this PhoneLiveAssistQualityLevel v) => v switch
    {
        PhoneLiveAssistQualityLevel.Excellent => "success",
        PhoneLiveAssistQualityLevel.Good => "warning",
        PhoneLiveAssistQualityLevel.Poor => "danger",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>
    /// How many of the 3 signal bars this level fills (Excellent=3, Good=2, Poor=1).
    /// </summary>
    public static int Bars(this PhoneLiveAssistQualityLevel v) => v switch
    {
        PhoneLiveAssistQualityLevel.Excellent => 3,
        PhoneLiveAssistQualityLevel.Good => 2,
        PhoneLiveAssistQualityLevel.Poor => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Whether this level is a problem state.</summary>
    public static bool Problem(this PhoneLiveAssistQualityLevel v) => v switch
    {
        PhoneLiveAssistQualityLevel.Excellent => false,
        PhoneLiveAssistQualityLevel.Good => false,
        PhoneLiveAssistQualityLevel.Poor => true,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}

/// <summary>A field of the live call-quality readout.</summary>
public enum PhoneLiveAssistQualityField
{
    /// <summary>
    /// Declaration order is the order callers get when they enumerate the values, and the numeric
    /// values follow it, starting at Score as 0. Reordering or inserting members therefore shifts
    /// those numbers. Anything that stores or sends the numeric value instead of Id() would then
    /// read the wrong field. Id(), LabelKey() and Unit() each map every member by hand, so a new
    /// member needs an arm in all three. The compiler does not enforce this: a missing arm falls
    /// through to the discard branch, which throws ArgumentOutOfRangeException at run time instead
    /// of failing to build. Anchor() is built from Id(), for example Jitter gives
    /// "quality-field-jitter", so renaming an id also changes the anchor. The ids are camelCase,
    /// such as "lossIn", while the enum names are PascalCase; changing that casing changes both the
    /// stable id and the anchor. Label keys use two prefixes: LossIn, LossOut and Jitter use Cq,
    /// and the rest use LaQf. Both sets of keys must exist in the text resources.
    /// </summary>
    Score, LossIn, LossOut, Jitter, Rtt, Concealed, Codec,
    /// <summary>
    /// Route and Encryption report unit names of their own, "route" and "encryption", rather than
    /// "text". A renderer that switches on Unit() therefore needs separate cases for them. Any such
    /// value it does not handle will not be formatted as a known unit. For Route, the value shown
    /// presumably comes from PhoneLiveAssistRoute, whose ids and MediaPath label keys are defined
    /// below. Codec is the only field whose unit is plain "text". LossIn, LossOut and Concealed are
    /// all percentages ("pct"); Jitter and Rtt are milliseconds ("ms"); and both bitrates are in
    /// kbps.
    /// </summary>
    BitrateIn, BitrateOut, Route, Encryption,
}

/// <summary>Extension members for <see cref="PhoneLiveAssistQualityField"/>.</summary>
public static class PhoneLiveAssistQualityFields
{
    /// <summary>
    /// Stable id, also the suffix of the field's anchor (`quality-field-<id>`).
    /// </summary>
    public static string Id(this PhoneLiveAssistQualityField v) => v switch
    {
        PhoneLiveAssistQualityField.Score => "score",
        PhoneLiveAssistQualityField.LossIn => "lossIn",
        PhoneLiveAssistQualityField.LossOut => "lossOut",
        PhoneLiveAssistQualityField.Jitter => "jitter",
        PhoneLiveAssistQualityField.Rtt => "rtt",
        PhoneLiveAssistQualityField.Concealed => "concealed",
        PhoneLiveAssistQualityField.Codec => "codec",
        PhoneLiveAssistQualityField.BitrateIn => "bitrateIn",
        PhoneLiveAssistQualityField.BitrateOut => "bitrateOut",
        PhoneLiveAssistQualityField.Route => "route",
        PhoneLiveAssistQualityField.Encryption => "encryption",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The i18n key for the field's label.</summary>
    public static string LabelKey(this PhoneLiveAssistQualityField v) => v switch
    {
        PhoneLiveAssistQualityField.Score => "LaQfScore",
        PhoneLiveAssistQualityField.LossIn => "CqLossIn",
        PhoneLiveAssistQualityField.LossOut => "CqLossOut",
        PhoneLiveAssistQualityField.Jitter => "CqJitter",
        PhoneLiveAssistQualityField.Rtt => "LaQfRtt",
        PhoneLiveAssistQualityField.Concealed => "LaQfConcealed",
        PhoneLiveAssistQualityField.Codec => "LaQfCodec",
        PhoneLiveAssistQualityField.BitrateIn => "LaQfBitrateIn",
        PhoneLiveAssistQualityField.BitrateOut => "LaQfBitrateOut",
        PhoneLiveAssistQualityField.Route => "LaQfRoute",
        PhoneLiveAssistQualityField.Encryption => "LaQfEncryption",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The field's unit (`score|pct|ms|kbps|text|route|encryption`).</summary>
    public static string Unit(this PhoneLiveAssistQualityField v) => v switch
    {
        PhoneLiveAssistQualityField.Score => "score",
        PhoneLiveAssistQualityField.LossIn => "pct",
        PhoneLiveAssistQualityField.LossOut => "pct",
        PhoneLiveAssistQualityField.Jitter => "ms",
        PhoneLiveAssistQualityField.Rtt => "ms",
        PhoneLiveAssistQualityField.Concealed => "pct",
        PhoneLiveAssistQualityField.Codec => "text",
        PhoneLiveAssistQualityField.BitrateIn => "kbps",
        PhoneLiveAssistQualityField.BitrateOut => "kbps",
        PhoneLiveAssistQualityField.Route => "route",
        PhoneLiveAssistQualityField.Encryption => "encryption",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The field's anchor id.</summary>
    public static string Anchor(this PhoneLiveAssistQualityField v) => "quality-field-" + v.Id();
}

/// <summary>The media route of a call.</summary>
public enum PhoneLiveAssistRoute
{
    /// <summary>Media flows directly.</summary>
    Direct,
    /// <summary>Media relayed over TURN-UDP.</summary>
    TurnUdp,
    /// <summary>Media relayed over TURN-TCP.</summary>
    TurnTcp,
    /// <summary>Media relayed over TURN-TLS.</summary>
    TurnTls,
    /// <summary>The route cannot be named.</summary>
    Unknown,
}

/// <summary>Extension members for <see cref="PhoneLiveAssistRoute"/>.</summary>
public static class PhoneLiveAssistRoutes
{
    /// <summary>The route id (`direct|turnUdp|turnTcp|turnTls|unknown`).</summary>
    public static string Id(this PhoneLiveAssistRoute v) => v switch
    {
        PhoneLiveAssistRoute.Direct => "direct",
        PhoneLiveAssistRoute.TurnUdp => "turnUdp",
        PhoneLiveAssistRoute.TurnTcp => "turnTcp",
        PhoneLiveAssistRoute.TurnTls => "turnTls",
        PhoneLiveAssistRoute.Unknown => "unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The i18n key for the route's label (`MediaPath*`).</summary>
    public static string LabelKey(this PhoneLiveAssistRoute v) => v switch
    {
        PhoneLiveAssistRoute.Direct => "MediaPathDirect",
        PhoneLiveAssistRoute.TurnUdp => "MediaPathTurnUdp",
        PhoneLiveAssistRoute.TurnTcp => "MediaPathTurnTcp",
        PhoneLiveAssistRoute.TurnTls => "MediaPathTurnTls",
        PhoneLiveAssistRoute.Unknown => "MediaPathUnknown",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}

/// <summary>The state of the transcript capture.</summary>
public enum PhoneLiveAssistCapture
{
    /// <summary>
    /// Only Attaching has its own label key, "LaAttaching". LabelKey() returns null for Off, On and
    /// Failed, so callers must be ready for null and decide what those states show. Failed in
    /// particular has no text key here at all. As with the other enums, a new state needs an arm in
    /// both Id() and LabelKey(). Without one, the discard branch throws ArgumentOutOfRangeException
    /// at run time. The ids are plain lowercase, "off", "attaching", "on" and "failed". Reordering
    /// the members changes their numeric values but not these ids, so anything stored or sent
    /// should use Id(). Whether a capture actually runs depends on the Transcript toggle; it is one
    /// of the two toggles whose Attach() returns true, the other being Coach. Noise never attaches.
    /// Its Remember() value is None, while Transcript's is Device and Coach's is ViewMode.
    /// </summary>
    Off, Attaching, On, Failed,
}

/// <summary>Extension members for <see cref="PhoneLiveAssistCapture"/>.</summary>
public static class PhoneLiveAssistCaptures
{
    /// <summary>Stable id (`off` / `attaching` / `on` / `failed`).</summary>
    public static string Id(this PhoneLiveAssistCapture v) => v switch
    {
        PhoneLiveAssistCapture.Off => "off",
        PhoneLiveAssistCapture.Attaching => "attaching",
        PhoneLiveAssistCapture.On => "on",
        PhoneLiveAssistCapture.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>
    /// The i18n key, or `null` when the state has no label of its own; only
    /// <see cref="PhoneLiveAssistCapture.Attaching"/> has one.
    /// </summary>
    public static string? LabelKey(this PhoneLiveAssistCapture v) => v switch
    {
        PhoneLiveAssistCapture.Off => null,
        PhoneLiveAssistCapture.Attaching => "LaAttaching",
        PhoneLiveAssistCapture.On => null,
        PhoneLiveAssistCapture.Failed => null,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}
