using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.SelfServe;
using VelreVan.UiModel;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Device diagnostics screen rules,
/// pure, like every model in this tree: what value a card row has, what a device
/// may be diagnosed with, where going back takes you — so a view and a test read
/// one set of decisions.
/// <para>Narrow servers know only the operator: such a device is addressed by
/// its operator id, see <see cref="PbxDeviceRef.Legacy"/>.</para>
/// </summary>
public static class PbxDeviceModel
{
    /// <summary>Diagnose runs shown in the history.</summary>
    public const int RunsShown = 5;

    /// <summary>Registration events shown.</summary>
    public const int EventsShown = 6;

    /// <summary>Platforms that run the app, single copy so the view and a
    /// test cannot drift.</summary>
    public static bool IsAppPlatform(string? platform) =>
        platform is "android" or "ios" or "desktop" or "windows" or "linux" or "browser";

    /// <summary>What a device is, given the right row's operator and a connection
    /// id: the member itself, one of its accounts, or nothing (an external
    /// operator's connection — nothing to diagnose). Narrow servers: the operator
    /// is the device under its own id, with no platform.</summary>
    public static PbxDeviceRef? RefOf(PbxStaffOp op, string connectionId) => op.Migrated
        ? op.Connections.FirstOrDefault(x => x.Id == connectionId) is { IsAccount: true } c
            ? new PbxDeviceRef(op.Id, c.Id, false, IsAppPlatform(c.Platform),
                c.Enabled && op.Enabled, c.Platform, c.Label)
            : null
        : connectionId == op.Id && op.Kind != "external"
            ? new PbxDeviceRef(op.Id, op.Id, true, false, op.Enabled, null, null)
            : null;

