using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>The PBX self-test and diagnostics reading: chain rows, verdict,
/// server block, journal and audit.</summary>
public static class PbxDiag
{
    /// <summary>How far back the journal read reaches (server-side window).</summary>
    public static readonly TimeSpan LogWindow = TimeSpan.FromHours(1);

    // Last self-test outcome per owner+location; forgotten on sign-out.
    private static readonly ConcurrentDictionary<string, PbxStOutcome> Session = new(StringComparer.Ordinal);

    public const string OkKey = "pmStOk";
    public const string SkipKey = "pmStSkip";
    public const string UnknownCodeKey = "pmStUnknownCode";
    /// <summary>
    /// Row text key for passive rows; the light's own text travels as the "text" value.
    /// </summary>
    public const string LightText = "light";

    public const string SupportSource = "pbx-manage-diag";

    /// <summary>
    /// Used both as the server-side limit and as the client-side cap after sorting.
    /// </summary>
    public const int LogLines = 20;
    public const int AuditPageSize = 50;

    /// <summary>Friendly keys for known check codes; an unknown code keeps its
    /// raw text on the row.</summary>
    private static readonly Dictionary<string, string> CodeKeys = new(StringComparer.Ordinal)
    {
        ["account_disabled"] = "pmStAccountDisabled",
        ["vm_not_ready"] = "pmStVmNotReady",
        ["vm_down"] = "pmStVmDown",
        ["trunk_unreachable"] = "pmStTrunkUnreachable",
        ["trunk_never_tested"] = "pmStTrunkNeverTested",
        ["line_untestable"] = "pmStLineUntestable",
        ["no_line"] = "pmStNoLine",
        ["did_unreachable"] = "pmStDidUnreachable",
        ["did_suspect"] = "pmStDidSuspect",
        ["did_out_down"] = "pmStDidOutDown",
        ["did_unverified"] = "pmStDidUnverified",
        ["routing_echo"] = "pmStRoutingEcho",
        ["no_extensions"] = "pmStNoExtensions",
        ["extensions_offline"] = "pmStExtensionsOffline",
        ["extensions_status_unknown"] = "pmStExtensionsStatusUnknown",
        ["extensions_partial"] = "pmStExtensionsPartial",
        ["extensions_device_blockers"] = "pmStExtensionsDeviceBlockers",
        ["devices_not_in_ring_plan"] = "pmStDevicesNotInRingPlan",
        ["moh_status_unknown"] = "pmStMohUnknown",
        ["moh_asset_missing"] = "pmStMohMissing",
        ["queue_status_unknown"] = "pmStQueueUnknown",
        ["queue_no_staff"] = "pmStQueueNoStaff",
        ["queue_wait_long"] = "pmStQueueWaitLong",
        ["ring_signal_missing"] = "pmStRingMissing",
        ["ring_needs_pbx_update"] = "pmStRingNeedsUpdate",
    };

    /// <summary>The wire parsed once and trusted for nothing: an absent box, a
    /// non-array or a non-string field is not "everything is fine".</summary>
    public static PbxStOutcome? ParseOutcome(JsonElement? j)
    {
        // A missing body, a non-object, or a "checks" that is not an array gives null rather than
        // an empty, all-green outcome.
        if (j is not { ValueKind: JsonValueKind.Object } o || o.Prop("checks") is not { ValueKind: JsonValueKind.Array }) return null;
        // A check without an id is dropped. A missing status counts as "skip" and a missing code
        // as an empty string.
        var checks = o.Objects("checks")
            .Where(c => c.Str("id") is not null)
            .Select(c => new PbxStCheck(c.Str("id")!, c.Str("status") ?? "skip", c.Str("code") ?? "", c.Str("detail")))
            .ToList();
        // An absent verdict reads as "ok", but the rows and headline are built from the checks,
        // not from this field.
        return new PbxStOutcome(o.Str("at"), o.Str("verdict") ?? "ok", checks);
    }

