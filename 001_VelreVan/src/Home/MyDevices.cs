namespace VelreVan.Home;

using System.Globalization;
using VelreVan.Api;

/* Device ordering, naming and the collapsed Home card. Pure: nothing here touches IO
 * or the clock. */
public static class MyDevices
{
    public const int HomeCollapsedRows = 3;

    public static DeviceKind KindOf(string platform, string clientKind) => platform switch
    {
        "android" => DeviceKind.Android,
        "ios" => DeviceKind.Ios,
        "desktop" => DeviceKind.Desktop,
        "browser" => clientKind == "extension" ? DeviceKind.Extension : DeviceKind.Browser,
        _ => DeviceKind.Unknown,
    };

    public static DeviceKind KindOfType(string deviceType) => deviceType switch
    {
        "android" => DeviceKind.Android,
        "ios" => DeviceKind.Ios,
        "desktop" => DeviceKind.Desktop,
        "browser" => DeviceKind.Browser,
        "extension" => DeviceKind.Extension,
        "deskPhone" => DeviceKind.DeskPhone,
        _ => DeviceKind.Unknown,
    };

    /* The order of device types among unnamed devices. */
    public static readonly IReadOnlyList<string> TypeOrder = ["android", "ios", "desktop", "browser", "extension", "deskPhone", "unknown"];

    private static readonly HashSet<string> OwnLineCodes = ["connection_disabled", "not_in_ring_plan"];

    public static string TypeCode(DeviceKind k) => k switch
    {
        DeviceKind.Android => "android",
        DeviceKind.Ios => "ios",
        DeviceKind.Desktop => "desktop",
        DeviceKind.Browser => "browser",
        DeviceKind.Extension => "extension",
        DeviceKind.DeskPhone => "deskPhone",
        _ => "unknown",
    };

    /// <summary>
    /// A missing timestamp, or one that does not parse, gives null. One without an offset is read
    /// as UTC.
    /// </summary>
    private static long? Ms(string? iso) => DateTimeOffset.TryParse(
        iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset d) ? d.ToUnixTimeMilliseconds() : null;

    public static DeviceStatus Status(PhoneInventoryItem it, long nowMs)
    {
        if (!it.Enabled) return DeviceStatus.Disabled;          // disabled always wins
        PhoneInventoryRegistration r = it.Registration;
        string presence = r.State;
        /* StaleAfterSec only ever downgrades, and only a known presence: server Unknown
           stays Unknown, and an online device with no staleness bound is still online. */
        long? observed = Ms(r.ObservedAt);
        // Staleness applies only when both the observation time and the bound are present and
        // parse. Example: observed 10 000 ms, bound 30 s, now 45 000 ms gives 35 000 > 30 000, so
        // the device becomes unknown.
        if (presence != "unknown" && observed is { } o && r.StaleAfterSec is { } stale
            && nowMs - o > (long)stale * 1000) presence = "unknown";
        // Wake-ready only replaces a plain offline; a device made unknown by staleness stays
        // unknown.
        if (presence == "offline" && it.WakeState == "ready") return DeviceStatus.WakeReady;
        return presence switch { "online" => DeviceStatus.Online, "offline" => DeviceStatus.Offline, _ => DeviceStatus.Unknown };
    }

    public static string StatusCode(DeviceStatus s) => s switch
    {
        DeviceStatus.Online => "online",
        DeviceStatus.Offline => "offline",
        DeviceStatus.WakeReady => "wakeReady",
        DeviceStatus.Disabled => "disabled",
        _ => "unknown",
    };