    /// <summary>The report GET body, lenient: a device with nothing received yet
    /// gets envelope + absent report, which is a valid
    /// answer and renders the empty state.</summary>
    public static PbxDeviceReport Report(JsonElement b)
    {
        var r = PhoneJson.Obj(b, "report");
        var perm = r.HasValue ? PhoneJson.Obj(r.Value, "permissions") : null;
        var power = r.HasValue ? PhoneJson.Obj(r.Value, "power") : null;
        // Background is allowed only when neither bgRestricted nor batteryOptimized is true, and
        // only if at least one of them is present; with both absent the answer falls back to
        // permissions.backgroundRefresh, and with no power or permissions block it stays null
        // (unknown). Example: bgRestricted false with batteryOptimized absent gives true;
        // batteryOptimized true gives false.
        bool? bg = power is { } p
            && (PhoneJson.Bool(p, "bgRestricted").HasValue || PhoneJson.Bool(p, "batteryOptimized").HasValue)
            ? PhoneJson.Bool(p, "bgRestricted") != true && PhoneJson.Bool(p, "batteryOptimized") != true
            : perm is { } q ? PhoneJson.Bool(q, "backgroundRefresh") : null;
        var runs = PhoneJson.Objects(b, "runs").Select(Run).Take(RunsShown).ToList();
        var diag = PhoneJson.Obj(b, "diag");
        var lim = diag.HasValue ? PhoneJson.Obj(diag.Value, "limits") : null;
        // A pbx block without statusKnown reads as status unknown, so Verdict and Registration
        // fall back to the stability summary.
        var pbx = PhoneJson.Obj(b, "pbx") is { } px ? new PbxDevicePbx(
            PhoneJson.Bool(px, "statusKnown") == true,
            PhoneJson.Bool(px, "registered") == true,
            PhoneJson.Obj(px, "lastRegEvent") is { } ev ? PhoneJson.Str(ev, "kind") : null,
            PhoneJson.Obj(px, "lastRegEvent") is { } ev2 ? PhoneJson.Str(ev2, "at") : null) : null;
        // A missing enabled or reportsKnown counts as true, because only an explicit false turns
        // either off. Missing diag limits fall back to 0 used, 20 per day and 60 s between runs.
        return new PbxDeviceReport(
            PhoneJson.Str(b, "connectionId") ?? "",
            PhoneJson.Str(b, "operatorId"),
            PhoneJson.Str(b, "platform"),
            PhoneJson.Bool(b, "enabled") != false,
            PhoneJson.Bool(b, "reportsKnown") != false,
            r.HasValue,
            r.HasValue ? PhoneJson.Str(r.Value, "receivedAt") ?? PhoneJson.Str(r.Value, "at") : null,
            r.HasValue && PhoneJson.Obj(r.Value, "app") is { } app ? PhoneJson.Str(app, "version") : null,
            r.HasValue && PhoneJson.Obj(r.Value, "os") is { } osj
                ? Join(PhoneJson.Str(osj, "manufacturer"), PhoneJson.Str(osj, "model")) : null,
            r.HasValue && PhoneJson.Obj(r.Value, "os") is { } os2 ? PhoneJson.Str(os2, "version") : null,
            perm is { } pr ? PhoneJson.Bool(pr, "mic") : null,
            perm is { } pr2 ? PhoneJson.Bool(pr2, "notifications") : null,
            bg,
            r.HasValue && PhoneJson.Obj(r.Value, "network") is { } nw ? PhoneJson.Str(nw, "type") : null,
            r.HasValue && PhoneJson.Obj(r.Value, "engine") is { } en ? PhoneJson.Str(en, "state") : null,
            runs,
            new PbxDiagInfo(
                diag.HasValue && PhoneJson.Obj(diag.Value, "pending") is { } pend ? PhoneJson.Str(pend, "id") : null,
                diag.HasValue && PhoneJson.Obj(diag.Value, "pending") is { } pend2 ? PhoneJson.Str(pend2, "at") : null,
                diag.HasValue && PhoneJson.Obj(diag.Value, "last") is { } last ? PhoneJson.Str(last, "at") : null,
                (lim.HasValue ? PhoneJson.Int(lim.Value, "usedToday") : null) ?? 0,
                (lim.HasValue ? PhoneJson.Int(lim.Value, "perDay") : null) ?? 20,
                (lim.HasValue ? PhoneJson.Int(lim.Value, "minIntervalSec") : null) ?? 60),
            PhoneJson.Strings(b, "diagKinds") ?? [],
            PhoneJson.Str(b, "health") ?? "unknown",
            PhoneJson.Objects(b, "problems")
                .Where(o => PhoneJson.Str(o, "code") is not null)
                .Select(o => new PbxDeviceProblem(
                    PhoneJson.Str(o, "code"), PhoneJson.Str(o, "severity") ?? "info",
                    PhoneJson.Str(o, "side") ?? "unknown"))
                .ToList(),
            pbx,
            WakeProofOf(PhoneJson.Obj(b, "wakeProof")));
    }

    /// <summary>The wakeProof payload block, lenient: an absent,
    /// malformed, or stateless block is "no proof" (null), and the view
    /// then renders nothing.</summary>
    public static PbxWakeProof? WakeProofOf(JsonElement? w)
    {
        // An absent or non-object block is no proof. So is a null or empty state, and misses are
        // clamped to zero or more.
        if (w is not { ValueKind: JsonValueKind.Object } jw) return null;
        var state = PhoneJson.Str(jw, "state");
        return string.IsNullOrEmpty(state) ? null : new PbxWakeProof(
            state, PhoneJson.Str(jw, "by"), PhoneJson.Str(jw, "lastOkAt"),
            Math.Max(0, PhoneJson.Int(jw, "misses") ?? 0), PhoneJson.Str(jw, "reason"),
            PhoneJson.Str(jw, "mode"));
    }

    private static PbxDeviceRun Run(JsonElement r)
    {
        var steps = PhoneJson.Objects(r, "steps").ToList();
        return new PbxDeviceRun(
            PhoneJson.Str(r, "capturedAt") ?? PhoneJson.Str(r, "finishedAt") ?? PhoneJson.Str(r, "receivedAt"),
            PhoneJson.Str(r, "mode"),
            PhoneJson.Str(r, "verdict"),
            PhoneJson.Str(r, "requestId"),
            PhoneJson.Strings(r, "problems") ?? [],
            steps.Count,
            steps.Count(s => PhoneJson.Str(s, "status") == "fail"));
    }