    /// <summary>Which panel area a link id points at.</summary>
    public static string LinkKey(string id) => id switch
    {
        "account" => "pmChainAccount",
        "server" => "pmDiagServerTitle",
        "line" => "pmChainNumber",
        "dids" => "pmChainDid",
        "routing" => "pmChainRoute",
        "extensions" => "pmChainStaff",
        "ring_plan" => "pmChainRingPlan",
        "recording" => "pmChainRecording",
        "moh" => "pmChainMoh",
        "ring" => "pmChainRing",
        "queue" => "pmChainQueue",
        _ => "pmChainOther",
    };

    /// <summary>
    /// Null for a code without a friendly key; Rows then uses UnknownCodeKey.
    /// </summary>
    public static string? CodeKey(string code) => CodeKeys.GetValueOrDefault(code);

    /// <summary>
    /// "skip" and any unlisted status map to Unknown.
    /// </summary>
    public static PbxLevel Level(string status) => status switch
    {
        "ok" => PbxLevel.Ok,
        "warn" => PbxLevel.Warn,
        "fail" => PbxLevel.Error,
        _ => PbxLevel.Unknown,
    };

    /// <summary>
    /// Null means the code has no repair action.
    /// </summary>
    public static PbxDiagFix? FixOf(string code) => code switch
    {
        "account_disabled" => PbxDiagFix.Order,
        "vm_not_ready" or "vm_down" => PbxDiagFix.Server,
        "no_line" => PbxDiagFix.TrunkAdd,
        "did_out_down" or "trunk_unreachable" or "trunk_never_tested" or "line_untestable"
            or "did_unreachable" or "did_suspect" or "did_unverified" => PbxDiagFix.Trunks,
        "routing_echo" or "queue_wait_long" or "queue_no_staff" => PbxDiagFix.Routes,
        "no_extensions" => PbxDiagFix.StaffAdd,
        "extensions_offline" or "extensions_partial" or "extensions_status_unknown"
            or "extensions_device_blockers" or "devices_not_in_ring_plan" => PbxDiagFix.Staff,
        "moh_asset_missing" or "ring_signal_missing" => PbxDiagFix.Web,
        _ => null,
    };

    /// <summary>The whole chain read as one problem — the first failed link wins;
    /// a failure outranks a warning.</summary>
    public static PbxStCheck? FirstBroken(PbxStOutcome o) =>
        o.Checks.FirstOrDefault(c => c.Status == "fail") ?? o.Checks.FirstOrDefault(c => c.Status == "warn");

    /// <summary>One status row per check; the first broken one is marked.</summary>
    public static IReadOnlyList<PbxChainRow> Rows(PbxStOutcome o)
    {
        // First is matched by reference, not by value, so two checks with identical fields still
        // yield a single marked row: the exact instance FirstBroken returned.
        var first = FirstBroken(o);
        return o.Checks.Select(c =>
        {
            var broken = c.Status is "fail" or "warn";
            // Broken rows with a code outside CodeKeys fall back to UnknownCodeKey.
            var key = broken ? CodeKey(c.Code) ?? UnknownCodeKey
                : c.Status == "skip" ? SkipKey : OkKey;
            // The unknown-code text gets the raw code as its "code" value. Known keys take no
            // values.
            var values = key == UnknownCodeKey
                ? new Dictionary<string, string> { ["code"] = c.Code }
                : new Dictionary<string, string>();
            // Whitespace-only detail is shown as none. A fix action is attached only to fail and
            // warn rows.
            return new PbxChainRow(
                c.Id, LinkKey(c.Id), Level(c.Status), key, values,
                string.IsNullOrWhiteSpace(c.Detail) ? null : c.Detail,
                broken ? FixOf(c.Code) : null,
                ReferenceEquals(c, first));
        }).ToList();
    }

    /// <summary>The headline and its level: the first broken link names the
    /// problem.</summary>
    public static (string Text, PbxLevel Level) Verdict(IReadOnlyList<PbxChainRow> rows, PbxText t)
    {
        // No marked row, including an empty list, means everything is reported ok.
        var first = rows.FirstOrDefault(r => r.First);
        if (first is null) return (t("pmChainAllOk"), PbxLevel.Ok);
        // Only an Error level gives the broken headline. Any other marked row gets the warning
        // headline.
        return first.Level == PbxLevel.Error
            ? (t("pmChainBroken", ("link", t(first.LinkKey))), PbxLevel.Error)
            : (t("pmChainWarnLink", ("link", t(first.LinkKey))), PbxLevel.Warn);
    }