    /* The reason code shown on a row, for the presenter to translate; none on a disabled row. */
    public static string? PrimaryReason(PhoneInventoryItem it)
    {
        if (!it.Enabled) return null;
        /* connection_disabled and not_in_ring_plan are this row's own state, shown as its
         * own chip — as a problem they'd outrank the exclusion they explain. */
        List<PhoneInventoryProblem> linePs = [.. it.Health.Problems.Where(p => !OwnLineCodes.Contains(p.Code))];
        PhoneInventoryProblem? blocker = linePs.FirstOrDefault(p => p.Severity == "blocker");
        if (blocker is not null) return "problem:" + blocker.Code;
        PhoneInventoryRingPlan? ring = it.RingPlan;
        // Exclusion from the ring plan ranks below a blocker but above a closed schedule and any
        // warning.
        if (ring is { Included: false }) return "notInRingPlan";
        if (it.ScheduleState is { OpenNow: false }) return "scheduleClosed";
        PhoneInventoryProblem? warn = linePs.FirstOrDefault(p => p.Severity == "warn");
        if (warn is not null) return "problem:" + warn.Code;
        if (ring is { Group: false, Direct: true }) return "onlyDirect";
        if (ring is { Group: true, Direct: false }) return "onlyGroup";
        // An open schedule is shown only when a next change time is known.
        if (it.ScheduleState is { OpenNow: true, NextChangeAt: { Length: > 0 } }) return "scheduleOpen";
        return null;
    }

    /* Why a device should be set aside: the exclusion from the ring plan, or a blocker
     * problem other than the row's own state. */
    public static bool HasBlocker(PhoneInventoryItem it) => it.Enabled && (
        it.RingPlan is { Included: false }
        || it.Health.Problems.Any(p => p.Severity == "blocker" && !OwnLineCodes.Contains(p.Code)));

    public static string? Badge(PhoneInventoryItem it, DeviceLocal local)
    {
        // Only app rows can be this device; an empty local connection id means no row gets a
        // badge.
        if (it.Kind != "app" || string.IsNullOrEmpty(local?.CurrentConnectionId)) return null;
        // The connection and the device id must both match, so a reconnected device with a stale
        // connection id gets no badge.
        if (it.ConnectionId != local.CurrentConnectionId || it.DeviceId != local.DeviceId) return null;
        return it.DeviceType switch
        {
            "android" or "ios" => "thisPhone",
            "desktop" => "thisComputer",
            "extension" => "thisExtension",
            "browser" => "thisTab",
            _ => "thisDevice",
        };
    }

    public static (DeviceIcon Edit, DeviceIcon Sign) Actions(PhoneInventoryItem it, DeviceLocal local)
    {
        DeviceIcon edit = (it.Actions.EditLabel.Allowed || it.Actions.EditSchedule.Allowed)
            ? DeviceIcon.Shown : DeviceIcon.Hidden;
        DeviceIcon sign = it.Actions.Disconnect.Allowed ? DeviceIcon.Shown : DeviceIcon.Hidden;
        /* This device cannot be signed out while it has a call running. */
        if (sign == DeviceIcon.Shown && local?.ActiveCall == true && Badge(it, local) is not null)
            sign = DeviceIcon.DisabledActiveCall;
        return (edit, sign);
    }

    public static string IconCode(DeviceIcon i) => i switch
    {
        DeviceIcon.Shown => "shown",
        DeviceIcon.DisabledActiveCall => "disabled:activeCall",
        _ => "hidden",
    };

    /* Labels when the server supplied any, then the model; fallbacks per device type
     * otherwise, numbered only among fallback devices and only from the second on.
     * ConnectionId is the deterministic order, so the numbers hold still across refreshes. */
    public static IReadOnlyDictionary<string, string> Names(IReadOnlyList<PhoneInventoryItem> items)
    {
        Dictionary<string, string> names = new(StringComparer.Ordinal);
        Dictionary<string, int> seen = new(StringComparer.Ordinal);
        // Sorting by ConnectionId before counting ties each number to the same device whatever
        // order the items arrive in.
        foreach (PhoneInventoryItem it in items.OrderBy(i => i.ConnectionId, StringComparer.Ordinal))
        {
            if (!string.IsNullOrEmpty(it.Label)) names[it.ConnectionId] = it.Label;
            else if (!string.IsNullOrEmpty(it.ModelLabel)) names[it.ConnectionId] = "model:" + it.ModelLabel;
            else
            {
                // The per-type counter starts at 1, so the first fallback of a type gets no number
                // and the second is "#2".
                int n = seen[it.DeviceType] = seen.GetValueOrDefault(it.DeviceType) + 1;
                names[it.ConnectionId] = "fallback:" + it.DeviceType + (n > 1 ? "#" + n : "");
            }
        }
        return names;
    }

    public static long? LastCallMs(PhoneInventoryItem it) => Ms(it.LastCallAt);