    /// <summary>
    /// When the model already begins with the manufacturer (ignoring case), the model is used
    /// alone. Example: "Maker" and "maker M1" give "maker M1", while "Maker" and "M1" give "Maker
    /// M1".
    /// </summary>
    private static string? Join(string? a, string? b) => (a, b) switch
    {
        (null, null) => null,
        (not null, null) => a,
        (null, not null) => b,
        (not null, not null) => b.StartsWith(a, StringComparison.OrdinalIgnoreCase) ? b : $"{a} {b}",
    };

    /// <summary>Optional stability summary for the own-member card:
    /// non-null only when the device is among the health
    /// entries.</summary>
    public static PbxStability? Stability(JsonElement b, PbxDeviceRef d)
    {
        // Legacy devices are matched by operator id, all others by connection id. With no match
        // FirstOrDefault yields a default element whose ValueKind is Undefined, which the next
        // check turns into null.
        var dev = PhoneJson.Objects(b, "devices").FirstOrDefault(x => d.Legacy
            ? PhoneJson.Str(x, "operatorId") == d.OperatorId
            : PhoneJson.Str(x, "connectionId") == d.ConnectionId);
        if (dev.ValueKind != JsonValueKind.Object) return null;
        var verdict = PhoneJson.Obj(dev, "verdict");
        return new PbxStability(
            PhoneJson.Str(dev, "status") ?? "insufficient",
            PhoneJson.Int(dev, "drops") ?? 0,
            PhoneJson.Double(b, "windowHours") ?? 24,
            verdict.HasValue ? PhoneJson.Str(verdict.Value, "side") : null,
            PhoneJson.Bool(dev, "registered") == true,
            PhoneJson.Str(dev, "since"));
    }

    /// <summary>
    /// Items missing at or kind are dropped before Take, so up to six usable events are shown even
    /// if bad ones come first.
    /// </summary>
    public static IReadOnlyList<PbxDeviceRegEvent> History(JsonElement b) =>
        PhoneJson.Objects(b, "items")
            .Where(i => PhoneJson.Str(i, "at") != null && PhoneJson.Str(i, "kind") != null)
            .Select(i => new PbxDeviceRegEvent(
                PhoneJson.Str(i, "at"), PhoneJson.Str(i, "kind"), PhoneJson.Str(i, "reason")))
            .Take(EventsShown).ToList();

    /// <summary>The push channel of a connection, or null when this PBX has no such
    /// channel (an old server, or a connection it hasn't aggregated yet — the row
    /// then stays honestly "unknown" rather than "not set").</summary>
    public static PbxPushChannel? Push(JsonElement b, string connectionId)
    {
        var ch = PhoneJson.Objects(b, "channels").FirstOrDefault(x => PhoneJson.Str(x, "connectionId") == connectionId);
        if (ch.ValueKind != JsonValueKind.Object) return null;
        var health = PhoneJson.Obj(ch, "health");
        // A server without this structure says registrationsKnown:false and
        // omits wakeProof — absent then, not a failure state (old-client
        // compatibility).
        var wakeProof = PhoneJson.Bool(b, "registrationsKnown") == false ? null : WakeProofOf(PhoneJson.Obj(ch, "wakeProof"));
        // A channel that is present but has no state reads as "not_set", which PushLine shows as
        // an error. Only a missing channel or a null state shows as unknown.
        return new PbxPushChannel(connectionId, PhoneJson.Str(ch, "state") ?? "not_set",
            health.HasValue ? PhoneJson.Bool(health.Value, "mic") : null,
            health.HasValue ? PhoneJson.Bool(health.Value, "notifications") : null,
            health.HasValue ? PhoneJson.Bool(health.Value, "bgRestricted") : null,
            wakeProof);
    }