    /// <summary>Passive rows built from the shared status lights.</summary>
    public static IReadOnlyList<PbxChainRow> Passive(
        IReadOnlyList<PbxLight> lights, bool noTrunks, bool noStaff)
    {
        // Duplicate light ids keep the earliest entry, since GroupBy preserves source order.
        var by = lights.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First());
        var rows = new List<PbxChainRow>();
        // This fixed order decides row order and which error or warning becomes First. Ids missing
        // from the lights give no row.
        foreach (var id in new[] { "pbx", "trunks", "inbound", "phones" })
        {
            if (!by.TryGetValue(id, out var l)) continue;
            var broken = l.Level is PbxLevel.Warn or PbxLevel.Error;
            var fix = id switch
            {
                "pbx" => PbxDiagFix.Server,
                "trunks" => noTrunks ? PbxDiagFix.TrunkAdd : PbxDiagFix.Trunks,
                "inbound" => PbxDiagFix.Routes,
                _ => noStaff ? PbxDiagFix.StaffAdd : PbxDiagFix.Staff,
            };
            var key = id switch
            {
                "pbx" => "pmDiagServerTitle",
                "trunks" => "pmChainNumber",
                "inbound" => "pmChainRoute",
                _ => "pmChainStaff",
            };
            // The fix goes on broken rows, and also on a trunks or phones row that is green while
            // nothing is set up. A healthy light with no trunks still offers the add action.
            rows.Add(new PbxChainRow(
                id, key, l.Level, LightText,
                new Dictionary<string, string> { ["text"] = l.Text }, l.Detail,
                broken || (id == "trunks" && noTrunks) || (id == "phones" && noStaff)
                    ? fix : null, false));
        }
        var first = rows.FirstOrDefault(r => r.Level == PbxLevel.Error)
            ?? rows.FirstOrDefault(r => r.Level == PbxLevel.Warn);
        // Only the one row picked above becomes First, through a record copy. ReferenceEquals
        // keeps a value-equal twin row from being marked too, so at most one passive row ever
        // carries the flag.
        return rows.Select(r => ReferenceEquals(r, first) ? r with { First = true } : r).ToList();
    }

    /// <summary>A findings row's own action. Server and billing are gated by their
    /// element state.</summary>
    public static PbxDiagGo Go(PbxDiagFix fix, Func<string, PbxElementState> state,
        string? problemTrunkId = null) => fix switch
    {
        PbxDiagFix.Server => state("diag.server") is { IsEnabled: true }
            ? new PbxDiagGo.Server()
            : new PbxDiagGo.Why(state("diag.server").Why ?? "pmWhyNotDedicated"),
        PbxDiagFix.Trunks => new PbxDiagGo.Open(new PbxOpen(PbxTarget.Trunks, problemTrunkId, null)),
        PbxDiagFix.TrunkAdd => new PbxDiagGo.Open(new PbxOpen(
            state("trunk.add").IsEnabled ? PbxTarget.TrunkAdd : PbxTarget.Trunks, null, null)),
        PbxDiagFix.Routes => new PbxDiagGo.Open(new PbxOpen(PbxTarget.Routes, null, null)),
        PbxDiagFix.Staff => new PbxDiagGo.Open(new PbxOpen(PbxTarget.Staff, null, null)),
        PbxDiagFix.StaffAdd => new PbxDiagGo.Open(new PbxOpen(
            state("staff.add").IsEnabled ? PbxTarget.StaffAdd : PbxTarget.Staff, null, null)),
        PbxDiagFix.Order => state("more.billing") is { IsEnabled: true }
            ? new PbxDiagGo.Open(new PbxOpen(PbxTarget.Billing, null, null))
            : new PbxDiagGo.Why(state("more.billing").Why ?? "pmWhyOwnerOnly"),
        _ => new PbxDiagGo.Browser("/telephony"),
    };

    /// <summary>Plan rows, ordered for repair: red, amber, grey, healthy, then
    /// off rows at the end. Stable inside each group.</summary>
    public static IReadOnlyList<PbxTrunkRow> TrunkRows(PbxTrunkCanon? canon, PbxOverview o)
    {
        // Without a canonical plan there are no rows at all.
        if (canon is null) return Array.Empty<PbxTrunkRow>();
        // The source index keeps the model's order inside each repair rank.
        return PbxTrunkModel.Rows(canon, o)
            .Select((r, i) => (r, i))
            .OrderBy(x => RepairRank(x.r.Status))
            .ThenBy(x => x.i)
            .Select(x => x.r)
            .ToList();
    }

    /// <summary>The single repairable trunk row, when there is exactly one. Two of
    /// them is not "the" problem trunk.</summary>
    public static string? ProblemTrunkId(IReadOnlyList<PbxTrunkRow> rows)
    {
        // Off rows never count as a problem, even when red.
        var problems = rows.Where(r => !r.Status.Off && r.Status.Level is PbxLevel.Error or PbxLevel.Warn).ToList();
        // Zero problems or two or more give null.
        return problems.Count == 1 ? problems[0].Trunk.Id : null;
    }

    /// <summary>Device facts joined to the enabled staff rows they belong to, for
    /// phones whose own health says a problem. Broken first, then by extension.</summary>
    public static IReadOnlyList<PbxDiagPhoneRow> ProblemPhones(IReadOnlyList<PbxStaffOp> ops, IReadOnlyList<PbxDeviceHealth>? health)
    {
        // Without device health there are no problem phones.
        if (health is null) return Array.Empty<PbxDiagPhoneRow>();
        // ToDictionary throws on a duplicate id, so enabled staff ids must be unique. Disabled
        // staff are left out, which hides their devices too.
        var byId = ops.Where(o => o.Enabled).ToDictionary(o => o.Id, StringComparer.Ordinal);
        // Extensions sort numerically, digits only: "101" comes before "205". Anything that fails
        // to parse, such as "12a", " 7" or "-5", goes after every number.
        return health
            .Where(h => h.Enabled && h.Health is "broken" or "degraded" && byId.ContainsKey(h.OperatorId))
            .Select(h => { var op = byId[h.OperatorId]; return new PbxDiagPhoneRow(op, h, string.IsNullOrWhiteSpace(op.Name) ? op.Extension : op.Extension + " · " + op.Name); })
            .OrderBy(r => r.Device.Health == "broken" ? 0 : 1)
            .ThenBy(r => int.TryParse(r.Op.Extension, NumberStyles.None, CultureInfo.InvariantCulture, out var e) ? e : int.MaxValue)
            .ToList();
    }

    /// <summary>The outcome in support-safe form: id, status and code only.</summary>
    public static IReadOnlyList<string> SupportLines(PbxStOutcome? o)
    {
        // No outcome gives no support lines.
        if (o is null) return Array.Empty<string>();
        // Only id, status and code are written; details stay out. A missing time prints as "-",
        // for example "pbx selftest - verdict=ok".
        var lines = new List<string> { "pbx selftest " + (o.At ?? "-") + " verdict=" + o.Verdict };
        lines.AddRange(o.Checks.Select(c => $"  {c.Id}: {c.Status} {c.Code}"));
        return lines;
    }

    /// <summary>The server block read from the status and stats layers, falling
    /// back to the overview; a section's absence leaves its fact empty.</summary>
    public static PbxDiagServer Server(JsonElement? status, JsonElement? stats, PbxOverview? overview)
    {
        // A status or stats value that is not an object is treated as absent, so every fact drawn
        // from it stays empty.
        var s = status is { ValueKind: JsonValueKind.Object } e ? e : (JsonElement?)null;
        var st = stats is { ValueKind: JsonValueKind.Object } e2 ? e2 : (JsonElement?)null;
        var vm = s?.Obj("vm") ?? st?.Obj("vm");
        var health = st?.Obj("health");
        var mem = health?.Obj("mem");
        var load = health?.Obj("load");
        // Disk may sit under health or directly on stats; the health copy wins.
        var disk = health?.Obj("disk")
            ?? st?.Obj("disk");
        var fw = vm?.Obj("firmware");
        string? lastError = null;
        // lastError may be an object, where message is preferred over code, or a string. Any other
        // kind leaves it empty.
        switch (vm?.Prop("lastError"))
        {
            case { ValueKind: JsonValueKind.Object } er:
                lastError = er.Str("message") ?? er.Str("code");
                break;
            case { ValueKind: JsonValueKind.String } str:
                var text = str.GetString();
                // A blank string counts as no error.
                lastError = string.IsNullOrWhiteSpace(text) ? null : text;
                break;
        }
        // The 5-minute load per CPU as an integer share.
        int? loadPct = load?.Double("cpus") is double cpus && cpus > 0
            && load?.Double("l5") is double l5 && double.IsFinite(l5)
            ? (int?)Math.Round(l5 / cpus * 100, MidpointRounding.AwayFromZero) : null;
        var hang = health?.Obj("hang");
        var voip = overview?.Raw is { ValueKind: JsonValueKind.Object } r ? r.Obj("hang") : null;
        // Restarts prefer the health block's 24-hour count. The overview's total is used only when
        // its hang block says supported is true.
        var restarts = hang?.Int("restarts24h") ?? (voip?.Bool("supported") == true ? voip?.Int("total") : null);
        var tier = s?.Str("tier") ?? st?.Str("tier") ?? overview?.Pbx?.Tier;
        var vmState = vm?.Str("state") ?? overview?.Pbx?.VmState;
        // Heartbeat and firmware take the overview first, the reverse of tier and state, which
        // prefer status, then stats, then overview.
        var heartbeat = overview?.Pbx?.HeartbeatAt ?? vm?.Str("lastSeenAt");
        var firmware = overview?.Pbx?.Firmware ?? fw?.Str("active") ?? fw?.Str("image") ?? vm?.Str("imageTag");
        var hangErr = lastError;
        var verdict = health?.Str("verdict");
        // Stale only when the field is literally true; absent or non-boolean reads as fresh.
        var stale = health?.Bool("stale") == true;
        // Memory is reported as the available share and disk as the free share. For example, 2 GiB
        // available of 8 GiB gives 25.
        return new PbxDiagServer(
            tier, vmState, heartbeat, firmware, hangErr, verdict, stale, loadPct,
            Pct(mem?.Double("availableBytes"), mem?.Double("totalBytes")),
            Pct(disk?.Double("freeBytes"), disk?.Double("totalBytes")),
            restarts, hang?.Str("lastHangAt") ?? voip?.Str("lastAt"));
    }

    /// <summary>The server-health verdict line — three owned levels, no raw
    /// device text on it. <c>null</c> for an absent or unknown verdict.</summary>
    public static string? HealthKey(string? verdict) => verdict switch
    {
        "ok" => "pmSrvHealthOk",
        "warn" => "pmSrvHealthWarn",
        "crit" => "pmSrvHealthCrit",
        _ => null,
    };

    /// <summary>The level of the verdict line: ok is green, warn is amber, crit
    /// is red. An unknown verdict has the Unknown level.</summary>
    public static PbxLevel HealthLevel(string? verdict) => verdict switch
    {
        "ok" => PbxLevel.Ok,
        "warn" => PbxLevel.Warn,
        "crit" => PbxLevel.Error,
        _ => PbxLevel.Unknown,
    };

    /// <summary>The journal read's own window — error severity only, bounded by
    /// time and by the line limit.</summary>
    public static IReadOnlyDictionary<string, string> LogsQuery(DateTimeOffset now) => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["sev"] = "error",
        ["from"] = (now - LogWindow).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
        ["to"] = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
        ["limit"] = LogLines.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>The journal body read, newest first; a line's message is
    /// size-bounded.</summary>
    public static IReadOnlyList<PbxDiagLogLine>? LogLinesOf(JsonElement? j)
    {
        // A non-object body is null (nothing known). An explicit available=false is an empty list
        // (known to have no lines).
        if (j is not { ValueKind: JsonValueKind.Object } o) return null;
        if (o.Bool("available") is false) return Array.Empty<PbxDiagLogLine>();
        // Lines without a timestamp are dropped, and a message is cut to 300 characters. The
        // ordinal sort on the ts text is newest first only while every stamp shares one
        // fixed-width UTC format. The cap is applied after sorting, so the newest 20 survive.
        return o.Objects("lines")
            .Where(l => l.Str("ts") is not null)
            .Select(l => new PbxDiagLogLine(l.Str("ts"), l.Str("service") ?? "",
                (l.Str("msg") ?? "") is { Length: > 300 } m ? m[..300] : l.Str("msg") ?? ""))
            .OrderByDescending(l => l.Ts, StringComparer.Ordinal)
            .Take(LogLines)
            .ToList();
    }

    /// <summary>The audit read's request — opaque cursor plus the fixed page
    /// size.</summary>
    public static IReadOnlyDictionary<string, string> AuditQuery(string? before)
    {
        var q = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["limit"] = AuditPageSize.ToString(CultureInfo.InvariantCulture),
        };
        // An empty or null cursor omits "before", which requests the first page.
        if (!string.IsNullOrEmpty(before)) q["before"] = before!;
        return q;
    }

    /// <summary>The audit read's body reduced to its rows and the opaque cursor.
    /// Rows missing the two facts the row cannot exist without are dropped; every
    /// other optional fact falls back.</summary>
    public static PbxAuditPage? AuditPage(JsonElement? j)
    {
        if (j is not { ValueKind: JsonValueKind.Object } o) return null;
        // Rows need both an id and a time. Otherwise actor kind falls back to "system", iface to
        // "admin", op to "set" and more to 0. An object with neither label nor id is left out.
        var rows = o.Objects("entries")
            .Where(e => e.Str("id") is not null && e.Str("at") is not null)
            .Select(e =>
            {
                var actor = e.Obj("actor");
                var via = e.Obj("via");
                return new PbxAuditRow(
                    e.Str("id")!, e.Str("at")!,
                    actor?.Str("kind") ?? "system", actor?.Str("name"),
                    via?.Str("iface") ?? "admin", via?.Str("device"),
                    e.Strings("sections") ?? Array.Empty<string>(),
                    e.Objects("objects").Select(x => x.Str("label") ?? x.Str("id")).OfType<string>().ToList(),
                    e.Objects("changes").Select(c => new PbxAuditChange(
                        string.Join(" › ", c.Strings("at") ?? Array.Empty<string>()),
                        c.Str("op") ?? "set", c.Str("from"), c.Str("to"))).ToList(),
                    e.Int("more") ?? 0, e.Str("note"));
            })
            .ToList();
        // The cursor is null when the body has no "next".
        return new PbxAuditPage(rows, o.Str("next"));
    }

    /// <summary>The section's dashboard group; an unknown/future section has no
    /// group — never default-confirmed as another group.</summary>
    public static PbxAuditGroup? GroupOf(string section) => section switch
    {
        "operators" or "operatorOptions" or "operatorConnections" or "connectionOptions"
            or "deskPhones" or "agentShift" or "conferences" => PbxAuditGroup.Staff,
        "trunks" or "lines" => PbxAuditGroup.Trunks,
        "blocklist" or "routingScenario" or "ringGroups" or "answer" or "office" or "routing"
            or "outbound" or "callflow" or "ivr" or "autoCallback" => PbxAuditGroup.Routes,
        "recording" or "voicemail" or "ringSignals" or "alerts" or "options" or "webcall"
            or "voiceFx" or "security" or "presence" or "moh" or "connectionPolicy"
            or "callTranslate" => PbxAuditGroup.Rules,
        "diagnostics" or "account" or "vm" => PbxAuditGroup.Server,
        _ => null,
    };

    /// <summary>
    /// Any value outside the five named groups falls back to the generic label.
    /// </summary>
    public static string GroupKey(PbxAuditGroup g) => g switch
    {
        PbxAuditGroup.Staff => "pmStaffTitle",
        PbxAuditGroup.Trunks => "pmTrunksTitle",
        PbxAuditGroup.Routes => "pmRoutesTitle",
        PbxAuditGroup.Rules => "pmRulesTitle",
        PbxAuditGroup.Server => "pmDiagServerTitle",
        _ => "pmAuditOther",
    };

    /// <summary>The rows of one dashboard group, or all rows when no group is
    /// chosen.</summary>
    public static IReadOnlyList<PbxAuditRow> Filter(IReadOnlyList<PbxAuditRow> rows, PbxAuditGroup? group) =>
        group is { } g ? rows.Where(r => r.Group == g).ToList() : rows;

    /// <summary>The translated source badge text; null for an unknown/future
    /// interface (no label to attribute to).</summary>
    public static string? ViaKey(string iface) => iface switch
    {
        "app" => "pmAuditViaApp",
        "admin" => "pmAuditViaWeb",
        "api" => "pmAuditViaApi",
        _ => null,
    };

    /// <summary>
    /// A non-blank actor name wins over the kind. "api-key" is shown as staff, and any other kind
    /// as system.
    /// </summary>
    public static string Actor(PbxAuditRow r, PbxText t) => !string.IsNullOrWhiteSpace(r.ActorName)
        ? r.ActorName!
        : t(r.ActorKind switch { "owner" => "pmAuditOwner", "staff" or "api-key" => "pmAuditStaff", _ => "pmAuditSystem" });

    /// <summary>
    /// For an unknown interface there is no badge, and the device is not shown either.
    /// </summary>
    public static string? Via(PbxAuditRow r, PbxText t) =>
        ViaKey(r.Iface) is { } key
            ? string.IsNullOrWhiteSpace(r.Device)
                ? t(key)
                : t(key) + " · " + r.Device
            : null;

    /// <summary>One change line; an empty path or value shows as a dash.</summary>
    public static string ChangeText(PbxAuditChange c, PbxText t) =>
        t("pmAuditChange", ("field", c.Path.Length > 0 ? c.Path : "—"),
            ("from", c.From ?? "—"), ("to", c.To ?? "—"));

    /// <summary>A wire timestamp (ISO-8601 instant) in the PBX zone.</summary>
    public static string Clock(string iso, PbxOverview o) =>
        PbxHubModel.Clock(iso, PbxHubModel.ZoneOf(o));

    /// <summary>Today → "HH:mm", another day → "dd.MM HH:mm" in the PBX zone;
    /// an unparseable stamp shows as-is.</summary>
    public static string Stamp(string iso, PbxOverview? o, DateTimeOffset now)
    {
        // A stamp with no offset is taken as UTC. One that cannot be parsed is returned unchanged.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
            return iso;
        var zone = PbxHubModel.ZoneOf(o);
        var local = TimeZoneInfo.ConvertTime(at, zone);
        // "Today" is the current date in the PBX zone, not the host's. A 23:30 UTC event in a
        // UTC+2 zone falls on the next day's date.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        // The invariant culture keeps the separators fixed as ":" and ".".
        return local.ToString(local.Date == today ? "HH:mm" : "dd.MM HH:mm", CultureInfo.InvariantCulture);
    }

    public static PbxStOutcome? LastRun(PbxScope scope) => Session.GetValueOrDefault(Key(scope));

    /// <summary>
    /// Overwrites any earlier outcome for the same scope.
    /// </summary>
    public static void Remember(PbxScope scope, PbxStOutcome o) => Session[Key(scope)] = o;

    /// <summary>Sign-out cleanup: no outcome of one account is handed to the next
    /// login.</summary>
    public static void ForgetRuns() => Session.Clear();

    /// <summary>
    /// One slot per owner and location, so a new run replaces the previous one.
    /// </summary>
    private static string Key(PbxScope s) => s.OwnerId + "|" + s.LocationId;

    /// <summary>The integer share, clamped to 0..100 — a read that lost a counter
    /// must not paint a negative meter.</summary>
    private static int? Pct(double? part, double? total) =>
        part is double p && total is double t && double.IsFinite(p) && double.IsFinite(t) && t > 0
            ? Math.Clamp((int)Math.Round(p / t * 100, MidpointRounding.AwayFromZero), 0, 100)
            : null;

    /// <summary>Red, amber, grey, healthy, then off rows last.</summary>
    internal static int RepairRank(PbxTrunkStatus s) => s.Off ? 4 : s.Level switch
    {
        PbxLevel.Error => 0,
        PbxLevel.Warn => 1,
        PbxLevel.Unknown => 2,
        _ => 3,
    };
}
