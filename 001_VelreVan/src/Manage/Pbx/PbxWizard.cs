using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Static helpers for the setup wizard. They hold no state, so every result depends only on the
/// arguments.
/// </summary>
public static class PbxWizard
{
    // Every rule id this tool mints opens `rt-setup-open-`.
    public const string OpenPrefix = "rt-setup-open-";

    /// <summary>
    /// Folds null and "" into null, so one pattern test rejects both.
    /// </summary>
    internal static string NonEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

    internal static IReadOnlyDictionary<string, string> StringsOf(JsonElement? o)
    {
        var m = new Dictionary<string, string>(StringComparer.Ordinal);

        // A missing element gives an empty map rather than null, so callers can look keys up
        // without a check.
        if (o is not { } v) return m;

        foreach (var p in v.EnumerateObject())
        {
            // Values that are not strings are skipped rather than converted.
            if (p.Value.ValueKind != JsonValueKind.String) continue;
            var s = p.Value.GetString();
            // Empty strings are dropped, so a key holding "" reads as absent.
            if (!string.IsNullOrEmpty(s)) m[p.Name] = s!;
        }

        return m;
    }

    internal static IReadOnlyDictionary<string, PbxWizCheck> ChecksOf(JsonElement? o)
    {
        var m = new Dictionary<string, PbxWizCheck>(StringComparer.Ordinal);

        if (o is not { } v) return m;

        // Null fields are left out of the map. Strings the contract never wrote stay in as
        // Unknown.
        foreach (var p in v.EnumerateObject())
            if (CheckOf(p.Value) is { } c) m[p.Name] = c;

        return m;
    }

    /// <summary>
    /// null for an absent or null field; Unknown for any value the contract
    /// never wrote.
    /// </summary>
    public static PbxWizCheck? CheckOf(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        JsonValueKind.String => v.GetString() switch
        {
            "missing" => PbxWizCheck.Missing,
            "saved" => PbxWizCheck.Saved,
            "applied" => PbxWizCheck.Applied,
            "verified" => PbxWizCheck.Verified,
            "failed" => PbxWizCheck.Failed,
            _ => PbxWizCheck.Unknown,
        },

        _ => PbxWizCheck.Unknown,
    };

    /// <summary>A label key for a check.</summary>
    public static string CheckKey(PbxWizCheck c) => c switch
    {
        PbxWizCheck.Missing => "ssCheckMissing",
        PbxWizCheck.Saved => "ssCheckSaved",
        PbxWizCheck.Applied => "ssCheckApplied",
        PbxWizCheck.Verified => "ssCheckVerified",
        PbxWizCheck.Failed => "ssCheckFailed",
        _ => "pmWizUnknownCheck",
    };

    /// <summary>The dot's colour for a check.</summary>
    public static PbxLevel CheckLevel(PbxWizCheck c) => c switch
    {
        PbxWizCheck.Applied or PbxWizCheck.Verified => PbxLevel.Ok,
        PbxWizCheck.Saved => PbxLevel.Warn,
        PbxWizCheck.Failed => PbxLevel.Error,
        _ => PbxLevel.Unknown,
    };

    /// <summary>Any landed attempt (Failed excluded).</summary>
    public static bool Stored(PbxWizCheck? c) => c is PbxWizCheck.Saved or PbxWizCheck.Applied
        or PbxWizCheck.Verified;