    /// <summary>The verdict block: one line each for the app, the PBX link and
    /// health; a health problem names the side it accuses.</summary>
    public static PbxDeviceVerdict Verdict(PbxDeviceRef d, PbxDeviceReport? r, PbxStability? s,
        PbxText t, TimeZoneInfo zone, DateTimeOffset now)
    {
        // A non-app device is always unknown here, whatever it reports. An app device without a
        // report shows the empty state.
        var app = !d.App
            ? new PbxDeviceLine(t("pmWhyNotApp"), PbxLevel.Unknown)
            : r is not { HasReport: true }
                ? new PbxDeviceLine(t("pmDevEmpty"), PbxLevel.Unknown)
                : ((Func<PbxDeviceLine>)(() =>
                {
                    var (key, lvl) = r.EngineState switch
                    {
                        "registered" => ("pmDevRegistered", PbxLevel.Ok),
                        "disabled" => ("pmStateDisabled", PbxLevel.Unknown),
                        null => ("pmWhyUnknown", PbxLevel.Unknown),
                        _ => ("pmDevNotRegistered", PbxLevel.Error),
                    };
                    var text = t(key);
                    if (r.ReportAt is { } at)
                    {
                        var when = Moment(at, zone, now);
                        if (when != null) text = $"{text} · {when}";
                    }
                    return new PbxDeviceLine(text, lvl);
                }))();
        // The PBX's own status wins only when it says statusKnown. Otherwise the stability summary
        // is used unless it is "insufficient", and null means unknown. Registration repeats this
        // rule, so keep the two in step.
        var pbx = r?.Pbx is { StatusKnown: true } px
            ? (bool?)px.Registered
            : s is { Status: not "insufficient" } st ? st.Registered : null;
        // A disabled device shows disabled even when the PBX reports it registered.
        var link = !d.Enabled
            ? new PbxDeviceLine(t("pmStateDisabled"), PbxLevel.Unknown)
            : pbx is not { } reg
                ? new PbxDeviceLine(t("pmWhyUnknown"), PbxLevel.Unknown)
                : reg
                    ? new PbxDeviceLine(t("pmDevRegistered"), PbxLevel.Ok)
                    : ((Func<PbxDeviceLine>)(() =>
                    {
                        var text = t("pmDevNotRegistered");
                        var seen = LastSeen(r, s);
                        if (seen != null && Moment(seen, zone, now) is { } when)
                            text += " · " + t("pmDevLastSeen", ("time", when));
                        return new PbxDeviceLine(text, PbxLevel.Error);
                    }))();
        var health = r?.Health ?? "unknown";
        var hw = !d.Enabled
            ? new PbxDeviceLine(t("pmStateDisabled"), PbxLevel.Unknown)
            : health == "unknown" || r is null
                ? pbx is { } reg2
                    ? reg2 ? new PbxDeviceLine(t("pmDevHealthOk"), PbxLevel.Ok)
                        : new PbxDeviceLine(t("pmDevHealthBroken"), PbxLevel.Error)
                    : new PbxDeviceLine(t("pmWhyUnknown"), PbxLevel.Unknown)
                : ((Func<PbxDeviceLine>)(() =>
                {
                    var lvl = PbxStaffModel.LevelOf(health);
                    var key = health switch { "ok" => "pmDevHealthOk", "degraded" => "pmDevHealthDegraded", _ => "pmDevHealthBroken" };
                    var text = t(key);
                    // Only the first problem is named. The side suffix appears only for phone,
                    // network or pbx.
                    if (health != "ok") // first cause attests its side
                        if (r.Problems.FirstOrDefault() is { } pr)
                            text += ": " + ProblemText(pr.Code, t) + SideSuffix(pr.Side, t);
                    return new PbxDeviceLine(text, lvl);
                }))();
        return new PbxDeviceVerdict(app, link, hw);
    }

    /// <summary>When the device was last seen: its own report first, then PBX
    /// transitions. Null when nobody has seen it.</summary>
    public static string? LastSeen(PbxDeviceReport? r, PbxStability? s) =>
        r?.Pbx?.LastEventAt ?? (s is { Registered: false } ? s.Since : null);

    /// <summary>Problem code → human line; a code this client doesn't know renders
    /// as generic "no data".</summary>
    public static string ProblemText(string code, PbxText t) =>
        PhoneCheckProblem.Of(code) is { } p && t(p.TitleKey) is { } s && s.Length > 0 && s != p.TitleKey
            ? s : t("pmWhyUnknown");

    /// <summary>
    /// An unknown side adds nothing, not a placeholder.
    /// </summary>
    private static string SideSuffix(string side, PbxText t) =>
        SideKey(side) is { } k ? " — " + t(k) : "";