    /* Enabled first; among them last call descending (an unused device below one used a
     * moment ago); badged before unbadged. */
    public static IReadOnlyList<string> Order(IReadOnlyList<PhoneInventoryItem> items, DeviceLocal local)
    {
        IReadOnlyDictionary<string, string> names = Names(items);
        static int Rank(PhoneInventoryItem it)
        {
            if (!it.Enabled) return 2;
            return LastCallMs(it).HasValue ? 0 : 1;
        }
        /* The label, else the model label. */
        static string? Text(PhoneInventoryItem it) => string.IsNullOrEmpty(it.Label)
            ? (string.IsNullOrEmpty(it.ModelLabel) ? null : it.ModelLabel)
            : it.Label;
        /* Two of a kind ordered by their number, not as text — Phone, #2, then #10. */
        int Type(PhoneInventoryItem it)
        {
            string n = names[it.ConnectionId];
            int h = n.IndexOf('#');
            // A name without '#', or with a number that does not parse, counts as 1, so the first
            // fallback of a type sorts before its "#2".
            int num = h >= 0 && int.TryParse(n[(h + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 1;
            // Type index times 1000 plus the number: the second ios device (index 1) gives 1002,
            // the first desktop 2001. This only holds while a type has fewer than 1000 fallback
            // devices.
            return TypeOrder.ToList().IndexOf(it.DeviceType) * 1000 + num;
        }
        /* Named devices compare as the culture orders words and come before unnamed ones;
         * unnamed ones go by type, then by their number. */
        int ByName(PhoneInventoryItem a, PhoneInventoryItem b)
        {
            string? x = Text(a), y = Text(b);
            // The sign is taken so the result stays within -1..1, like the other comparisons here.
            if (x is not null && y is not null) return Math.Sign(string.Compare(x, y, Culture(local?.Locale), CompareOptions.None));
            // Exactly one side is named; the named side comes first.
            if (x is not null || y is not null) return x is null ? 1 : -1;
            return Type(a).CompareTo(Type(b));
        }
        int Compare(PhoneInventoryItem a, PhoneInventoryItem b)
        {
            int c = Rank(a).CompareTo(Rank(b)); if (c != 0) return c;
            // Only rank-0 rows have a last call, so the most recent sorts first; the ?? 0 is never
            // reached for them. Example: calls at 2000 and 1000 give 2000 first.
            if (Rank(a) == 0) { c = (LastCallMs(b) ?? 0).CompareTo(LastCallMs(a) ?? 0); if (c != 0) return c; }
            // Badges break ties among enabled rows only; disabled rows skip straight to names.
            if (Rank(a) != 2) { c = (Badge(a, local) is null ? 1 : 0).CompareTo(Badge(b, local) is null ? 1 : 0); if (c != 0) return c; }
            int by = ByName(a, b);
            // ConnectionId is the final tiebreak, so the comparison is total and the order holds
            // still across refreshes.
            return by != 0 ? by : string.CompareOrdinal(a.ConnectionId, b.ConnectionId);
        }
        List<PhoneInventoryItem> sorted = items.ToList();
        sorted.Sort(Compare);
        return sorted.Select(i => i.ConnectionId).ToList();
    }

    /* The number of contacts registered on a SIP account, shown only when more than one
     * registration holds the account at once. */
    public static int? PhonesOnAccount(PhoneInventoryItem it) =>
        it.Kind == "sipAccount" && it.RegisteredContacts is { } n && n >= 2 ? it.RegisteredContacts : null;

    /* Pinned ids that are still present keep their order; the others follow in the
     * computed order. */
    public static IReadOnlyList<string> StableOrder(IReadOnlyList<string> computed, IReadOnlyList<string>? pinned)
    {
        // Without pins the computed order is returned as it is.
        if (pinned is null) return computed;
        HashSet<string> current = new(computed, StringComparer.Ordinal);
        // Pinned ids no longer present are dropped, and pinned order is kept.
        List<string> kept = [.. pinned.Where(current.Contains)];
        HashSet<string> keptSet = new(kept, StringComparer.Ordinal);
        return [.. kept, .. computed.Where(id => !keptSet.Contains(id))];
    }

    public static (IReadOnlyList<string> Visible, int HiddenBlockers) HomeCard(
        IReadOnlyList<PhoneInventoryItem> items, DeviceLocal local, int collapsed = HomeCollapsedRows)
    {
        IReadOnlyList<string> ordered = Order(items, local);
        // ToDictionary throws on duplicate ConnectionIds; the legacy path removes them, but
        // inventory items must already be unique.
        Dictionary<string, PhoneInventoryItem> byId = items.ToDictionary(i => i.ConnectionId, StringComparer.Ordinal);
        // Only rows past the collapsed ones are counted. Example: 5 rows with collapsed 3 count
        // blockers among the last 2.
        return ([.. ordered.Take(collapsed)], ordered.Skip(collapsed).Count(id => HasBlocker(byId[id])));
    }

    public static int HiddenBlockers(IReadOnlyList<DeviceRow> ordered, int collapsed = HomeCollapsedRows)
        => ordered.Skip(collapsed).Count(r => r.Blocker);

    /* The older backend: one PhoneDevice per connection, with label and scheduling kept
     * under "connections". */
    public static IReadOnlyList<PhoneInventoryItem> FromLegacy(
        IReadOnlyList<PhoneDevice> devices, PhoneMyConnections? connections, DateTimeOffset now)
    {
        bool readable = connections is not null && !connections.Unreadable;
        TimeZoneInfo? zone = ScheduleRules.Zone(connections?.Timezone);
        Dictionary<string, PhoneMyConnection> by = new(StringComparer.Ordinal);
        foreach (PhoneMyConnection c in connections?.List ?? [])
            by.TryAdd(c.Id, c);
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<PhoneInventoryItem> items = [];
        foreach (PhoneDevice d in devices)
        {
            // Rows without a connection id and repeated connection ids are dropped, so later
            // dictionaries keyed by ConnectionId never see a duplicate; the first occurrence wins.
            if (string.IsNullOrEmpty(d.ConnectionId) || !seen.Add(d.ConnectionId)) continue;
            by.TryGetValue(d.ConnectionId, out PhoneMyConnection? conn);
            DeviceKind kind = KindOf(d.Platform, d.ClientKind);
            // A connection missing from the list does not disable the device; only an explicit
            // false does.
            bool enabled = d.Enabled && (conn?.Enabled ?? true);
            // The connection's label wins over the device's own; both are trimmed, and a blank
            // label becomes none.
            string? label = !string.IsNullOrWhiteSpace(conn?.Label) ? conn!.Label.Trim()
                : !string.IsNullOrWhiteSpace(d.Label) ? d.Label.Trim() : null;
            PhoneInventoryScheduleState? state = null;
            if (conn is not null)
            {
                // No schedule, or an always-on schedule, counts as open with no next change.
                if (conn.Schedule is null || conn.Schedule.Always)
                    state = new PhoneInventoryScheduleState(true, null, null);
                else if (conn.OpenNow is { } openNow)
                {
                    // Without a resolvable time zone the next change is left empty, but the open
                    // state is still reported.
                    ScheduleRules.Change? next = zone is null ? null : ScheduleRules.NextChange(conn.Schedule, now, zone);
                    state = new PhoneInventoryScheduleState(openNow,
                        next?.At.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                        next?.Opens);
                }
                else state = new PhoneInventoryScheduleState(null, null, null);
            }
            // A refused edit reads as "unknown" when the connections could not be read or this row
            // has none, and as "policy" when they were read and refused it.
            PhoneInventoryAction Edit(bool t) => t ? new(true, null) : new(false, conn is null || !readable ? "unknown" : "policy");
            items.Add(new PhoneInventoryItem(
                d.ConnectionId,
                d.DeviceId,
                "app",
                TypeCode(kind),
                enabled,
                new PhoneInventoryRegistration(d.Registered && enabled ? "online" : "unknown", null, null, null),
                new PhoneInventoryHealth("unknown", [], null, null, null, null),
                new PhoneInventoryActions(
                    Edit(readable && conn?.CanEditLabel == true),
                    Edit(readable && conn?.CanEditSchedule == true),
                    kind == DeviceKind.Extension ? new PhoneInventoryAction(false, "extension_session_required") : new PhoneInventoryAction(true, null)),
                label,
                d.Platform,
                d.ClientKind,
                null,
                d.ConnectedAt,
                false,
                null,
                null,
                state,
                null,
                null,
                null,
                null,
                false));
        }
        return items;
    }

    public static DeviceListView Build(
        PhoneMyExtension? ext, PhoneMyConnections? connections, DeviceLocal local, bool? localLine,
        Func<DeviceKind, string> typeName, Func<string, int, string> numbered,
        string? ownerId = null, string? locationId = null, IReadOnlyList<string>? pinned = null)
    {
        PhoneDeviceInventory? inv = ext?.DeviceInventory;
        /* An inventory that does not belong to the current scope is not shown as if it
         * did — the legacy view, when there is one, stands in. */
        if (inv?.Scope is { } scope && ((ownerId is not null && scope.OwnerId != ownerId)
            || (locationId is not null && scope.LocationId != locationId))) inv = null;
        /* A present inventory is the truth, even unreadable: the legacy view is a fallback
         * for an older server, never a substitute for one that answered and failed. */
        if (inv is not null && inv.Items is null) return new DeviceListView(true, null, null, inv.Timezone);
        IReadOnlyList<PhoneInventoryItem> items = inv?.Items
            ?? FromLegacy(ext?.DeviceList ?? [], connections, local.Now);
        Dictionary<string, PhoneMyConnection> byConn = new(StringComparer.Ordinal);
        foreach (PhoneMyConnection c in connections?.List ?? []) byConn.TryAdd(c.Id, c);
        IReadOnlyDictionary<string, string> names = Names(items);
        Dictionary<string, PhoneInventoryItem> byId = items.ToDictionary(i => i.ConnectionId, StringComparer.Ordinal);
        long now = local.Now.ToUnixTimeMilliseconds();
        // Pinned ids keep their place first; anything new follows in the computed order.
        List<DeviceRow> rows = StableOrder(Order(items, local), pinned).Select(id =>
        {
            PhoneInventoryItem it = byId[id];
            string? tag = Badge(it, local);
            DeviceStatus st = Status(it, now);
            /* The badged device is this device: the local line state, not the server's
             * heartbeat age, is what it knows about its own line. */
            if (tag is not null && st == DeviceStatus.Unknown && localLine is { } ll)
                st = ll ? DeviceStatus.Online : DeviceStatus.Offline;
            (DeviceIcon edit, DeviceIcon sign) = Actions(it, local);
            string key = names[id];
            return new DeviceRow(it, key, Display(key, typeName, numbered), KindOfType(it.DeviceType),
                tag, st, PrimaryReason(it), edit, sign, HasBlocker(it),
                byConn.TryGetValue(id, out PhoneMyConnection? myConn) ? myConn : null);
        }).ToList();
        return new DeviceListView(inv is not null, rows, inv?.Limit, inv?.Timezone ?? connections?.Timezone);
    }

    /* The codes from Names, resolved on this device: the model label as given, the type
     * name numbered from the second device of a kind on. */
    public static string Display(string code, Func<DeviceKind, string> typeName, Func<string, int, string> numbered)
    {
        if (code.StartsWith("model:", StringComparison.Ordinal)) return code["model:".Length..];
        // A code with neither prefix is a server label and is shown as given.
        if (!code.StartsWith("fallback:", StringComparison.Ordinal)) return code;
        string t = code["fallback:".Length..];
        int h = t.IndexOf('#');
        string name = typeName(KindOfType(h >= 0 ? t[..h] : t));
        // A number of 1 or less, or one that does not parse, shows the plain type name.
        return h >= 0 && int.TryParse(t[(h + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 1
            ? numbered(name, n) : name;
    }

    public static DateTime? ConnectedLocal(string? iso, TimeZoneInfo? zone) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset d)
            ? TimeZoneInfo.ConvertTime(d, zone ?? TimeZoneInfo.Local).DateTime
            : null;

    private static CultureInfo Culture(string? locale)
    {
        // An empty locale falls back to "ru"; an unknown culture name falls back to invariant
        // ordering instead of throwing.
        try { return CultureInfo.GetCultureInfo(string.IsNullOrEmpty(locale) ? "ru" : locale); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }
}