    /// <summary>One window object, cleaned: only weekday numbers 0 to 6 are kept.</summary>
    internal static PbxWizWindow? WindowOf(JsonElement v)
    {
        // A window needs a days array and non-empty from and to, else it is dropped as null. Days
        // outside 0 to 6 or not whole numbers are discarded and duplicates collapse, so [1, 1, 7,
        // 3] keeps {1, 3}. A window whose days all fail still comes back, with an empty set that
        // HoursError rejects.
        if (PhoneJson.Prop(v, "days") is not { } d || d.ValueKind != JsonValueKind.Array) return null;

        // An empty from or to rejects the whole window, not just that field.
        if (NonEmpty(PhoneJson.Str(v, "from")) is not { } f
            || NonEmpty(PhoneJson.Str(v, "to")) is not { } t)
            return null;

        var days = new SortedSet<int>();

        foreach (var e in d.EnumerateArray())
            if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var x) && x >= 0 && x <= 6)
                days.Add(x);

        return new PbxWizWindow(days, f, t);
    }

    /// <summary>Null for a value the contract never wrote.</summary>
    public static PbxWizOff? OffOf(string s)
        => s switch
        {
            "voicemail" => PbxWizOff.Voicemail,
            "hangup" => PbxWizOff.Hangup,
            "keep" => PbxWizOff.Keep,
            _ => null,
        };

    /// <summary>
    /// Keep and any value not listed goes on the wire as "keep".
    /// </summary>
    public static string Wire(PbxWizOff o) => o switch
    {
        PbxWizOff.Voicemail => "voicemail",
        PbxWizOff.Hangup => "hangup",
        _ => "keep",
    };

    /// <summary>
    /// Null for a value the contract never wrote.
    /// </summary>
    public static PbxWizGreeting? GreetingOf(string s) => s switch
    {
        "default_tts" => PbxWizGreeting.DefaultTts,
        "custom_upload" => PbxWizGreeting.CustomUpload,
        _ => null,
    };

    /// <summary>
    /// Every value other than DefaultTts goes out as "custom_upload".
    /// </summary>
    public static string Wire(PbxWizGreeting g) => g == PbxWizGreeting.DefaultTts
        ? "default_tts"
        : "custom_upload";

    // ---- steps --------------------------------------------------------

    /// <summary>The step after this one - Done past the last of them.</summary>
    public static PbxWizStep Next(PbxWizStep s)
        => s.Order + 1 >= PbxWizStep.All.Count ? PbxWizStep.Done : PbxWizStep.All[s.Order + 1];

    /// <summary>
    /// The step after this one for the session that is asking - the
    /// owner-extension step is skipped for anyone but the owner.
    /// </summary>
    public static PbxWizStep NextFor(PbxWizStep s, bool isOwner)
    {
        var n = Next(s);
        // Only one step is skipped, so this relies on the step after the owner-extension step not
        // being owner-only too.
        return n == PbxWizStep.OwnerExtension && !isOwner ? Next(n) : n;
    }

    /// <summary>The later of two steps - on a tie, the first.</summary>
    public static PbxWizStep Later(PbxWizStep a, PbxWizStep b) => a.Order >= b.Order ? a : b;

    /// <summary>
    /// Where this session lands for a stored step - anyone but the owner
    /// resuming at the owner-extension step moves past it.
    /// </summary>
    public static PbxWizStep Resume(PbxWizSetup setup, bool isOwner)
        => setup.Step == PbxWizStep.OwnerExtension && !isOwner
            ? NextFor(PbxWizStep.OwnerExtension, false)
            : setup.Step;

    /// <summary>
    /// The step's state: the rights first, then any reason the steps give
    /// for this step being off.
    /// </summary>
    public static PbxElementState StepState(PbxWizStep s, PbxElementState rights, PbxWizSteps steps)
    {
        // A disabled rights state is returned unchanged, so its reason wins over any reason from
        // the steps.
        if (!rights.IsEnabled) return rights;

        // A null steps object, or no reason for this step's id, leaves the rights state as it is.
        if (steps?.Why.TryGetValue(s.Id, out var why) != true) return rights;

        return PbxElementState.Off(why);
    }

    // ---- the form's own predicates --------------------------------------

    /// <summary>
    /// The service's reason codes as label keys - null for no reason, the
    /// generic error for a reason without a sentence of its own.
    /// </summary>
    public static string ProblemKey(string problem) => problem switch
    {
        null => null,
        "timezone_required" => "pmErrStepTimezone",
        "no_inbound" => "pmErrStepNoInbound",
        "no_group" => "pmErrStepNoGroup",
        "full_editor" => "pmErrStepFullEditor",
        "too_many_windows" => "pmErrStepTooMany",
        "audio_required" => "pmErrStepAudio",
        "no_pbx" => "pmErrGone",
        _ => "pmErrGeneric",
    };

    /// <summary>
    /// The one sentence this step's <b>save</b> gates on. Null without a
    /// problem and for a missing time zone.
    /// </summary>
    public static string HoursBlocker(PbxWizHoursView v) => v?.Problem is not null and not "timezone_required"
        ? ProblemKey(v.Problem) : null;

    /// <summary>
    /// And the one for the voicemail step's <b>record</b> gate - the read's
    /// own problem first, then unsupported firmware.
    /// </summary>
    public static string VoicemailBlocker(PbxWizVmView v) => v is null || v.Supported || v.Problem is not null
        ? ProblemKey(v?.Problem)
        : "pmWhyFirmware";

    /// <summary>
    /// One PATCH's body - the step id and the draft refs under their own keys.
    /// </summary>
    public static JsonObject PatchBody(PbxWizStep step, IReadOnlyDictionary<string, string> refs)
    {
        // The refs' own keys, verbatim
        var r = new JsonObject();

        // Null refs still send an empty draftRefs object.
        foreach (var (k, v) in refs ?? new Dictionary<string, string>())
            r[k] = v;

        return new JsonObject
        {
            ["step"] = step.Id,
            ["draftRefs"] = r,
        };
    }

    /// <summary>
    /// The label key of the first problem in an hours draft, or null when it can be saved.
    /// </summary>
    public static string HoursError(PbxWizHoursDraft d, int maxWindows)
    {
        // Always-open skips every window check, including the window cap.
        if (d.AlwaysOpen) return null;

        // When not always open, at least one window is required.
        if (d.Windows.Count == 0) return "pmErrInvalidField";

        if (d.Windows.Count > maxWindows) return "pmErrStepTooMany";

        // Equal from and to are rejected except as "00:00" to "00:00". && binds tighter than ||,
        // so that exception applies only to the equality test.
        foreach (var w in d.Windows)
            if (w.Days.Count == 0 || !TimeOk(w.From) || !TimeOk(w.To)
                || w.From == w.To && w.From != "00:00")
                return "pmErrInvalidField";

        return null;
    }

    // Zero-padded 24-hour HH:mm

    public static bool TimeOk(string s) => s is not null && TimeRe.IsMatch(s);

    /// <summary>
    /// The hours as the service stores them - the picked days sorted by
    /// number, the off-hours value on the wire, and the expected revision
    /// only when advancing.
    /// </summary>
    public static JsonObject HoursBody(PbxWizHoursDraft d, bool advance, long? expectedRevision, long baseRev)
    {
        // An always-open draft sends an empty windows array, and any windows left in the draft are
        // ignored.
        var windows = new JsonArray();

        if (!d.AlwaysOpen)
            foreach (var w in d.Windows)
                windows.Add(new JsonObject
                {
                    ["days"] = new JsonArray(w.Days.OrderBy(x => x).Select(x => (JsonNode)x).ToArray()),
                    ["from"] = w.From,
                    ["to"] = w.To,
                });

        var body = new JsonObject
        {
            ["baseRev"] = baseRev,
            ["alwaysOpen"] = d.AlwaysOpen,
            ["windows"] = windows,
            ["offHours"] = Wire(d.OffHours),
            ["advance"] = advance,
        };

        // The expected revision is sent only when advancing and known. baseRev is always sent.
        if (advance && expectedRevision is { } e) body["expectedRevision"] = e;

        return body;
    }

    /// <summary>
    /// The voicemail step's one business body - overflow, cap and greeting
    /// under the revision the view was read under, plus the expected revision
    /// only when advancing.
    /// </summary>
    public static JsonObject VoicemailBody(PbxWizVmDraft d, bool advance, long? expectedRevision, long baseRev)
    {
        var body = new JsonObject
        {
            ["baseRev"] = baseRev,
            ["overflow"] = Wire(d.Overflow),
            ["maxSec"] = d.MaxSec,
            ["greeting"] = Wire(d.Greeting),
            ["advance"] = advance,
        };

        // As for hours, the expected revision is sent only when advancing and known.
        if (advance && expectedRevision is { } e) body["expectedRevision"] = e;

        return body;
    }

    /// <summary>Keep is offered only where it can be kept.</summary>
    public static IReadOnlyList<PbxWizOff> OffChoices(bool canKeep)
        => canKeep ? [PbxWizOff.Voicemail, PbxWizOff.Hangup, PbxWizOff.Keep]
                   : [PbxWizOff.Voicemail, PbxWizOff.Hangup];

    /// <summary>The custom greeting is offered only while a recording exists.</summary>
    public static IReadOnlyList<PbxWizGreeting> GreetingChoices(PbxWizVmView v)
        => v.Greeting == "recorded"
            ? [PbxWizGreeting.DefaultTts, PbxWizGreeting.CustomUpload]
            : [PbxWizGreeting.DefaultTts];

    /// <summary>Keep falls back to voicemail where it cannot be kept.</summary>
    public static PbxWizHoursDraft HoursDraft(PbxWizHoursView v)
        => v.CanKeep || v.Draft.OffHours != PbxWizOff.Keep
            ? v.Draft
            : v.Draft with { OffHours = PbxWizOff.Voicemail };

    /// <summary>
    /// A cap outside the picker's choices moves up to the smallest choice
    /// above it, else to the last choice, and a greeting that is not offered
    /// falls back to the default.
    /// </summary>
    public static PbxWizVmDraft VoicemailDraft(PbxWizVmView v)
    {
        var d = v.Draft;

        // With no choices at all, the cap is left as drafted.
        if (!v.MaxSecChoices.Contains(d.MaxSec) && v.MaxSecChoices.Count > 0)
        {

            // This picks the smallest choice at or above the cap, else the largest. With choices
            // [30, 60, 120], a cap of 45 becomes 60 and a cap of 300 becomes 120.
            d = d with { MaxSec = v.MaxSecChoices.Where(x => x >= d.MaxSec).DefaultIfEmpty(v.MaxSecChoices[^1]).First() };
        }

        // A custom greeting without a recording falls back to the default.
        if (!GreetingChoices(v).Contains(d.Greeting))
            d = d with { Greeting = PbxWizGreeting.DefaultTts };

        return d;
    }

    /// <summary>
    /// The editor's one-click shortcut to the common week: the first window
    /// gets Monday to Friday, every other window is kept.
    /// Void without a window - there is nothing to copy it into.
    /// </summary>
    public static PbxWizHoursDraft CopyWeekdays(PbxWizHoursDraft d)
    {
        // With no window there is nothing to copy into, so the same draft is returned.
        if (d.Windows.Count == 0) return d;

        // Only the first window's days are replaced; its from and to are kept. A new list is
        // built, so the caller's draft is left unchanged.
        var first = d.Windows[0] with { Days = new SortedSet<int> { 1, 2, 3, 4, 5 } };

        var windows = new List<PbxWizWindow> { first };

        windows.AddRange(d.Windows.Skip(1));

        return d with { Windows = windows };
    }

    /// <summary>
    /// What callers hear now - open, or closed until the next switch in the
    /// given time zone. Null wherever a read gave up.
    /// </summary>
    public static (string Key, string Tokens)? Preview(PbxWizHoursView v, string timezone)
    {
        // A missing view, or an unknown open state, gives no preview.
        if (v?.OpenNow is not { } open) return null;

        if (open) return ("pmInboundOpen", null);

        // A switch time without an offset is read as UTC. A missing time, an unparseable time or a
        // time zone id this machine does not know gives null rather than a guessed time.
        if (v.SwitchAt is not { } at
            || !DateTimeOffset.TryParse(at, System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AssumeUniversal, out var reopens)
            || timezone is null || !TimeZoneInfo.TryFindSystemTimeZoneById(timezone, out var tz))
            return null;

        // The token is the reopening time on the zone's own clock. For example, 16:00 UTC in a
        // zone at UTC+2 gives "18:00".
        return ("pmInboundClosedUntil",
                TimeZoneInfo.ConvertTime(reopens, tz).ToString("HH:mm",
                                                               System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>The hours step's label key for an off-hours choice.</summary>
    public static string OffKey(PbxWizOff o) => o switch
    {
        PbxWizOff.Voicemail => "pmRtWhoVoicemail",
        PbxWizOff.Hangup => "pmRtThenHangup",
        _ => "pmRtAsConfigured",
    };

    /// <summary>The voicemail step's greeting label key.</summary>
    public static string GreetingKey(PbxWizGreeting g) => g == PbxWizGreeting.DefaultTts
        ? "pmVmGreetTts"
        : "pmVmGreetUpload";

    /// <summary>
    /// One saved window for the page's read-back, through <c>PbxRoutes.HoursText</c>
    /// with the locale's own weekday names.
    /// </summary>
    public static string WindowText(PbxWizWindow w, IReadOnlyList<string> weekdays)
        => PbxRoutes.HoursText(
            [new PbxHoursWindow(w.Days.OrderBy(x => x).ToList(), w.From, w.To)],
            weekdays);

    // ---- the inbound case ----------------------------------------------

    /// <summary>
    /// The enabled rules this tool put there, document order.
    /// </summary>
    public static IReadOnlyList<PbxRouteRule> OwnRules(PbxRouteCanon c)
        => c.Rules.Where(r => r.Enabled && r.Id.StartsWith(OpenPrefix, StringComparison.Ordinal)).ToList();

    /// <summary>
    /// The inbound route's line id - the reference, else the first enabled
    /// line; only null for an instance without one.
    /// </summary>
    public static string LineOf(PbxRouteCanon c, IReadOnlyDictionary<string, string> refs)
    {
        // The referenced line is used only while it still exists in the route. Otherwise the first
        // enabled line is used.
        return refs is not null && refs.TryGetValue("lineId", out var id) && c.Line(id) != null
            ? id
            : c.Lines.FirstOrDefault(l => l.Enabled)?.Id;
    }

    /// <summary>
    /// What the Answer screen would show - this tool's first own rule read
    /// back through the route tool; without one, or where it cannot be read
    /// back, the simple default. After hours is pinned to same-window.
    /// </summary>
    public static PbxSimpleRoute InboundDraft(PbxRouteCanon c)
    {
        var own = OwnRules(c);

        if (own.Count == 0) return PbxSimpleRoute.Default;

        // A rule that cannot be read back as a simple answer shows the default, with after hours
        // still pinned.
        return (PbxRoutes.Answer(own[0], PbxRoutes.GroupExtensions(c)) ?? PbxSimpleRoute.Default)
            with { AfterHours = new PbxAfterHours.Same() };
    }

    /// <summary>
    /// True when this tool's first own rule cannot be read back as a simple
    /// answer or is complex beyond plain conditions.
    /// </summary>
    public static bool InboundComplex(PbxRouteCanon c)
    {
        var own = OwnRules(c);

        // With no own rules this is false, so a fresh setup is never treated as complex.
        return own.Count > 0
            && (PbxRoutes.Answer(own[0], PbxRoutes.GroupExtensions(c)) is null
                || own[0].ComplexKind is not (null or "pmRtKindConditions"));
    }

    /// <summary>
    /// The whole set to PATCH - every own rule's id, after hours pinned to
    /// same-window. Null for a route with a problem, for a complex own set
    /// and past the rule cap.
    /// </summary>
    public static JsonArray InboundUpsert(PbxRouteCanon c, string lineId, PbxSimpleRoute route, string ruleName)
    {
        // After hours is pinned before the problem check, so the check runs on exactly what will
        // be saved.
        var d = route with { AfterHours = new PbxAfterHours.Same() };

        if (d.Problem(true) is not null || InboundComplex(c)) return null;

        var own = OwnRules(c);

        // With no own rule yet, one new rule is created that matches any call.
        if (own.Count == 0)
        {
            // Without a line the rule matches every call and has no `when`
            var fields = PbxRoutes.AnswerFields(d ,new JsonObject { ["kind"] = "any" },
                                                 lineId is null ? null : new JsonObject { ["lineId"] = lineId });

            // Without a line, the body carries no when, so the rule matches every call.
            if (lineId is null) fields.Remove("when");

            // The fixed id opens with OpenPrefix, so OwnRules finds this rule on the next read and
            // later saves take the rewrite path below.
            fields["id"] = "rt-setup-open-1";

            fields["name"] = ruleName;

            return [fields];
        }

        var rules = new JsonArray();

        // Each existing own rule is rewritten under its own id with the same answer. Match and
        // when are removed from the body and no name is sent, so only the answer fields change.
        foreach (var r in own)
        {
            var f = PbxRoutes.AnswerFields(d , new JsonObject (), null);
            f.Remove("match");
            f.Remove("when");
            f["id"] = r.Id;
            rules.Add(f);
        }

        // More than 20 own rules gives null rather than a truncated set. The new-rule path above
        // always returns a single rule, so it never reaches this cap.
        return rules.Count <= 20 ? rules : null;
    }

    /// <summary>
    /// The refs a saved inbound route leaves - its line and, for a ring group,
    /// the group's id.
    /// </summary>
    public static IReadOnlyDictionary<string, string> InboundRefs(PbxRouteCanon c, string lineId, PbxSimpleRoute route)
    {
        var refs = new Dictionary<string, string>(StringComparer.Ordinal);

        if (lineId is not null) refs["lineId"] = lineId;

        if (route.Who is PbxRouteWho.Group g)
        {
            // The group is found by its extension. No match, or a match without an id, leaves
            // ringGroupId out.
            var id = PhoneJson.Str(c.RingGroups.FirstOrDefault(x => PhoneJson.Str(x, "extension") == g.Ext), "id");

            if (!string.IsNullOrEmpty(id)) refs["ringGroupId"] = id;
        }

        return refs;
    }

    /// <summary>
    /// An empty extension reads as none.
    /// </summary>
    public static string OwnerExtensionOf(JsonElement r) => NonEmpty(PhoneJson.Str(r, "extension"));

    /// <summary>The extension of the operator with this id, if any.</summary>
    public static string OperatorExtension(PbxRouteCanon c, string operatorId)
    {
        // A null id matches no operator. Otherwise the first operator with this id wins.
        if (operatorId is null) return null;

        return PhoneJson.Objects(c.Raw, "operators")
            .Where(o => PhoneJson.Str(o, "id") == operatorId)
            .Select(o => NonEmpty(PhoneJson.Str(o, "extension")))
            .FirstOrDefault();
    }

    /// <summary>Every operator not switched off that has an extension.</summary>
    public static IReadOnlyList<(string Id, string Extension, string Name)> Team(PbxRouteCanon c)
        => PhoneJson.Objects(c.Raw, "operators")
            .Where(o => PhoneJson.Bool(o, "enabled") != false && NonEmpty(PhoneJson.Str(o, "extension")) is not null)
            .Select(o => (PhoneJson.Str(o, "id") ?? PhoneJson.Str(o, "extension"),
                          PhoneJson.Str(o, "extension"),
                          NonEmpty(PhoneJson.Str(o, "name"))))
            .ToList();

    /// <summary>
    /// The sentence for a failed save - a moved revision, a validation reason
    /// with a sentence of its own, else the route tool's own key. No raw
    /// exception text anywhere.
    /// </summary>
    public static string FailureKey(Exception e) => e is PbxManageException { Code: "revision_conflict" }
        ? "pmErrSetupMoved"
        : e is PbxManageException { Code: "validation_failed", Reason: { } r } p && ProblemKey(r) is var k && k != "pmErrGeneric"
            ? k
            : PbxRoutes.ErrorKey(e);

    // A moved revision, an action asking for a reload or a resave, or what the route tool reloads on
    public static bool Reloads(Exception e) => e is PbxManageException p
        && (p.Code == "revision_conflict"
            || p.Action is PbxErrorAction.ReloadCanon or PbxErrorAction.ReloadSetup
            || PbxRoutes.Reloads(e));

    // HH:mm, 00:00 to 23:59
    static readonly Regex TimeRe = new(@"^([01]\d|2[0-3]):[0-5]\d$", RegexOptions.CultureInvariant);
}