    private static string? SideKey(string side) => side switch
    {
        "phone" => "pmDevSidePhone",
        "network" => "pmDevSideNetwork",
        "pbx" => "pmDevSidePbx",
        _ => null,
    };

    /// <summary>One row of the device's live registration: the PBX's own status
    /// first, the stability summary otherwise; registered with its time, or not
    /// registered with when it was last seen.</summary>
    public static PbxDeviceLine Registration(PbxDeviceRef d, PbxDeviceReport? r, PbxStability? s,
        PbxText t, TimeZoneInfo zone, DateTimeOffset now)
    {
        if (!d.Enabled) return new PbxDeviceLine(t("pmStateDisabled"), PbxLevel.Unknown);
        var pxKnown = r?.Pbx is { StatusKnown: true } px
            ? (bool?)px.Registered
            : s is { Status: not "insufficient" } st ? st.Registered : null;
        if (pxKnown is not { } reg) return new PbxDeviceLine(t("pmWhyUnknown"), PbxLevel.Unknown);
        if (reg)
        {
            var text = t("pmDevRegistered");
            // The registration time is shown only when the stability summary also says registered.
            if (s is { Registered: true, Since: { } since } && Moment(since, zone, now) is { } when)
                text += " · " + when;
            return new PbxDeviceLine(text, PbxLevel.Ok);
        }
        return LastSeen(r, s) is { } at && Moment(at, zone, now) is { } last
            ? new PbxDeviceLine(t("pmDevLastSeen", ("time", last)), PbxLevel.Error)
            : new PbxDeviceLine(t("pmDevNotRegistered"), PbxLevel.Error);
    }

    /// <summary>
    /// A missing channel or state is unknown. "not_set" and any state this client doesn't know are
    /// errors.
    /// </summary>
    public static PbxDeviceLine PushLine(PbxPushChannel? c, PbxText t) => c?.State switch
    {
        "ready" => new PbxDeviceLine(t("pmDevPushOk"), PbxLevel.Ok),
        "disabled" => new PbxDeviceLine(t("pmStateDisabled"), PbxLevel.Unknown),
        "needs_pbx_update" => new PbxDeviceLine(t("pmWhyFirmware"), PbxLevel.Warn),
        "restricted" => new PbxDeviceLine(t("pmDevPushNo") + " — " + ProblemText("bg_restricted", t), PbxLevel.Error),
        null => new PbxDeviceLine(t("pmWhyUnknown"), PbxLevel.Unknown),
        _ => new PbxDeviceLine(t("pmDevPushNo"), PbxLevel.Error),
    };

