/*
 * Turns the phone system's canonical JSON and its device status responses into staff rows for a
 * management screen. It also builds request bodies and text keys for adding, deleting and
 * ring-toggling operators, and for invite errors. Operators parses the operator list through
 * ParseOp, and Health and Registrations parse status bodies. Row joins each operator with those
 * lists and the people list to pick a state and a problem level, and Filter then narrows the rows
 * by filter and search text. Extension helpers gather every taken extension in canon to suggest a
 * free one, and gate helpers add extra conditions on top of PbxHubModel.State.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Manage.Pbx;

/// <summary>Блок «Сотрудники».</summary>
public static class PbxStaffModel
{
    /// <summary>
    /// When no operator has a numeric extension, SuggestExtension also starts at 101, since its
    /// running maximum starts at 100.
    /// </summary>
    public const int    FirstExtension = 101;
    public const string AdminCalls     = "/calls";
    public const string AdminStaff     = "/staff";

    /// <summary>
    /// Entries that ParseOp rejects are dropped. Extensions sort numerically, and anything
    /// NumberStyles.None cannot parse (signs, spaces, letters) goes last as int.MaxValue. Ties fall
    /// back to ordinal text, so "9", "0101", "101", "abc" sort in that order: "0101" and "101" both
    /// parse to 101, and "0101" wins the ordinal tie.
    /// </summary>
    public static IReadOnlyList<PbxStaffOp> Operators(JsonElement canon) =>
        PhoneJson.Objects(canon, "operators")
            .Select(ParseOp).OfType<PbxStaffOp>()
            .OrderBy(o => int.TryParse(o.Extension, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : int.MaxValue)
            .ThenBy(o => o.Extension, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Returns null when id or extension is missing, so one malformed operator never breaks the
    /// list.
    /// </summary>
    public static PbxStaffOp? ParseOp(JsonElement o)
    {
        if (PhoneJson.Str(o, "id") is not { } id || PhoneJson.Str(o, "extension") is not { } ext) return null;
        // Records whether a connections array was present at all, so an absent list can be told
        // apart from an empty one.
        var hasConns = PhoneJson.Prop(o, "connections") is { ValueKind: JsonValueKind.Array };
        // A connection counts as enabled unless "enabled" is explicitly false, and its kind
        // defaults to "account". Its platform is read only from a nested device object.
        // Connections without an id are discarded.
        var conns = PhoneJson.Objects(o, "connections").Select(c => new PbxStaffConn(
            PhoneJson.Str(c, "id") ?? "", PhoneJson.Str(c, "kind") ?? "account",
            PhoneJson.Bool(c, "enabled") != false,
            PhoneJson.Str(c, "label"),
            PhoneJson.Obj(c, "device") is { } d ? PhoneJson.Str(d, "platform") : null,
            PhoneJson.Str(c, "number"))).Where(c => c.Id.Length > 0).ToList();
        // The same defaults apply at operator level: a missing "enabled" means enabled, and a
        // missing kind means "local".
        return new(id, ext, PhoneJson.Str(o, "displayName"), PhoneJson.Str(o, "staffSub"),
            PhoneJson.Bool(o, "enabled") != false, PhoneJson.Str(o, "kind") ?? "local",
            PhoneJson.Str(o, "externalNumber"), PhoneJson.Str(o, "callTranslate"),
            PhoneJson.Str(o, "translateLang"), conns, hasConns);
    }

    /// <summary>
    /// Devices lacking either connectionId or operatorId are skipped. Health defaults to "unknown",
    /// and problems without a string code are dropped.
    /// </summary>
    public static IReadOnlyList<PbxDeviceHealth> Health(JsonElement body) =>
        PhoneJson.Objects(body, "devices")
            .Where(d => PhoneJson.Str(d, "connectionId") is not null && PhoneJson.Str(d, "operatorId") is not null)
            .Select(d => new PbxDeviceHealth(
                PhoneJson.Str(d, "connectionId")!, PhoneJson.Str(d, "operatorId")!,
                PhoneJson.Str(d, "platform") ?? "", PhoneJson.Bool(d, "enabled") != false,
                PhoneJson.Str(d, "health") ?? "unknown",
                PhoneJson.Objects(d, "problems").Select(p => PhoneJson.Str(p, "code"))
                    .OfType<string>().ToList(),
                PhoneJson.Str(d, "appVersion"))).ToList();

    /// <summary>
    /// Unlike Health, every device is kept even without ids, and a missing "registered" counts as
    /// not registered.
    /// </summary>
    public static IReadOnlyList<PbxRegDevice> Registrations(JsonElement body) =>
        PhoneJson.Objects(body, "devices").Select(d => new PbxRegDevice(
            PhoneJson.Str(d, "connectionId"), PhoneJson.Str(d, "operatorId"),
            PhoneJson.Str(d, "extension"), PhoneJson.Bool(d, "registered") ?? false,
            PhoneJson.Str(d, "since"))).ToList();

    /// <summary>
    /// Keeps trunks that are not explicitly disabled and have an id. The Tenant element holds that
    /// id, and the id is also the name when "name" is absent.
    /// </summary>
    public static IReadOnlyList<(string Tenant, string Name)> Trunks(JsonElement canon) =>
        PhoneJson.Objects(canon, "trunks").Where(t => PhoneJson.Bool(t, "enabled") != false
            && PhoneJson.Str(t, "id") is not null)
            .Select(t => (PhoneJson.Str(t, "id")!, PhoneJson.Str(t, "name") ?? PhoneJson.Str(t, "id")!)).ToList();

    /// <summary>
    /// True only when connectionPolicy.selfService.devices is explicitly false. A missing object or
    /// flag at any level leaves self-connect on.
    /// </summary>
    public static bool SelfConnectOff(JsonElement canon) =>
        PhoneJson.Obj(canon, "connectionPolicy") is { } p
        && PhoneJson.Obj(p, "selfService") is { } s
        && (PhoneJson.Bool(s, "devices") ?? true) == false;

    /// <summary>
    /// Produces one row per operator in input order. The health, regs and people lists may each be
    /// null while not yet loaded.
    /// </summary>
    public static IReadOnlyList<PbxStaffRow> Rows(IReadOnlyList<PbxStaffOp> ops,
        IReadOnlyList<PbxDeviceHealth>? health, IReadOnlyList<PbxRegDevice>? regs, IReadOnlyList<PbxPerson>? people) =>
        ops.Select(op => Row(op, health, regs, people)).ToList();

    public static PbxStaffRow Row(PbxStaffOp op, IReadOnlyList<PbxDeviceHealth>? health,
        IReadOnlyList<PbxRegDevice>? regs, IReadOnlyList<PbxPerson>? people)
    {
        // A person name is found only when the operator is linked through StaffSub and the people
        // list is loaded. A sub absent from the list gives null.
        var person = op.StaffSub is { } sub && people is not null
            ? people.FirstOrDefault(p => p.Sub == sub)?.Name : null;
        // devs stays null when health was not loaded, which is kept distinct from a loaded but
        // empty list.
        var devs = health?.Where(h => h.OperatorId == op.Id).ToList();
        var hints = (devs ?? []).Select(h => (h.Platform, LevelOf(h.Health))).ToList();
        // The worst health wins: broken beats degraded, which beats ok. For example, one "ok" and
        // one "degraded" device give Warn. An empty device list, or only unknown health, gives
        // Unknown.
        var level = devs is null          ? PbxLevel.Unknown
                  : devs.Any(h => h.Health == "broken")   ? PbxLevel.Error
                  : devs.Any(h => h.Health == "degraded") ? PbxLevel.Warn
                  : devs.Any(h => h.Health == "ok")       ? PbxLevel.Ok
                  : PbxLevel.Unknown;
        // A registration belongs to the operator by operator id. A registration without an
        // operator id is matched by extension instead.
        var mine = regs?.Where(r => r.OperatorId == op.Id
            || (r.OperatorId is null && r.Extension == op.Extension)).ToList();
        var online = mine?.Count(r => r.Registered) ?? 0;
        PbxStaffState state; string? since = null;
        // The first matching branch wins. A disabled operator shows Disabled even with phones
        // online. If registrations are not loaded or PaidOnly is set, the state is Unknown rather
        // than Offline.
        if (!op.Enabled) state = PbxStaffState.Disabled;
        else if (op.Phones == 0) state = PbxStaffState.NoPhone;
        else if (mine is null || op.PaidOnly) state = PbxStaffState.Unknown;
        else if (online > 0) state = PbxStaffState.Online;
        else
        {
            // The newest Since is picked by ordinal text comparison. It stays null when no
            // registration carries one.
            state = PbxStaffState.Offline;
            since = mine.Select(r => r.Since).Where(s => s is not null)
                .OrderByDescending(s => s, StringComparer.Ordinal).FirstOrDefault();
        }
        return new(op, person, state, online, since, level, hints);
    }

    /// <summary>
    /// Any health string other than the three known ones maps to Unknown.
    /// </summary>
    public static PbxLevel LevelOf(string health) => health switch
    {
        "ok" => PbxLevel.Ok, "degraded" => PbxLevel.Warn, "broken" => PbxLevel.Error, _ => PbxLevel.Unknown
    };

    public static IReadOnlyList<PbxStaffRow> Filter(IReadOnlyList<PbxStaffRow> rows, string query, PbxStaffFilter filter)
    {
        // A null query is treated as empty, and an empty query keeps every row that passed the
        // filter.
        var q = (query ?? "").Trim();
        // Only the digits of the query are matched against the external number, and only when
        // there are at least three. For example, "+7 (912)" searches for "7912", while "12"
        // matches just extensions and names. The digits must appear contiguously in the stored
        // number.
        var digits = new string(q.Where(char.IsDigit).ToArray());
        return rows.Where(r => filter switch
        {
            PbxStaffFilter.Problem => r.Level is PbxLevel.Error or PbxLevel.Warn,
            PbxStaffFilter.Offline => r.State == PbxStaffState.Offline,
            PbxStaffFilter.NoPhone => r.State == PbxStaffState.NoPhone,
            _ => true
        }).Where(r => q.Length == 0
            || r.Op.Extension.Contains(q, StringComparison.OrdinalIgnoreCase)
            || (r.Op.Name?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
            || (r.Person?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
            || (digits.Length >= 3 && (r.Op.ExternalNumber ?? "").Contains(digits, StringComparison.Ordinal)))
            .ToList();
    }

    /// <summary>Состояние-колонка строки.</summary>
    public static string? StateText(PbxStaffRow r, PbxText t, TimeZoneInfo? zone) => r.State switch
    {
        PbxStaffState.Online   => t("pmStateOnline", ("n", r.Online)),
        PbxStaffState.Offline  => r.Since is not null
            ? t("pmStateOfflineSince", ("time", PbxHubModel.Clock(r.Since, zone)))
            : t("pmFilterOffline"),
        PbxStaffState.Disabled => t("pmStateDisabled"),
        PbxStaffState.NoPhone  => t("pmFilterNoPhone"),
        _ => null
    };

    /// <summary>
    /// A linked operator whose person is not found, or whose people list is not loaded, gets null.
    /// Only an unlinked operator gets the not-linked text.
    /// </summary>
    public static string? PersonText(PbxStaffRow r, PbxText t)
        => r.Person is { } p ? t("pmStaffPerson", ("name", p))
         : r.Op.StaffSub is not null ? null : t("pmStaffNotLinked");

    // ---------- формы добавления/приглашения ----------

    public static string SuggestExtension(JsonElement canon)
    {
        // The maximum is taken over numeric operator extensions only, with a floor of 100. The
        // candidate then steps past extensions taken by any kind. For example, operators 101 and
        // 105 plus a ring group on 106 give 107.
        var taken = TakenExtensions(canon);
        var max = 100;
        foreach (var o in PhoneJson.Objects(canon, "operators"))
            if (int.TryParse(PhoneJson.Str(o, "extension"), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > max) max = n;
        var c = max + 1;
        while (taken.Contains(c.ToString(CultureInfo.InvariantCulture))) c++;
        return c.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// busy is added to the taken set even if canon does not list it. A non-numeric busy falls back
    /// to SuggestExtension. Otherwise the search counts up from busy: with "101" busy and "102"
    /// taken, the result is "103".
    /// </summary>
    public static string NextAfter(JsonElement canon, string busy)
    {
        var taken = TakenExtensions(canon);
        taken.Add(busy);
        if (!int.TryParse(busy, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            return SuggestExtension(canon);
        while (taken.Contains((++n).ToString(CultureInfo.InvariantCulture))) { }
        return n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Extensions are compared as ordinal strings, so "0101" and "101" are different entries.
    /// </summary>
    public static HashSet<string> TakenExtensions(JsonElement canon)
    {
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kind in new[] { "operators", "ringGroups", "conferences", "secretaryExtensions" })
            foreach (var o in PhoneJson.Objects(canon, kind))
                if (PhoneJson.Str(o, "extension") is { } e) taken.Add(e);
        if (PhoneJson.Str(canon, "botExtension") is { } bot) taken.Add(bot);
        return taken;
    }

    /// <summary>
    /// Accepts two to six ASCII digits only, so "5", "1234567" and non-ASCII digits are rejected.
    /// </summary>
    public static bool ValidExtension(string? ext) => ext is { Length: >= 2 and <= 6 } && ext.All(char.IsAsciiDigit);

    public static JsonObject AddBody(bool external, string? name, string? extension,
        string suggested, string? staffSub, string? externalNumber, string? trunkId)
    {
        var body = new JsonObject();
        // The name is trimmed and sent only when it is not blank.
        if (!string.IsNullOrWhiteSpace(name)) body["displayName"] = name.Trim();
        // Предложенный номер не трогали — не шлём.
        if (!string.IsNullOrWhiteSpace(extension) && extension.Trim() != suggested) body["extension"] = extension.Trim();
        // staffSub is sent as given, without trimming.
        if (!string.IsNullOrEmpty(staffSub)) body["staffSub"] = staffSub;
        // Local operators get no kind field. External ones always carry externalNumber, which is
        // an empty string when none was given, and carry a trunk route only when a trunk id is
        // set.
        if (external)
        {
            body["kind"] = "external";
            body["externalNumber"] = (externalNumber ?? "").Trim();
            if (!string.IsNullOrEmpty(trunkId))
                body["via"] = new JsonObject { ["kind"] = "trunk", ["trunkId"] = trunkId };
        }
        return body;
    }

    /// <summary>
    /// Known codes map to text keys. Any other code keeps the exception's own Key.
    /// </summary>
    public static string AddError(PbxManageException e) => e.Code switch
    {
        "extension_taken" => "pmErrExtensionTaken",
        "extension_reserved_emergency" => "pmErrExtensionReserved",
        "invalid_extension" or "invalid_external_number" or "invalid_via" or "staff_required" => "pmErrInvalidField",
        _ => e.Key
    };

    /// <summary>
    /// Names the form field to highlight for each code. Unknown codes fall back to the field
    /// reported by the exception.
    /// </summary>
    public static string? AddErrorField(PbxManageException e) => e.Code switch
    {
        "extension_taken" or "extension_reserved_emergency" or "invalid_extension" => "extension",
        "invalid_external_number" => "externalNumber",
        "invalid_via" => "via",
        "staff_not_found" or "staff_required" => "person",
        _ => e.Field
    };

    /// <summary>Причины `identity_conflict` → ключ строки.</summary>
    public static string InviteError(PbxManageException e)
        => e.Code == "identity_conflict" ? e.Reason switch
        {
            "owner_identity" => "pmErrIdentityOwner",
            "email_registered" => "pmErrIdentityEmailRegistered",
            "already_staff" => "pmErrIdentityAlreadyStaff",
            "operator_bound" => "pmErrIdentityOperatorBound",
            _ => "pmErrIdentity"
        } : e.Key;

    // ---------- увольнение != удаление ----------

    public static PbxDeleteEffects Effects(JsonElement canon, PbxStaffOp op, string? mySub)
    {
        // Lists the ring groups containing this operator by name, falling back to extension.
        // Groups with neither are left out.
        var groups = PhoneJson.Objects(canon, "ringGroups")
            .Where(g => GroupHas(g, op))
            .Select(g => PhoneJson.Str(g, "name") ?? PhoneJson.Str(g, "extension") ?? "")
            .Where(n => n.Length > 0).ToList();
        // Counts enabled operators across canon. LastOne holds when this operator is enabled and
        // is the only one enabled, for example one enabled operator out of three. OwnNumber holds
        // when the operator is linked to the current user's sub.
        var enabled = PbxStaffModel.Operators(canon).Count(o => o.Enabled);
        return new(op.Phones, groups,
            OwnNumber: mySub is not null && op.StaffSub == mySub,
            LastOne: op.Enabled && enabled <= 1);
    }

    /// <summary>
    /// A group without a ring object never matches. Membership counts through either the plain
    /// extension list or a member entry matching by extension or by operator id.
    /// </summary>
    private static bool GroupHas(JsonElement g, PbxStaffOp op) =>
        PhoneJson.Obj(g, "ring") is { } r
        && ((PhoneJson.Strings(r, "extensions") is { } ids && ids.Contains(op.Extension))
            || PhoneJson.Objects(r, "members").Any(m => PhoneJson.Str(m, "extension") == op.Extension
                || PhoneJson.Str(m, "operatorId") == op.Id));

    /// <summary>
    /// Warnings about the user's own number and the last operator come first, then stopped phones
    /// and groups left. The freed extension is always listed, and the person-stays line is added
    /// only for a linked operator.
    /// </summary>
    public static IReadOnlyList<string> EffectLines(PbxDeleteEffects fx, PbxStaffOp op, PbxText t)
    {
        var lines = new List<string>();
        if (fx.OwnNumber) lines.Add(t("pmDelOwnNumber"));
        if (fx.LastOne) lines.Add(t("pmDelLastOne"));
        if (fx.Phones > 0) lines.Add(t("pmDelPhonesStop", ("n", fx.Phones)));
        lines.AddRange(fx.Groups.Select(g => t("pmDelLeavesGroup", ("name", g))));
        lines.Add(t("pmDelNumberFreed", ("ext", op.Extension)));
        if (op.StaffSub is not null) lines.Add(t("pmDelPersonStays"));
        return lines;
    }

    /// <summary>Только отказы удаления; иной код — null.</summary>
    public static PbxDeleteState? OnDeleteError(PbxManageException e, PbxText t) => e.Code switch
    {
        "operator_in_use" => e.CanForce ? new PbxDeleteState(PbxDeleteStep.InUse, UsedInLines(e, t))
            : new(PbxDeleteStep.Blocked, UsedInLines(e, t), 0, "pmErrOperatorInUse"),
        "dispatch_queue_shape" => new PbxDeleteState(PbxDeleteStep.Blocked, [], 0, "pmErrQueueShape"),
        _ => null
    };

    /// <summary>Названия групп/правил, где занят сотрудник.</summary>
    public static IReadOnlyList<string> UsedInLines(PbxManageException e, PbxText t) =>
        e.UsedIn.Select(u => (PhoneJson.Str(u, "kind") ?? "", PhoneJson.Str(u, "ruleName") ?? PhoneJson.Str(u, "name")
            ?? PhoneJson.Str(u, "ruleId") ?? ""))
            .Select(x => x.Item1.StartsWith("ringGroup", StringComparison.Ordinal)
                ? t("pmDelUsedGroup", ("name", x.Item2)) : t("pmDelUsedRule", ("name", x.Item2)))
            .Distinct().ToList();

    /// <summary>
    /// The count is the number of disabled rule ids, or 0 when the list is absent.
    /// </summary>
    public static PbxDeleteState Deleted(JsonElement body) =>
        new(PbxDeleteStep.Done, [], PhoneJson.Strings(body, "disabledRuleIds")?.Count ?? 0);

    // ---------- блок «Настройки» ----------

    /// <summary>Код отказа → ключ причины; иной код — нейтральная «проверьте».</summary>
    public static string WhyKey(string? reason) => reason switch
    {
        "cloud" => "dtWhyCloud",
        "policy_off" => "dtWhyPolicyOff",
        "person" => "dtWhyPerson",
        "role" => "dtWhyRole",
        "no_extension" => "dtWhyNoExtension",
        "shared_edge" => "dtWhySharedEdge",
        "firmware" => "dtWhyFirmware",
        _ => "dtWhyCheck"
    };

    /// <summary>
    /// An unlinked operator uses its own callTranslate setting, defaulting to the location mode
    /// key.
    /// </summary>
    public static PbxTranslateLine TranslateLine(PbxStaffOp op, JsonElement? access, string? locationId)
    {
        if (op.StaffSub is null)
            return new(op.CallTranslate switch { "allow" => "pmTrModeAllow", "deny" => "pmTrModeDeny", _ => "pmTrModeLocation" });
        // A linked operator whose access data is not loaded gets an unknown explanation.
        if (access is not { } a) return new("pmWhyUnknown");
        // A point without a locationId is treated as matching the requested location.
        var p = PhoneJson.Objects(a, "points").FirstOrDefault(p => PhoneJson.Str(p, "operatorId") == op.Id
            && (PhoneJson.Str(p, "locationId") ?? locationId) == locationId);
        // FirstOrDefault on no match yields a default element that is not an object. That case
        // reads as cannot, with the no-extension reason.
        if (p.ValueKind != JsonValueKind.Object) return new("pmTrCannot", WhyKey("no_extension"));
        // Availability must be explicitly true. A missing flag counts as unavailable, and the
        // point's reason picks the explanation, with unknown reasons getting the neutral check
        // key.
        if ((PhoneJson.Bool(p, "available") ?? false) != true) return new("pmTrCannot", WhyKey(PhoneJson.Str(p, "reason")));
        var via = PhoneJson.Str(p, "via");
        return new(via switch { "person" or "people" or "extension" => "pmTrCanPersonal", "role" => "pmTrCanRole", _ => "pmTrCanAll" });
    }

    /// <summary>Личный режим выигрывает; иначе — режим из доступа, по умолчанию inherit.</summary>
    public static string PersonMode(string? staffSub, IReadOnlyList<PbxPerson>? people, JsonElement? access)
    {
        // A mode set on the person in the people list takes precedence. Otherwise the access
        // "person.mode" is used, with any value other than allow or deny reading as inherit.
        var own = staffSub is not null && people is not null
            ? people.FirstOrDefault(p => p.Sub == staffSub)?.CallTranslate : null;
        return own ?? (access is { } a && PhoneJson.Obj(a, "person") is { } pp
            && PhoneJson.Str(pp, "mode") is { } m ? m switch { "allow" => "allow", "deny" => "deny", _ => "inherit" } : "inherit");
    }

    // ---------- гейт ----------

    public static PbxElementState State(string right, PhoneSsContext? ctx, PbxOverview? o = null)
        => PbxHubModel.State(right, ctx, o);

    /// <summary>
    /// An otherwise enabled bind control stays off until the people list has loaded.
    /// </summary>
    public static PbxElementState BindState(PhoneSsContext? ctx, PbxOverview? o, bool peopleLoaded)
    {
        var gate = State("staff.bindPerson", ctx, o);
        return gate.IsEnabled && !peopleLoaded ? PbxElementState.Off("pmWhyStaffList") : gate;
    }

    public static PbxElementState FireState(PhoneSsContext? ctx, PbxOverview? o = null)
        => State("staff.fire", ctx, o);

    /// <summary>
    /// An otherwise enabled ring toggle is turned off for operators that are not Migrated.
    /// </summary>
    public static PbxElementState RingToggleState(PbxStaffOp op, PhoneSsContext? ctx, PbxOverview? o = null)
    {
        var gate = State("staff.ringToggle", ctx, o);
        return gate.IsEnabled && !op.Migrated ? PbxElementState.Off("pmWhyWebOnly") : gate;
    }

    /// <summary>
    /// Sends a single update operation with a new requestId per call, formatted as 32 hex digits
    /// with no hyphens. A null connectionId is written as JSON null.
    /// </summary>
    public static JsonObject RingToggleBody(string operatorId, string? connectionId, bool enabled) => new()
    {
        ["operatorId"] = operatorId, ["requestId"] = Guid.NewGuid().ToString("N"),
        ["operations"] = new JsonArray(new JsonObject
        {
            ["op"] = "update", ["connectionId"] = connectionId,
            ["patch"] = new JsonObject { ["enabled"] = enabled }
        })
    };
}
