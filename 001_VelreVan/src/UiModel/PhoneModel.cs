/*
 * Maps the phone call-translation and phone UI enums to stable string ids, localization keys,
 * button styles, progress flags and tap actions, and holds the string and numeric constants that
 * go with them. Each group of enum values gets a static class of extension methods built as
 * exhaustive switch expressions. `Id` turns a value into its wire string, and the matching `Of`
 * parses it back. For every value listed here, `Of(v.Id())` returns `v`. Unlisted values make
 * every switch throw `ArgumentOutOfRangeException`, while `Of` returns null for a null or unknown
 * string, so parsing never throws.
 */
using System;
using System.Collections.Generic;
namespace VelreVan.UiModel;

 public static class PhoneTranslateReasons
{
    /// <summary>
    /// Writes each reason as a lower snake_case id. The switch arms and the `Of` below must be
    /// edited together, or a value would stop round-tripping.
    /// </summary>
    public static string Id(this PhoneTranslateReason v) => v switch
{
        PhoneTranslateReason.Cloud => "cloud",
        PhoneTranslateReason.PolicyOff => "policy_off",
        PhoneTranslateReason.NoExtension => "no_extension",
        PhoneTranslateReason.Role => "role",
        PhoneTranslateReason.Person => "person",
        PhoneTranslateReason.SharedEdge => "shared_edge",
        PhoneTranslateReason.TrunkOff => "trunk_off",
        PhoneTranslateReason.SameLang => "same_lang",
        PhoneTranslateReason.Firmware => "firmware",
        PhoneTranslateReason.NoBalance => "no_balance",
        PhoneTranslateReason.CapReached => "cap_reached",
        PhoneTranslateReason.NoCall => "no_call",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// String switch matching is exact and case-sensitive, so "Cloud" or " cloud" returns null just
    /// like a null id does.
    /// </summary>
    public static PhoneTranslateReason? Of(string? id) => id switch
       {
           "cloud" => PhoneTranslateReason.Cloud,
           "policy_off" => PhoneTranslateReason.PolicyOff,
           "no_extension" => PhoneTranslateReason.NoExtension,
           "role" => PhoneTranslateReason.Role,
           "person" => PhoneTranslateReason.Person,
           "shared_edge" => PhoneTranslateReason.SharedEdge,
           "trunk_off" => PhoneTranslateReason.TrunkOff,
           "same_lang" => PhoneTranslateReason.SameLang,
           "firmware" => PhoneTranslateReason.Firmware,
           "no_balance" => PhoneTranslateReason.NoBalance,
           "cap_reached" => PhoneTranslateReason.CapReached,
           "no_call" => PhoneTranslateReason.NoCall,
           _ => null
       };
    /// <summary>
    /// The first eight reasons map to Hide and the last four to Explain. `LabelKey` returns a key
    /// exactly for the Explain reasons, so a caller that sees Explain always gets a non-null key
    /// from `LabelKey`.
    /// </summary>
    public static PhoneTranslateShow Show(this PhoneTranslateReason v) => v switch
{
        PhoneTranslateReason.Cloud => PhoneTranslateShow.Hide,
        PhoneTranslateReason.PolicyOff => PhoneTranslateShow.Hide,
        PhoneTranslateReason.NoExtension => PhoneTranslateShow.Hide,
        PhoneTranslateReason.Role => PhoneTranslateShow.Hide,
        PhoneTranslateReason.Person => PhoneTranslateShow.Hide,
        PhoneTranslateReason.SharedEdge => PhoneTranslateShow.Hide,
        PhoneTranslateReason.TrunkOff => PhoneTranslateShow.Hide,
        PhoneTranslateReason.SameLang => PhoneTranslateShow.Hide,
        PhoneTranslateReason.Firmware => PhoneTranslateShow.Explain,
        PhoneTranslateReason.NoBalance => PhoneTranslateShow.Explain,
        PhoneTranslateReason.CapReached => PhoneTranslateShow.Explain,
        PhoneTranslateReason.NoCall => PhoneTranslateShow.Explain,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Null means there is no text to show, which matches the Hide reasons above. Firmware uses
    /// "CtrUnavailable" while the other three use "CtrWhy..." keys, and "CtrWhyNoCall" is also the
    /// key that `PhoneTranslateModel.Errors` gives for the "no_call" error code.
    /// </summary>
    public static string? LabelKey(this PhoneTranslateReason v) => v switch
{
        PhoneTranslateReason.Cloud => (string?)null,
        PhoneTranslateReason.PolicyOff => (string?)null,
        PhoneTranslateReason.NoExtension => (string?)null,
        PhoneTranslateReason.Role => (string?)null,
        PhoneTranslateReason.Person => (string?)null,
        PhoneTranslateReason.SharedEdge => (string?)null,
        PhoneTranslateReason.TrunkOff => (string?)null,
        PhoneTranslateReason.SameLang => (string?)null,
        PhoneTranslateReason.Firmware => "CtrUnavailable",
        PhoneTranslateReason.NoBalance => "CtrWhyNoBalance",
        PhoneTranslateReason.CapReached => "CtrWhyCapReached",
        PhoneTranslateReason.NoCall => "CtrWhyNoCall",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}
 public static class PhoneTranslateStates
{
    /// <summary>
    /// The ids are plain lowercase words that match the enum names one for one.
    /// </summary>
    public static string Id(this PhoneTranslateState v) => v switch
{
        PhoneTranslateState.Off => "off",
        PhoneTranslateState.Starting => "starting",
        PhoneTranslateState.Live => "live",
        PhoneTranslateState.Stopping => "stopping",
        PhoneTranslateState.Error => "error",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Returns null for unknown or null input. Callers have to pick their own state when that
    /// happens.
    /// </summary>
    public static PhoneTranslateState? Of(string? id) => id switch
       {
           "off" => PhoneTranslateState.Off,
           "starting" => PhoneTranslateState.Starting,
           "live" => PhoneTranslateState.Live,
           "stopping" => PhoneTranslateState.Stopping,
           "error" => PhoneTranslateState.Error,
           _ => null
       };
    /// <summary>
    /// Starting maps to the "CtrStateConnecting" key, so the label key does not follow the id
    /// "starting".
    /// </summary>
    public static string LabelKey(this PhoneTranslateState v) => v switch
{
        PhoneTranslateState.Off => "CtrStateOff",
        PhoneTranslateState.Starting => "CtrStateConnecting",
        PhoneTranslateState.Live => "CtrStateLive",
        PhoneTranslateState.Stopping => "CtrStateStopping",
        PhoneTranslateState.Error => "CtrStateError",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Off and Stopping have no line text and return null. Starting, Live and Error each have their
    /// own key.
    /// </summary>
    public static string? LineKey(this PhoneTranslateState v) => v switch
{
        PhoneTranslateState.Off => (string?)null,
        PhoneTranslateState.Starting => "CtrLineConnecting",
        PhoneTranslateState.Live => "CtrLine",
        PhoneTranslateState.Stopping => (string?)null,
        PhoneTranslateState.Error => "CtrLineError",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Starting, Live and Stopping count as active. Off and Error do not, so a failed session reads
    /// as inactive even though it is not Off.
    /// </summary>
    public static bool IsActive(this PhoneTranslateState v) => v switch
{
        PhoneTranslateState.Off => false,
        PhoneTranslateState.Starting => true,
        PhoneTranslateState.Live => true,
        PhoneTranslateState.Stopping => true,
        PhoneTranslateState.Error => false,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}
 public static class PhoneTranslateButtons
{
    /// <summary>
    /// Two ids are in-progress forms ("turning_on", "turning_off"), while the other three name an
    /// action a user can take.
    /// </summary>
    public static string Id(this PhoneTranslateButton v) => v switch
{
        PhoneTranslateButton.TurnOn => "turn_on",
        PhoneTranslateButton.TurnOff => "turn_off",
        PhoneTranslateButton.TurningOn => "turning_on",
        PhoneTranslateButton.TurningOff => "turning_off",
        PhoneTranslateButton.Retry => "retry",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Same exact, case-sensitive matching as the other `Of` parsers, returning null for anything
    /// unlisted.
    /// </summary>
    public static PhoneTranslateButton? Of(string? id) => id switch
       {
           "turn_on" => PhoneTranslateButton.TurnOn,
           "turn_off" => PhoneTranslateButton.TurnOff,
           "turning_on" => PhoneTranslateButton.TurningOn,
           "turning_off" => PhoneTranslateButton.TurningOff,
           "retry" => PhoneTranslateButton.Retry,
           _ => null
       };
    public static string LabelKey(this PhoneTranslateButton v) => v switch
{
        PhoneTranslateButton.TurnOn => "CtrTurnOn",
        PhoneTranslateButton.TurnOff => "CtrTurnOff",
        PhoneTranslateButton.TurningOn => "CtrTurningOn",
        PhoneTranslateButton.TurningOff => "CtrTurningOff",
        PhoneTranslateButton.Retry => "CtrRetry",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Each in-progress button shares the style of its matching action: TurningOn is Primary like
    /// TurnOn, and TurningOff is Tonal like TurnOff. Retry is Primary.
    /// </summary>
    public static PhoneTranslateButtonStyle Style(this PhoneTranslateButton v) => v switch
{
        PhoneTranslateButton.TurnOn => PhoneTranslateButtonStyle.Primary,
        PhoneTranslateButton.TurnOff => PhoneTranslateButtonStyle.Tonal,
        PhoneTranslateButton.TurningOn => PhoneTranslateButtonStyle.Primary,
        PhoneTranslateButton.TurningOff => PhoneTranslateButtonStyle.Tonal,
        PhoneTranslateButton.Retry => PhoneTranslateButtonStyle.Primary,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// True only for TurningOn and TurningOff, the same two values whose ids use the "turning_"
    /// prefix.
    /// </summary>
    public static bool Progress(this PhoneTranslateButton v) => v switch
{
        PhoneTranslateButton.TurnOn => false,
        PhoneTranslateButton.TurnOff => false,
        PhoneTranslateButton.TurningOn => true,
        PhoneTranslateButton.TurningOff => true,
        PhoneTranslateButton.Retry => false,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}
 public static class PhoneTranslateSources
{
    /// <summary>
    /// FeatureCode is written "feature-code" with a hyphen, unlike the underscore ids elsewhere in
    /// this file. Any parser of these ids must match the hyphen exactly.
    /// </summary>
    public static string Id(this PhoneTranslateSource v) => v switch
{
        PhoneTranslateSource.App => "app",
        PhoneTranslateSource.FeatureCode => "feature-code",
        PhoneTranslateSource.Trunk => "trunk",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    public static PhoneTranslateSource? Of(string? id) => id switch
       {
           "app" => PhoneTranslateSource.App,
           "feature-code" => PhoneTranslateSource.FeatureCode,
           "trunk" => PhoneTranslateSource.Trunk,
           _ => null
       };
    /// <summary>
    /// Only Trunk has a label key. App and FeatureCode return null, so they add no source label.
    /// </summary>
    public static string? LabelKey(this PhoneTranslateSource v) => v switch
{
        PhoneTranslateSource.App => (string?)null,
        PhoneTranslateSource.FeatureCode => (string?)null,
        PhoneTranslateSource.Trunk => "CtrSourceTrunk",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Mirrors `LabelKey`: only Trunk yields a line key.
    /// </summary>
    public static string? LineKey(this PhoneTranslateSource v) => v switch
{
        PhoneTranslateSource.App => (string?)null,
        PhoneTranslateSource.FeatureCode => (string?)null,
        PhoneTranslateSource.Trunk => "CtrLineTrunk",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}
 public static class PhoneTranslateChipTaps
{
    /// <summary>
    /// The ids "on", "off" and "retry" can also appear as button or state words. This parser is
    /// separate, so the same string means a chip tap only when passed here.
    /// </summary>
    public static string Id(this PhoneTranslateChipTap v) => v switch
{
        PhoneTranslateChipTap.None => "none",
        PhoneTranslateChipTap.Sheet => "sheet",
        PhoneTranslateChipTap.On => "on",
        PhoneTranslateChipTap.Off => "off",
        PhoneTranslateChipTap.Retry => "retry",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    public static PhoneTranslateChipTap? Of(string? id) => id switch
       {
           "none" => PhoneTranslateChipTap.None,
           "sheet" => PhoneTranslateChipTap.Sheet,
           "on" => PhoneTranslateChipTap.On,
           "off" => PhoneTranslateChipTap.Off,
           "retry" => PhoneTranslateChipTap.Retry,
           _ => null
       };
}
 public static class PhoneTranslateChipStates
{
    /// <summary>
    /// Eight chip states, each written as its lowercase name.
    /// </summary>
    public static string Id(this PhoneTranslateChipState v) => v switch
{
        PhoneTranslateChipState.Hidden => "hidden",
        PhoneTranslateChipState.Unavailable => "unavailable",
        PhoneTranslateChipState.Ready => "ready",
        PhoneTranslateChipState.Detecting => "detecting",
        PhoneTranslateChipState.Connecting => "connecting",
        PhoneTranslateChipState.Live => "live",
        PhoneTranslateChipState.Stopping => "stopping",
        PhoneTranslateChipState.Error => "error",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    public static PhoneTranslateChipState? Of(string? id) => id switch
       {
           "hidden" => PhoneTranslateChipState.Hidden,
           "unavailable" => PhoneTranslateChipState.Unavailable,
           "ready" => PhoneTranslateChipState.Ready,
           "detecting" => PhoneTranslateChipState.Detecting,
           "connecting" => PhoneTranslateChipState.Connecting,
           "live" => PhoneTranslateChipState.Live,
           "stopping" => PhoneTranslateChipState.Stopping,
           "error" => PhoneTranslateChipState.Error,
           _ => null
       };
    /// <summary>
    /// Hidden, Live and Error have no visible chip label. Unavailable and Ready share "CtrChip",
    /// and Stopping reuses the same "CtrStateStopping" key that `PhoneTranslateStates.LabelKey`
    /// uses.
    /// </summary>
    public static string? LabelKey(this PhoneTranslateChipState v) => v switch
{
        PhoneTranslateChipState.Hidden => (string?)null,
        PhoneTranslateChipState.Unavailable => "CtrChip",
        PhoneTranslateChipState.Ready => "CtrChip",
        PhoneTranslateChipState.Detecting => "CtrChipDetecting",
        PhoneTranslateChipState.Connecting => "CtrChipConnecting",
        PhoneTranslateChipState.Live => (string?)null,
        PhoneTranslateChipState.Stopping => "CtrStateStopping",
        PhoneTranslateChipState.Error => (string?)null,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Returns a key for every listed state except Hidden. Live and Error therefore still get
    /// accessible text even though `LabelKey` returns null for them. Detecting, Connecting and
    /// Stopping reuse their visible label keys.
    /// </summary>
    public static string? A11yKey(this PhoneTranslateChipState v) => v switch
{
        PhoneTranslateChipState.Hidden => (string?)null,
        PhoneTranslateChipState.Unavailable => "CtrChipA11yOff",
        PhoneTranslateChipState.Ready => "CtrChipA11yOff",
        PhoneTranslateChipState.Detecting => "CtrChipDetecting",
        PhoneTranslateChipState.Connecting => "CtrChipConnecting",
        PhoneTranslateChipState.Live => "CtrChipA11yLive",
        PhoneTranslateChipState.Stopping => "CtrStateStopping",
        PhoneTranslateChipState.Error => "CtrChipA11yError",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// True for Detecting, Connecting and Stopping, the three transitional chip states.
    /// </summary>
    public static bool Progress(this PhoneTranslateChipState v) => v switch
{
        PhoneTranslateChipState.Hidden => false,
        PhoneTranslateChipState.Unavailable => false,
        PhoneTranslateChipState.Ready => false,
        PhoneTranslateChipState.Detecting => true,
        PhoneTranslateChipState.Connecting => true,
        PhoneTranslateChipState.Live => false,
        PhoneTranslateChipState.Stopping => true,
        PhoneTranslateChipState.Error => false,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Maps each chip state to what a tap does. Hidden and Stopping do nothing, Unavailable opens
    /// the sheet, Ready turns on, Error retries, and Detecting, Connecting and Live all turn off.
    /// For example, tapping while Connecting yields Off, so a tap mid-connect stops rather than
    /// waits.
    /// </summary>
    public static PhoneTranslateChipTap Tap(this PhoneTranslateChipState v) => v switch
{
        PhoneTranslateChipState.Hidden => PhoneTranslateChipTap.None,
        PhoneTranslateChipState.Unavailable => PhoneTranslateChipTap.Sheet,
        PhoneTranslateChipState.Ready => PhoneTranslateChipTap.On,
        PhoneTranslateChipState.Detecting => PhoneTranslateChipTap.Off,
        PhoneTranslateChipState.Connecting => PhoneTranslateChipTap.Off,
        PhoneTranslateChipState.Live => PhoneTranslateChipTap.Off,
        PhoneTranslateChipState.Stopping => PhoneTranslateChipTap.None,
        PhoneTranslateChipState.Error => PhoneTranslateChipTap.Retry,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Unlike the switches above, this is a plain comparison and never throws. Any value other than
    /// Hidden, including one outside the listed states, counts as visible.
    /// </summary>
    public static bool IsVisible(this PhoneTranslateChipState v) => v != PhoneTranslateChipState.Hidden;
}
public static class PhoneTranslateHintSources
{
    public static string Id(this PhoneTranslateHintSource v) => v switch
{
        PhoneTranslateHintSource.Number => "number",
        PhoneTranslateHintSource.Trunk => "trunk",
        PhoneTranslateHintSource.Country => "country",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    public static PhoneTranslateHintSource? Of(string? id) => id switch
       {
           "number" => PhoneTranslateHintSource.Number,
           "trunk" => PhoneTranslateHintSource.Trunk,
           "country" => PhoneTranslateHintSource.Country,
           _ => null
       };
    /// <summary>
    /// Number and Trunk hints return true and Country returns false.
    /// </summary>
    public static bool GuestLang(this PhoneTranslateHintSource v) => v switch
{
        PhoneTranslateHintSource.Number => true,
        PhoneTranslateHintSource.Trunk => true,
        PhoneTranslateHintSource.Country => false,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}
public static class PhoneTranslatePrerollStates
{
    public static string Id(this PhoneTranslatePrerollState v) => v switch
{
        PhoneTranslatePrerollState.Pending => "pending",
        PhoneTranslatePrerollState.Done => "done",
        PhoneTranslatePrerollState.None => "none",
        PhoneTranslatePrerollState.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    public static PhoneTranslatePrerollState? Of(string? id) => id switch
       {
           "pending" => PhoneTranslatePrerollState.Pending,
           "done" => PhoneTranslatePrerollState.Done,
           "none" => PhoneTranslatePrerollState.None,
           "failed" => PhoneTranslatePrerollState.Failed,
           _ => null
       };
    /// <summary>
    /// Only Pending gives a chip state (Detecting). Done, None and Failed all return null, so a
    /// caller cannot tell those three apart from this result alone.
    /// </summary>
    public static PhoneTranslateChipState? Chip(this PhoneTranslatePrerollState v) => v switch
{
        PhoneTranslatePrerollState.Pending => PhoneTranslateChipState.Detecting,
        PhoneTranslatePrerollState.Done => (PhoneTranslateChipState?)null,
        PhoneTranslatePrerollState.None => (PhoneTranslateChipState?)null,
        PhoneTranslatePrerollState.Failed => (PhoneTranslateChipState?)null,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}
public static class PhoneTranslateModel
{
    /// <summary>
    /// Holds the same string as `AnchorRoot`. The two are separate constants, so changing one does
    /// not change the other.
    /// </summary>
    public const string Element = "call.translate";

   /// <summary>
   /// A read-only list built from a collection expression. Its order is the order written here.
   /// </summary>
   public static readonly IReadOnlyList<string> Clouds = ["aws", "yc"];

   /// <summary>
   /// Three names in a fixed order. This file does not use them itself.
   /// </summary>
   public static readonly IReadOnlyList<string> DefaultMyLang =
       ["lastPicked", "server", "uiLocale"];

   public static readonly IReadOnlyList<string> Frames =
       ["translate.state", "translate.detected", "translate.transcript"];

   /// <summary>
   /// Maps error codes to localization keys. Lookups use the default string comparer, so codes must
   /// match exactly, case included. Two codes map to "CtrFailed", which is also the fallback
   /// `ErrorKey` uses.
   /// </summary>
   public static readonly IReadOnlyDictionary<string, string> Errors =
new Dictionary<string, string>
{
    ["call_ambiguous"] = "CtrWhyAmbiguous",
    ["no_call"] = "CtrWhyNoCall",
    ["translate_token_failed"] = "CtrFailed",
    ["invalid_lang"] = "CtrFailed"
};

   /// <summary>
   /// The null check comes first because `Dictionary.TryGetValue` throws on a null key. For
   /// example, "no_call" gives "CtrWhyNoCall", while null or an unlisted code such as "timeout"
   /// gives "CtrFailed", so the result is never null.
   /// </summary>
   public static string ErrorKey(string? code) =>
       code is not null && Errors.TryGetValue(code, out var key) ? key : "CtrFailed";

   /// <summary>
   /// `AnchorLang(Auto)` builds "translate-lang-auto", the same string as `AnchorLangAuto`.
   /// </summary>
   public const string Auto = "auto";

   public const int RecentMax = 5;

   /// <summary>
   /// The poll and timeout values are plain ints. The "Sec" suffix in their names is the only unit
   /// marker.
   /// </summary>
   public const int PollIdleSec = 10;

   public const int PollUnseenSec = 3;

   public const int PollTransitionSec = 2;

   public const int PollLiveSec = 15;

   public const int PollHiddenSec = 60;

   /// <summary>
   /// At `PollTransitionSec` of 2, this value of 20 spans 10 transition intervals.
   /// </summary>
   public const int TransitionTimeoutSec = 20;

   public const bool CloseSheetOnLive = true;

   public const string AnchorRoot = "call.translate";

   public const string AnchorSheet = "translate-sheet";

   public const string AnchorButton = "translate-button";

   public const string AnchorState = "translate-state";

   public const string AnchorMyLang = "translate-my-lang";

   public const string AnchorGuestLang = "translate-guest-lang";

   public const string AnchorDetected = "translate-detected";

   public const string AnchorPicker = "translate-picker";

   public const string AnchorSearch = "translate-search";

   public const string AnchorLangAuto = "translate-lang-auto";

   /// <summary>
   /// Appends the code as given, with no checks. "en" gives "translate-lang-en", and a null code
   /// gives "translate-lang-" because string concatenation treats null as empty.
   /// </summary>
   public static string AnchorLang(string code) => "translate-lang-" + code;

   public const string AnchorLine = "translate-line";

   public const string AnchorSource = "translate-source";

   public const string AnchorAutoIncoming = "translate-auto-incoming";

   public const string IncomingElement = "call.translateAuto";

   public const string IncomingHeader = "X-Garvora-Translate-Auto";

   /// <summary>
   /// An anchored pattern of 1 to 16 ASCII letters, digits or hyphens. For example, "pt-BR"
   /// matches, while "zh_Hans" fails on the underscore and a 17-character string fails on length.
   /// </summary>
   public const string IncomingPattern = "^[A-Za-z0-9-]{1,16}$";

   public const string IncomingLabelKey = "CtrIncomingLang";

   public const string IncomingAutoLabelKey = "CtrIncomingAuto";

   /// <summary>
   /// Holds the same string as `AnchorTranslateChip`, as separate constants.
   /// </summary>
   public const string ChipElement = "call.translateChip";

   public const string ChipRow = "call.quickToggles";

   public const string ChipAfter = "call-toggle-coach";

   /// <summary>
   /// Holds the same string as `AnchorCallToggleTranslate`, also as separate constants.
   /// </summary>
   public const string ChipAnchor = "call-toggle-translate";

   public const string ChipHotkey = "Ctrl+Shift+T";

   public const string ChipHotkeyHintKey = "CtrChipHotkey";

   public const string HintLabelKey = "CtrChipHint";

   public const string HintA11yKey = "CtrChipA11yHint";

   public const string AnchorTranslateChip = "call.translateChip";

   public const string AnchorCallToggleTranslate = "call-toggle-translate";

   public const string PrerollTextKey = "CtrPrerollText";

   public const string PrerollOriginalKey = "CtrPrerollOriginal";

   public const string AnchorPrerollText = "translate-preroll-text";

   /// <summary>
   /// A plain count with no checks here. `AnchorSuggest` builds one anchor per language code.
   /// </summary>
   public const int SuggestMax = 3;

   public const string SuggestTitleKey = "CtrSuggestTitle";

   public const string SuggestA11yKey = "CtrSuggestA11y";

   /// <summary>
   /// Builds the anchor the same way as `AnchorLang`, so "de" gives "translate-suggest-de" and null
   /// gives "translate-suggest-".
   /// </summary>
   public static string AnchorSuggest(string code) => "translate-suggest-" + code;
}
 public static class PhoneTabs
{
    /// <summary>
    /// Tab ids are the lowercase tab names.
    /// </summary>
    public static string Id(this PhoneTab v) => v switch
{
        PhoneTab.Home => "home",
        PhoneTab.Dial => "dial",
        PhoneTab.Calls => "calls",
        PhoneTab.Contacts => "contacts",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Returns null for unknown ids, so callers can fall back to `Default`.
    /// </summary>
    public static PhoneTab? Of(string? id) => id switch
       {
           "home" => PhoneTab.Home,
           "dial" => PhoneTab.Dial,
           "calls" => PhoneTab.Calls,
           "contacts" => PhoneTab.Contacts,
           _ => null
       };
    public static string LabelKey(this PhoneTab v) => v switch
{
        PhoneTab.Home => "TabHome",
        PhoneTab.Dial => "TabDial",
        PhoneTab.Calls => "TabCalls",
        PhoneTab.Contacts => "TabContacts",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

   /// <summary>
   /// `Enum.GetValues` returns the enum's defined members sorted by underlying value, not in
   /// declaration order. The resulting array is exposed through the read-only list interface.
   /// </summary>
   public static readonly IReadOnlyList<PhoneTab> All = Enum.GetValues<PhoneTab>();

   /// <summary>
   /// A const, so `Of(id) ?? Default` falls back to Home for an unknown or null id.
   /// </summary>
   public const PhoneTab Default = PhoneTab.Home;
}
public static class PhoneUiPresets
{
    /// <summary>
    /// The three presets are written as lowercase words.
    /// </summary>
    public static string Id(this PhoneUiPreset v) => v switch
{
        PhoneUiPreset.Simple => "simple",
        PhoneUiPreset.Normal => "normal",
        PhoneUiPreset.All => "all",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    public static PhoneUiPreset? Of(string? id) => id switch
       {
           "simple" => PhoneUiPreset.Simple,
           "normal" => PhoneUiPreset.Normal,
           "all" => PhoneUiPreset.All,
           _ => null
       };
    public static string LabelKey(this PhoneUiPreset v) => v switch
{
        PhoneUiPreset.Simple => "PresetSimple",
        PhoneUiPreset.Normal => "PresetNormal",
        PhoneUiPreset.All => "PresetAll",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Each preset has its own hint key, named after its label key with "Hint" added.
    /// </summary>
    public static string HintKey(this PhoneUiPreset v) => v switch
{
        PhoneUiPreset.Simple => "PresetSimpleHint",
        PhoneUiPreset.Normal => "PresetNormalHint",
        PhoneUiPreset.All => "PresetAllHint",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
    /// <summary>
    /// Each preset has its own first-run key, named after the preset.
    /// </summary>
    public static string FirstRunKey(this PhoneUiPreset v) => v switch
{
        PhoneUiPreset.Simple => "FirstRunSimple",
        PhoneUiPreset.Normal => "FirstRunNormal",
        PhoneUiPreset.All => "FirstRunAll",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

   /// <summary>
   /// Pairs with `Of`: `Of("expert")` returns null, so `Of("expert") ?? Fallback` yields Simple.
   /// </summary>
   public const PhoneUiPreset Fallback = PhoneUiPreset.Simple;
}