    /// <summary>The "Proof of wake-up" card's read model, null when
    /// there is no usable proof or the device is not a phone (the card hides).
    /// Proof states are the phone's daemon vocabulary, exactly; last_ok ages in words.</summary>
    public static PbxWakeView? WakeView(PbxDeviceRef d, PbxDeviceReport? r, PbxPushChannel? c,
        PbxText t, DateTimeOffset now, Func<TimeSpan, string> age)
    {
        // The report's proof wins outright; the channel's is used only when the report has none.
        var proof = r?.WakeProof ?? c?.WakeProof; // report first; channel is a fallback
        // The card hides unless the proof has Mode "on" and one of the WakeStates. So the default
        // arm below is reached only by "unsupported".
        if (proof is not { Mode: "on" } || !WakeStates.Contains(proof.State)) return null;
        // Legacy refs carry no platform, so for them the report's platform decides.
        var platform = d.Platform ?? r?.Platform;
        if (platform is not ("android" or "ios")) return null;
        string? ageText = null;
        if (proof.LastOkAt is { } at && DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var lastOk))
            ageText = age(now - lastOk < TimeSpan.Zero ? TimeSpan.Zero : now - lastOk);
        string? LastOk() => ageText != null ? t("pmDevWakeLastOk", ("age", ageText)) : null;
        // Not waking is a warning on iOS and an error on Android, each with its own fix text.
        return proof.State switch
        {
            "verified" => new PbxWakeView(proof.State,
                new PbxDeviceLine(t("pmDevWakeVerified"), PbxLevel.Ok),
                NonNull(ageText != null ? t(proof.By == "call" ? "pmDevWakeByCall" : "pmDevWakeByProbe",
                    ("age", ageText)) : null), null, "snooze"),
            "unverified" => new PbxWakeView(proof.State,
                new PbxDeviceLine(t("pmDevWakeUnverified"), PbxLevel.Unknown),
                NonNull(proof.Reason == "pending" ? t("pmDevWakePending") : LastOk() ?? t("pmDevWakeNever")),
                null, "snooze"),
            "not_waking" when platform == "ios" => new PbxWakeView(proof.State,
                new PbxDeviceLine(t("pmDevWakeSilentIos"), PbxLevel.Warn),
                NonNull(t("pmDevWakeMisses", ("n", proof.Misses)), LastOk()),
                t("pmDevWakeFixIos"), null),
            "not_waking" => new PbxWakeView(proof.State,
                new PbxDeviceLine(t("pmDevWakeNotWaking"), PbxLevel.Error),
                NonNull(t("pmDevWakeMisses", ("n", proof.Misses)), LastOk()),
                t("pmDevWakeFixAndroid"), null),
            "off" => new PbxWakeView(proof.State,
                new PbxDeviceLine(t("pmDevWakeOff"), PbxLevel.Unknown),
                NonNull(LastOk()), t("pmDevWakeFixOff"), null),
            _ => new PbxWakeView(proof.State,
                new PbxDeviceLine(t("pmDevWakeUnsupported"), PbxLevel.Unknown),
                [], t("pmDevWakeFixUpdate"), "snooze"),
        };
    }

    /// <summary>The wake card's own age words: minutes under an hour, hours under
    /// two days, days beyond.</summary>
    public static string WakeAge(TimeSpan span, string lang)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // A null lang falls back to English, and a region part is dropped, so "ru-RU" and "ka_GE"
        // pick the first two sets.
        var (min, hOne, d) = (lang ?? "en").Split('-', '_')[0].ToLowerInvariant() switch
        {
            "ru" => ("мин", "ч", "дн."),
            "ka" or "ge" => ("წთ", "სთ", "დღე"),
            _ => ("min", "h", "d"),
        };
        // Ages are truncated, not rounded, and under a minute still reads as 1 min. Example: 90
        // minutes gives "1 h", 47.9 hours gives "47 h", 50 hours gives "2 d".
        if (span < TimeSpan.FromHours(1)) return $"{Math.Max(1, (int)span.TotalMinutes)} {min}";
        if (span < TimeSpan.FromHours(48)) return $"{(int)span.TotalHours} {hOne}";
        return $"{(int)span.TotalDays} {d}";
    }

    /// <summary>The report's values first, the push channel's otherwise;
    /// `false` is blocked, `null` unknown.</summary>
    public static (string Key, bool? Value)[] Permissions(PbxDeviceReport? r, PbxPushChannel? c) =>
    [
        ("pmDevPermMic", r?.Mic ?? c?.Mic),
        ("pmDevPermNotify", r?.Notifications ?? c?.Notifications),
        ("pmDevPermBackground", r?.Background ?? (c?.BgRestricted is { } bg ? !bg : null)),
    ];

    /// <summary>The network row ({3.4}); a value this client doesn't know is
    /// shown as reported.</summary>
    public static string? NetworkText(PbxDeviceReport? r, PbxText t) =>
        r?.NetworkType is { } nt
            ? t("pmDevNetwork", ("type", nt.ToLowerInvariant() switch
            {
                "wifi" or "wi-fi" => "Wi‑Fi",
                "ethernet" => "Ethernet",
                "cellular" or "mobile" => "LTE/5G",
                "vpn" => "VPN",
                _ => nt,
            }))
            : null;

    /// <summary>The stability block of the own-member card:
    /// unknown without a verdict; flapping warns, other drops are errors —
    /// counters speak.</summary>
    public static PbxDeviceLine StabilityLine(PbxStability? s, PbxText t)
    {
        if (s is null || s.Status == "insufficient")
            return new PbxDeviceLine(t("pmWhyUnknown"), PbxLevel.Unknown);
        // A status other than flapping with zero drops and a registered device also counts as
        // stable.
        if (s.Status == "stable" || (s.Status != "flapping" && s.Drops == 0 && s.Registered))
            return new PbxDeviceLine(t("pmDevStable"), PbxLevel.Ok);
        // Offline or unreachable with no drops is shown as plain not registered. With drops it
        // falls through to the rate line as an error.
        if (s.Status is "offline" or "unreachable" && s.Drops == 0)
            return new PbxDeviceLine(t("pmDevNotRegistered"), PbxLevel.Error);
        // Drops per hour, rounded half away from zero, never below 1, over a window of at least
        // one hour. Example: 30 drops in 24 h gives 1.25, shown as 1; 36 drops gives 1.5, shown as
        // 2; 3 drops gives 0.125, raised to 1.
        var n = Math.Max(1, (int)Math.Round(s.Drops / Math.Max(1, s.WindowHours), MidpointRounding.AwayFromZero));
        var side = SideKey(s.Side) is { } k ? t(k) : "";
        var text = t("pmDevDrops", ("n", n), ("side", side));
        // With no side named, separators the template leaves at the end are trimmed, so the line
        // ends neither in a dash nor a colon.
        if (side.Length == 0) text = text.TrimEnd(' ', '—', '–', '-', ':', ',');
        return new PbxDeviceLine(text, s.Status == "flapping" ? PbxLevel.Warn : PbxLevel.Error);
    }

    /// <summary>One reg-event row ({3.4}): its time and whether the device was
    /// registered; a rejection is an error.</summary>
    public static PbxDeviceLine EventLine(PbxDeviceRegEvent e, PbxText t, TimeZoneInfo zone, DateTimeOffset now)
    {
        // Registered and moved are both ok. A rejection is an error, and any other kind is a
        // warning.
        var (key, lvl) = e.Kind switch
        {
            "registered" or "moved" => ("pmDevRegistered", PbxLevel.Ok),
            "rejected" => ("pmDevNotRegistered", PbxLevel.Error),
            _ => ("pmDevNotRegistered", PbxLevel.Warn),
        };
        // An event time that does not parse is shown as received, not dropped.
        return new PbxDeviceLine(
            (Moment(e.At, zone, now) ?? e.At) + " · " + t(key), lvl);
    }

    /// <summary>One diagnose-history row: its time, the verdict and, when not ok,
    /// the first problem.</summary>
    public static PbxDeviceLine RunLine(PbxDeviceRun run, PbxText t, TimeZoneInfo zone, DateTimeOffset now)
    {
        var (key, lvl) = run.Verdict switch
        {
            "ok" => ("pmDevHealthOk", PbxLevel.Ok),
            "degraded" => ("pmDevHealthDegraded", PbxLevel.Warn),
            "broken" => ("pmDevHealthBroken", PbxLevel.Error),
            _ => ("pmWhyUnknown", PbxLevel.Unknown),
        };
        // A run time that is missing or unparseable is left out, separator included.
        var when = run.At is { } at && Moment(at, zone, now) is { } m ? m + " · " : "";
        var line = when + t(key);
        if (run.Verdict != "ok" && run.Problems.FirstOrDefault() is { } p)
            line += ": " + ProblemText(p, t);
        return new PbxDeviceLine(line, lvl);
    }

    /// <summary>"Run check" state in the staff row
    /// vocabulary: roster right, platform, device enabled, no check of ours
    /// awaited, not limit-hit.</summary>
    public static PbxElementState DiagState(PbxDeviceRef d, PbxDeviceReport? r, PbxDiagPhase phase,
        bool busy, PhoneSsContext? ctx, PbxOverview o)
    {
        // The roster right is checked first, and its own reason wins over every device reason.
        var st = PbxStaffModel.State("device.diag", ctx, o);
        if (!st.IsEnabled) return st;
        // Pending covers both our own wait and a check the server still reports as pending.
        var pending = phase == PbxDiagPhase.Waiting || r?.Diag.PendingId != null;
        // The blocking reasons rank as follows: not an app or no "checks" kind, then disabled,
        // then busy or pending, then the day limit. Without a report, DiagKinds and the limit are
        // not checked at all.
        if (!d.App || (r is not null && !r.DiagKinds.Contains("checks")))
            return PbxElementState.Off("pmWhyNotApp");
        if (!d.Enabled || r?.Enabled == false) return PbxElementState.Off("pmErrDeviceDisabled");
        if (busy || pending) return PbxElementState.Off("pmWhyBusy");
        // Only the daily count is checked, and UsedToday equal to PerDay already blocks (20 of 20
        // is off). MinIntervalSec is not consulted; a per-minute refusal comes back as
        // diag_rate_limited with reason "minute" (see DiagError).
        if (r is not null && r.Diag.UsedToday >= r.Diag.PerDay)
            return PbxElementState.Off("pmErrDiagLimitDay");
        return PbxElementState.Enabled;
    }

    /// <summary>Enabled state of a detail-card action: the roster right decides
    /// (checkState), and an in-flight operation makes
    /// every later action non-enabled with why, dim, never deleted or hidden (Law 9).</summary>
    public static PbxElementState ActionState(string right, bool busy, PhoneSsContext? ctx, PbxOverview o)
    {
        var st = PbxStaffModel.State(right, ctx, o);
        if (!st.IsEnabled) return st;
        return busy ? PbxElementState.Off("pmWhyBusy") : st;
    }

    /// <summary>Where one check of ours stands this poll:
    /// its request id in the report's runs → done; else "waiting" until the
    /// timeout measured from <paramref name="startedAt"/>.</summary>
    public static PbxDiagPhase DiagPhase(string requestId, DateTimeOffset startedAt,
        PbxDeviceReport? r, DateTimeOffset now)
    {
        // A matching run means done even after the timeout has passed, so this test must come
        // first. Report keeps only the first RunsShown runs, so a run beyond them is not found
        // here.
        if (r != null && r.Runs.Any(x => x.RequestId == requestId)) return PbxDiagPhase.Done;
        // With the 60 s timeout and the 5 s DiagPoll, a check gets about twelve polls before it
        // times out.
        if (now - startedAt < DiagTimeout) return PbxDiagPhase.Waiting;
        return PbxDiagPhase.Timeout;
    }

    /// <summary>A diagnose request's error, in speakable words: known codes spoken
    /// in place, rate limits by which limiter, anything else through the common
    /// vocabulary.</summary>
    public static string DiagError(PbxManageException e, PbxText t) => e.Code switch
    {
        "diag_rate_limited" => e.Reason switch
        {
            "minute" => t("pmErrDiagLimitMinute", ("sec", e.RetryAfterSec ?? 60)),
            "day" or "log_day" => t("pmErrDiagLimitDay"),
            _ => t("pmErrDiagLimit"),
        },
        "not_a_device" or "diag_kind_unsupported" => t("pmWhyNotApp"),
        _ => t(e.Key),
    };

    /// <summary>The connections lifecycle body: the device addressed by its
    /// operator and connection.</summary>
    public static JsonObject ConnectionBody(PbxDeviceRef d) => new()
    {
        ["operatorId"] = d.OperatorId,
        ["connectionId"] = d.ConnectionId,
    };

    /// <summary>"HH:mm" on the local day, a full date otherwise. <c>null</c> for a
    /// value that does not parse — the caller then shows none.</summary>
    public static string? Moment(string? iso, TimeZoneInfo zone, DateTimeOffset now)
    {
        // A string without an offset is taken as UTC.
        if (iso is null || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var at)) return null;
        var local = TimeZoneInfo.ConvertTime(at, zone);
        // "Today" is judged in the given zone, not in UTC, so a time near midnight can fall on
        // either day.
        var today = TimeZoneInfo.ConvertTime(now, zone);
        return local.Date == today.Date ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
            : local.Year == today.Year ? local.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture)
            : local.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>The device-diagnostics request timeout.</summary>
    public static readonly TimeSpan DiagTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Waiting cadence.</summary>
    public static readonly TimeSpan DiagPoll = TimeSpan.FromSeconds(5);

    /// <summary>The proof's known machine states; an unknown state (a newer
    /// narrow server) degrades to "no proof".</summary>
    static readonly HashSet<string> WakeStates = ["verified", "unverified", "not_waking", "off", "unsupported"];

    /// <summary>The non-null strings of <paramref name="xs"/>, in order.</summary>
    internal static IReadOnlyList<string> NonNull(params string?[] xs) =>
        xs.Where(x => x != null).Select(x => x!).ToList();
}
