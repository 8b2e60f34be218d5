/*
 * Pure static helpers that turn a snapshot of PBX routing rules (`PbxRouteCanon`) into an editable
 * `PbxSimpleRoute` and back into JSON writes. `Shape` sorts a line's enabled rules into None,
 * Simple or Complex, and reads each rule with `Answer`. `Slots` lists the rule ids the editor may
 * overwrite. `Upsert` builds the line's rules over those slots and disables any left over.
 * `ApplyUpsert` merges such a payload over a routing JSON array. The rest parses office-hours
 * windows, renders rules, routes and hours as text through `PbxText`, and maps exceptions to
 * dictionary keys.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

// Порт index.tsx `lineShape` / `upsert`. Чистый код, без IO.
public static class PbxRoutes
{
    // Префикс правил, созданных картой: rt-pm-{slug}-{n}.
    public const string OwnPrefix = "rt-pm-";
    /// <summary>
    /// `Upsert` returns null above this count, and the count includes the disable-only entries for
    /// leftover slots.
    /// </summary>
    public const int UpsertMax = 20; // =upsert_too_large в прошивке

    /// <summary>
    /// Two to six digits, e.g. "101" passes and "7" fails.
    /// </summary>
    private static readonly Regex ExtRe = new(@"^\d{2,6}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// An optional leading plus, then 2 to 20 digits; it is tested after `CleanPhone` has stripped
    /// separators.
    /// </summary>
    private static readonly Regex PhoneRe = new(@"^\+?\d{2,20}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Whitespace, parentheses, hyphens and dots, all removed by `CleanPhone`.
    /// </summary>
    private static readonly Regex PhoneJunk = new(@"[\s()\-.]", RegexOptions.CultureInvariant);

    public static bool ExtensionOk(string? s) => s != null && ExtRe.IsMatch(s);
    /// <summary>
    /// Null becomes an empty string and fails. "+1 (555) 010-2030" cleans to "+15550102030" and
    /// passes.
    /// </summary>
    public static bool PhoneOk(string? s) => PhoneRe.IsMatch(CleanPhone(s));
    /// <summary>
    /// `Upsert` stores this cleaned form as the forward number, not the text as typed.
    /// </summary>
    public static string CleanPhone(string? s) => PhoneJunk.Replace((s ?? "").Trim(), "");

    /// <summary>
    /// Keeps canon order and all rules, enabled or not, that name the line. `Shape` relies on that
    /// order to find the line's last rule; trunk-only and general rules are left out.
    /// </summary>
    public static IReadOnlyList<PbxRouteRule> OwnRules(PbxRouteCanon c, string lineId)
        => c.Rules.Where(r => r.LineIds.Contains(lineId)).ToList();

    /// <summary>Входящие правила, сгруппированные по линиям, провайдерам и общие (index.tsx <c>inboundSections</c>).
    /// <paramref name="trunkId"/> равен <c>null</c> для всех линий всех провайдеров, иначе — только один транк;
    /// <c>General</c> в этом случае не добавляется.</summary>
    public static IReadOnlyList<PbxInboundSection> Inbound(PbxRouteCanon c, string? trunkId = null)
    {
        // Line sections list every rule naming the line, including disabled ones.
        var rules = c.Rules;
        var sections = new List<PbxInboundSection>();
        foreach (var l in c.Lines.Where(l => trunkId == null || l.TrunkId == trunkId))
            sections.Add(new PbxInboundSection(PbxInboundKind.Line, l, null, null,
                rules.Where(r => r.LineIds.Contains(l.Id)).ToList()));
        // Gives each trunk a single Provider section, in order of its first mention, even when
        // several line-less rules name it.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A rule that names both lines and trunks appears only under its lines, never under a
        // provider.
        foreach (var r in rules.Where(r => r.LineIds.Count == 0))
            foreach (var t in r.TrunkIds.Where(t => (trunkId == null || t == trunkId) && seen.Add(t)))
                sections.Add(new PbxInboundSection(PbxInboundKind.Provider, null, t,
                    c.Trunk(t)?.Name ?? t, rules.Where(x => x.LineIds.Count == 0 && x.TrunkIds.Contains(t)).ToList()));
        // General rules are gathered always but added only in the unfiltered view.
        var general = rules.Where(r => r.IsGeneral).ToList();
        if (trunkId == null && general.Count > 0)
            sections.Add(new PbxInboundSection(PbxInboundKind.General, null, null, null, general));
        return sections;
    }

    /// <summary>Вид правил линии.</summary>
    /// <remarks>
    /// <c>Simple</c>: ровно одно включённое правило без окна, и оно последнее, плюс
    /// опционально правила с окнами, дающие одинаковый ответ. Правило с <c>ComplexKind</c>
    /// — всегда <c>Complex</c>. Если ответ вне часов совпадает с дневным — <c>Same</c>.
    /// </remarks>
    public static PbxRouteShape Shape(PbxRouteCanon c, string lineId)
    {
        // Disabled rules play no part in the classification.
        var mine = OwnRules(c, lineId).Where(r => r.Enabled).ToList();
        if (mine.Count == 0) return new PbxRouteShape.None();
        if (mine.Any(r => r.ComplexKind != null)) return new PbxRouteShape.Complex();
        var last = mine[^1];
        // The route must end in exactly one windowless rule. [windowed, windowless] passes;
        // [windowless, windowed] or two windowless rules is Complex.
        if (mine.Count(r => r.Window == null) != 1 || last.Window != null)
            return new PbxRouteShape.Complex();
        // Lets `Answer` tell a ring-group extension from a staff extension.
        var groups = GroupExtensions(c);
        var days = mine.Where(r => r.Window != null).ToList();
        // With no windows, the single rule is the whole route, in force at all hours.
        if (days.Count == 0)
        {
            var who = Answer(last, groups);
            return who == null
                ? new PbxRouteShape.Complex()
                : new PbxRouteShape.Simple(who with { AfterHours = new PbxAfterHours.Same() });
        }
        var day = Answer(days[0], groups);
        // Every windowed rule must read back as an equal `PbxSimpleRoute` (record value equality);
        // one unreadable or differing window makes the line Complex.
        if (day == null || days.Skip(1).Any(t => Answer(t, groups) != day))
            return new PbxRouteShape.Complex();
        var night = Answer(last, groups);
        // тот же ответ: resolveSame («в рабочее — так же, как и вне»)
        if (night != null && night == day)
            return new PbxRouteShape.Simple(day with { AfterHours = new PbxAfterHours.Same() });
        // Otherwise the windowless rule must be voicemail, hangup, or a forward carrying a
        // `forwardNumber`; any other action makes the shape Complex.
        PbxAfterHours after;
        switch (last.Action)
        {
            case "voicemail": after = new PbxAfterHours.Voicemail(); break;
            case "hangup": after = new PbxAfterHours.Hangup(); break;
            case "forwardExternal" when PhoneJson.Str(last.Raw, "forwardNumber") is { } fw:
                after = new PbxAfterHours.Forward(fw); break;
            default: return new PbxRouteShape.Complex();
        }
        return new PbxRouteShape.Simple(day with { AfterHours = after });
    }

    internal static PbxSimpleRoute? Answer(PbxRouteRule r, IReadOnlySet<string> groups)
    {
        var fb = PhoneJson.Obj(r.Raw, "fallback");
        // Falls back to 30 seconds when there is no fallback object or it has no integer
        // `timeoutSec`.
        var wait = (fb is { } f ? PhoneJson.Int(f, "timeoutSec") : null) ?? 30;
        // Only a fallback action of "voicemail" gives `Voicemail`. Anything else, including a
        // missing fallback, reads as `Hangup`.
        var then = (fb is { } g ? PhoneJson.Str(g, "action") : null) == "voicemail" ? PbxRouteThen.Voicemail : PbxRouteThen.Hangup;
        var same = new PbxAfterHours.Same();
        // An "extension" rule whose extension is a ring-group number becomes `Group`, otherwise
        // `Staff`. Without an extension it matches no arm and gives null, which `Shape` treats as
        // Complex.
        return r.Action switch
        {
            "extension" when PhoneJson.Str(r.Raw, "extension") is { } e && groups.Contains(e)
                => new PbxSimpleRoute(new PbxRouteWho.Group(e), wait, then, same),
            "extension" when PhoneJson.Str(r.Raw, "extension") is { } e
                => new PbxSimpleRoute(new PbxRouteWho.Staff(e), wait, then, same),
            "operator" => new PbxSimpleRoute(new PbxRouteWho.All(), wait, then, same),
            "voicemail" => new PbxSimpleRoute(new PbxRouteWho.Voicemail(), 30, PbxRouteThen.Voicemail, same),
            _ => null,
        };
    }

    /// <summary>Номера групповых звонков.</summary>
    public static IReadOnlySet<string> GroupExtensions(PbxRouteCanon c)
        => c.RingGroups.Select(g => PhoneJson.Str(g, "extension")).OfType<string>().ToHashSet(StringComparer.Ordinal);

    /// <summary>Id слотов, у которых карта может перезаписать правило (<c>ownRuleIds</c>).
    /// Пусто при сложном виде — «ничего своего».</summary>
    public static IReadOnlyList<string> Slots(PbxRouteCanon c, string lineId)
    {
        // A Complex line has no slots, so `Upsert` has nothing to write over.
        if (Shape(c, lineId) is PbxRouteShape.Complex) return Array.Empty<string>();
        var mine = OwnPrefix + Slug(lineId) + "-";
        // Slots are the enabled non-complex rules, plus disabled rules with this line's own
        // prefix, i.e. slots earlier switched off by `Upsert`. They are kept in canon order.
        return OwnRules(c, lineId)
            .Where(r => (r.Enabled && r.ComplexKind == null) || (!r.Enabled && r.Id.StartsWith(mine, StringComparison.Ordinal)))
            .Select(r => r.Id).ToList();
    }

    /// <summary>
    /// 24-hour "HH:MM", from 00:00 to 23:59, with a two-digit hour.
    /// </summary>
    private static readonly Regex Hhmm = new(@"^([01]\d|2[0-3]):[0-5]\d$", RegexOptions.CultureInvariant);

    /// <summary>=webHoursWindows. Окно, начинающееся с воскресенья (0), сортируется как 7 —
    /// после остальных дней.</summary>
    public static IReadOnlyList<PbxHoursWindow> Windows(JsonElement? workingHours)
    {
        // A missing or non-object value yields no windows.
        if (!(workingHours is { ValueKind: JsonValueKind.Object } wh)) return Array.Empty<PbxHoursWindow>();
        // Index 0 is Sunday, so day numbers run 0–6 Sunday-first.
        string[] keys = ["sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday"];
        var byPeriod = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var order = new List<string>();
        for (var d = 0; d < keys.Length; d++)
        {
            if (PhoneJson.Obj(wh, keys[d]) is not { } day || PhoneJson.Bool(day, "closed") == true) continue;
            foreach (var p in PhoneJson.Objects(day, "periods"))
            {
                if (PhoneJson.Str(p, "open") is not { } open || PhoneJson.Str(p, "close") is not { } close) continue;
                // Skips malformed times and zero-length periods such as "09:00"–"09:00".
                if (!Hhmm.IsMatch(open) || !Hhmm.IsMatch(close) || open == close) continue;
                var key = open + "-" + close;
                // Days sharing an open-close pair merge into one window. Monday and Tuesday both
                // at 09:00–18:00 give one window with days [1,2].
                if (!byPeriod.TryGetValue(key, out var ds)) byPeriod[key] = ds = [];
                // A fresh list is empty, so each key is recorded once, in order of first
                // appearance.
                if (ds.Count == 0) order.Add(key);
                if (!ds.Contains(d)) ds.Add(d);
            }
        }
        return order.Select(k =>
        {
            var days = byPeriod[k].OrderBy(x => x).ToList();
            // The key is always "HH:MM-HH:MM", so its first and last five characters are the open
            // and close times.
            return new PbxHoursWindow(days, k[..5], k[^5..]);
        })
        .OrderBy(w => w.Days.Count == 0 || w.Days[0] == 0 ? 7 : w.Days[0])
        .ThenBy(w => w.From, StringComparer.Ordinal)
        .Take(7) // =.slice(0,7)
        .ToList();
    }

    /// <summary>=webHoursText.</summary>
    public static string HoursText(IReadOnlyList<PbxHoursWindow> ws, IReadOnlyList<string> weekdays)
    {
        // Day numbers index the name list directly, so anything but seven names yields an empty
        // string.
        if (weekdays.Count != 7) return "";
        return string.Join("; ", ws.Select(w =>
        {
            // Sunday is moved to 7 so runs go Monday to Sunday; `% 7` maps it back to index 0 for
            // its name.
            var days = w.Days.Select(d => d == 0 ? 7 : d).OrderBy(x => x).ToList();
            var runs = new List<string>();
            for (var i = 0; i < days.Count;)
            {
                var j = i;
                while (j + 1 < days.Count && days[j + 1] == days[j] + 1) j++;
                var from = weekdays[days[i] % 7];
                var to = weekdays[days[j] % 7];
                // Three or more consecutive days form a dash range, two are comma-joined, one
                // stands alone. Days [1,2,3,5,6] give "Mon–Wed, Fri, Sat" with invariant names.
                runs.Add(j - i >= 2 ? from + "–" + to : i == j ? from : from + ", " + to);
                i = j + 1;
            }
            return $"{string.Join(", ", runs)} {w.From}–{w.To}";
        }));
    }

    /// <summary>
    /// Seven names, Sunday first, matching the indexing in `HoursText`.
    /// </summary>
    public static IReadOnlyList<string> Weekdays(CultureInfo culture) => culture.DateTimeFormat.AbbreviatedDayNames;

    /// <summary>=webRouteUpsert: правила линии целиком, лишние слоты выключаются.
    /// <c>null</c> — запись через карту невозможна (сложный вид, нет линии, ошибка маршрута
    /// или превышение <see cref="UpsertMax"/>).</summary>
    public static JsonArray? Upsert(PbxRouteCanon c, string lineId, PbxSimpleRoute route,
        IReadOnlyList<PbxHoursWindow> windows, string afterHoursName)
    {
        if (Shape(c, lineId) is PbxRouteShape.Complex) return null;
        var line = c.Line(lineId);
        // A route is checked as if the place has hours exactly when windows were passed in.
        if (line == null || route.Problem(windows.Count > 0) != null) return null;
        var match = new JsonObject { ["kind"] = "line", ["lineId"] = lineId };
        var lineName = line.Label ?? line.Number;
        var items = new List<(JsonObject Json, string Name)>();
        // `Same` writes one windowless rule, the layout `Shape` reads back as Simple.
        if (route.AfterHours is PbxAfterHours.Same)
            items.Add((AnswerFields(route, match, null), lineName));
        else
        {
            // One rule per window, then a windowless night rule last, matching what `Shape`
            // requires. Each rule gets its own clone of `match`, because a JSON node can have only
            // one parent.
            foreach (var w in windows)
                items.Add((AnswerFields(route, (JsonObject)match.DeepClone(), w.Match()),
                    $"{lineName} · {w.From}–{w.To}"));
            // Explicit nulls overwrite fields left in a reused slot, since `ApplyUpsert` merges
            // key by key.
            var night = new JsonObject
            {
                ["match"] = match.DeepClone(), ["when"] = null, ["fallback"] = null,
                ["enabled"] = true, ["extension"] = null, ["forwardNumber"] = null,
            };
            // `Same` is handled above, so only these three cases reach here.
            switch (route.AfterHours)
            {
                case PbxAfterHours.Voicemail: night["action"] = "voicemail"; break;
                case PbxAfterHours.Hangup: night["action"] = "hangup"; break;
                case PbxAfterHours.Forward f: night["action"] = "forwardExternal"; night["forwardNumber"] = CleanPhone(f.Number); break;
            }
            items.Add((night, lineName + " · " + afterHoursName));
        }
        // The first items reuse existing slot ids in order, keeping those rules at their canon
        // positions.
        var slots = Slots(c, lineId);
        var used = c.Rules.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        var arr = new JsonArray();
        var n = 1;
        for (var i = 0; i < items.Count; i++)
        {
            var (it, name) = items[i];
            if (i < slots.Count) it["id"] = slots[i];
            else
            {
                string id;
                // The counter keeps rising across new items and skips any id already in the canon.
                // If "rt-pm-l1-1" exists, the next new rule becomes "rt-pm-l1-2".
                do id = $"{OwnPrefix}{Slug(lineId)}-{n++}"; while (!used.Add(id));
                it["id"] = id;
                // Reused slots get no name, so the merge in `ApplyUpsert` keeps their existing
                // name.
                it["name"] = name; // новое правило из карты — с именем
            }
            arr.Add(it);
        }
        // Unused slots are sent as disable-only entries. Those with this line's prefix stay slots
        // for the next edit.
        foreach (var id in slots.Skip(items.Count)) arr.Add(new JsonObject { ["id"] = id, ["enabled"] = false });
        return arr.Count > UpsertMax ? null : arr;
    }

    /// <summary>
    /// `match` and `when` are attached as given, so callers must pass nodes with no parent.
    /// </summary>
    internal static JsonObject AnswerFields(PbxSimpleRoute r, JsonObject match, JsonObject? when)
    {
        JsonObject Fallback() => new()
        {
            ["action"] = r.Then == PbxRouteThen.Voicemail ? "voicemail" : "hangup",
            ["timeoutSec"] = r.WaitSec,
        };
        var o = new JsonObject { ["match"] = match, ["when"] = when, ["enabled"] = true, ["forwardNumber"] = null };
        switch (r.Who)
        {
            case PbxRouteWho.Staff s: o["action"] = "extension"; o["extension"] = s.Ext; o["fallback"] = Fallback(); break;
            case PbxRouteWho.Group g: o["action"] = "extension"; o["extension"] = g.Ext; o["fallback"] = Fallback(); break;
            case PbxRouteWho.All: o["action"] = "operator"; o["extension"] = null; o["fallback"] = Fallback(); break;
            // A voicemail route writes no fallback, matching how `Answer` reads it.
            default: o["action"] = "voicemail"; o["extension"] = null; o["fallback"] = null; break;
        }
        return o;
    }

    /// <summary>
    /// Lowercases, turns every character that is not an ASCII letter or digit into a hyphen, and
    /// keeps at most 32 characters. "Line_01" becomes "line-01".
    /// </summary>
    internal static string Slug(string s)
    {
        var t = new string(s.ToLowerInvariant().Select(c =>
            char.IsAsciiLetter(c) || char.IsAsciiDigit(c) ? c : '-').ToArray());
        return t.Length > 32 ? t[..32] : t;
    }

    /// <summary>Запись, меняющая только <c>enabled</c> одного правила.</summary>
    public static JsonArray Toggle(string ruleId, bool on) =>
        new() { new JsonObject { ["id"] = ruleId, ["enabled"] = on } };

    /// <summary>Почему переключение заблокировано (=webRouteToggleWhy).</summary>
    public static string? ToggleWhy(PbxRouteRule r)
    {
        // A dispatch rule is always blocked. A disabled rule whose condition was lost is blocked
        // too, so it cannot be re-enabled here.
        if (r.Dispatch) return "pmWhyComplexRule";
        return !r.Enabled && r.ConditionLost ? "pmErrRuleConditionLost" : null;
    }

    /// <summary>Правило выше слотов карты, перехватывающее звонок до них (=shadowingRule).</summary>
    public static PbxRouteRule? ShadowedBy(PbxRouteCanon c, string lineId)
    {
        var own = Slots(c, lineId).ToHashSet(StringComparer.Ordinal);
        // `ownIdx` is the position of the first slot, or the end of the list when the line has
        // none.
        var idx = c.Rules.ToList().FindIndex(r => own.Contains(r.Id));
        var rules = c.Rules;
        var ownIdx = idx < 0 ? rules.Count : idx;
        var trunk = c.Line(lineId)?.TrunkId;
        // Looks only above the slots, for an enabled, unwindowed, non-caller, non-lost rule that
        // is not a slot. It must be general, trunk-only on this line's trunk, or a complex rule
        // naming this line.
        return rules.Take(ownIdx).FirstOrDefault(r => r.Enabled && !own.Contains(r.Id) && r.Window == null
            && !r.ByCaller && !r.ConditionLost
            && (r.LineIds.Count > 0 || r.TrunkIds.Count > 0
                ? ((r.LineIds.Count == 0 && trunk != null && r.TrunkIds.Contains(trunk))
                    || (r.LineIds.Contains(lineId) && r.ComplexKind != null))
                : true));
    }

    // === слой записи: порт `applyRouteUpsert` + `pmRtRetell`; чистый код, без IO ===

    /// <summary>=applyRouteUpsert: поверх снимка правил для каждого предложенного id.</summary>
    public static IReadOnlyList<JsonObject>? ApplyUpsert(JsonElement routing, JsonArray items)
    {
        // Each object is copied by reparsing its raw text into a mutable node; anything but an
        // array starts from an empty list.
        var list = routing.ValueKind == JsonValueKind.Array
            ? routing.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Object)
                .Select(e => (JsonObject)JsonNode.Parse(e.GetRawText())!)
                .ToList()
            : [];
        foreach (var n in items)
        {
            // One entry that is not an object, carries a `dispatch` key or lacks an id rejects the
            // whole payload with null.
            if (n is not JsonObject patch || patch.ContainsKey("dispatch") || patch["id"]?.GetValue<string>() is not { } id) return null;
            var i = list.FindIndex(x => x["id"]?.GetValue<string>() == id);
            if (i >= 0)
            {
                // An existing rule with a non-null `dispatch` also rejects the whole payload.
                if (list[i].ContainsKey("dispatch") && list[i]["dispatch"] != null) return null;
                // A shallow key-by-key merge. Values are cloned so patch nodes never gain a second
                // parent; keys absent from the patch keep their old values.
                foreach (var (k, v) in patch) list[i][k] = v?.DeepClone();
            }
            else list.Add((JsonObject)patch.DeepClone());
        }
        return list;
    }

    /// <summary>=pmRtRetell. Текст правила через <see cref="PbxText"/>: для сложных видов — ключ вида,
    /// иначе цель и, при наличии, цель по неответу.</summary>
    public static string Retell(PbxRouteRule r, PbxRouteCanon c, PbxText t)
    {
        // A specific complex kind is itself the text key. The four generic keys fall through to
        // describing the rule's target instead.
        if (r.ComplexKind is { } kind and not ("pmRtComplex" or "pmRtKindConditions" or "pmRtKindCallerPrefix" or "pmRtKindClient"))
            return t(kind);
        // The target, then the no-answer target when a fallback exists, joined with " › ".
        var parts = new List<string> { Target(r.Raw, c, t) };
        if (PhoneJson.Obj(r.Raw, "fallback") is { } fb)
            parts.Add(t("pmRtNoAnswerThen", ("fallback", Target(fb, c, t))));
        return string.Join(" › ", parts);
    }

    internal static string Target(JsonElement v, PbxRouteCanon c, PbxText t)
    {
        // Actions not listed fall back to the generic complex placeholder.
        return PhoneJson.Str(v, "action") switch
        {
            "extension" => ExtensionLabel(PhoneJson.Str(v, "extension") ?? "", c, t),
            "operator" => t("pmRtWhoAll"),
            "voicemail" => t("pmRtWhoVoicemail"),
            "hangup" => t("pmRtThenHangup"),
            "forwardExternal" => t("pmForwardTo", ("number", PhoneJson.Str(v, "forwardNumber") ?? "")),
            "ringGroup" => t("pmRtWhoGroup"),
            "secretary" => t("pmRtKindSecretary"),
            "bot" => t("pmRtKindBot"),
            "ivr" => t("pmRtKindIvr"),
            // прочие действия: карта показывает плейсхолдер
            _ => t("pmRtComplex"),
        };
    }

    public static string ExtensionLabel(string e, PbxRouteCanon c, PbxText t)
    {
        // Ring groups are checked before operators. A miss gives a default element whose kind is
        // Undefined, hence the kind test.
        var g = c.RingGroups.FirstOrDefault(x => PhoneJson.Str(x, "extension") == e);
        if (g.ValueKind == JsonValueKind.Object)
            return t("pmRtToGroup", ("name", PhoneJson.Str(g, "name") ?? e));
        var op = c.Operators.FirstOrDefault(o => o.Ext == e);
        var name = op?.Name;
        // An operator without a name, or no operator at all, shows the bare extension.
        return string.IsNullOrEmpty(name) ? e : e + " · " + name;
    }

    /// <summary>=pmRtSummary: однострочная сводка настроек маршрута.</summary>
    public static string Summary(PbxSimpleRoute route, PbxRouteCanon c, PbxText t)
    {
        var line = route.Who switch
        {
            PbxRouteWho.Staff s => ExtensionLabel(s.Ext, c, t),
            PbxRouteWho.Group g => ExtensionLabel(g.Ext, c, t),
            PbxRouteWho.All => t("pmRtWhoAll"),
            _ => t("pmRtWhoVoicemail"),
        };
        var occupied = line;
        // A voicemail route has no no-answer step to mention.
        if (route.Who is not PbxRouteWho.Voicemail)
            occupied += " › " + t("pmRtNoAnswerThen", ("fallback",
                t(route.Then == PbxRouteThen.Voicemail ? "pmRtWhoVoicemail" : "pmRtThenHangup")));
        // `Same` gives null, and the after-hours suffix is then left off.
        var after = route.AfterHours switch
        {
            PbxAfterHours.Voicemail => t("pmRtWhoVoicemail"),
            PbxAfterHours.Hangup => t("pmRtThenHangup"),
            PbxAfterHours.Forward f => t("pmForwardTo", ("number", f.Number)),
            _ => null,
        };
        return after == null ? occupied : $"{occupied} · {t("pmRtQAfterHours")}: {after}";
    }

    // === результат карты ===========================================================

    /// <summary>Сотрудники, которых карта может назвать: включённые операторы с допустимым номером.</summary>
    public static IReadOnlyList<(string Ext, string Label)> StaffChoices(PbxRouteCanon c)
        => c.Operators.Where(o => o.Enabled && ExtensionOk(o.Ext))
            .Select(o => (o.Ext, string.IsNullOrEmpty(o.Name) ? o.Ext : o.Ext + " · " + o.Name)).ToList();

    /// <summary>Группы с номером: без номера у группы нет цели маршрута.</summary>
    public static IReadOnlyList<(string Ext, string Label)> GroupChoices(PbxRouteCanon c)
        => c.RingGroups
            .Where(g => PhoneJson.Str(g, "extension") != null)
            .Select(g => (PhoneJson.Str(g, "extension")!, PhoneJson.Str(g, "extension") + " · " + (PhoneJson.Str(g, "name") ?? PhoneJson.Str(g, "extension"))))
            .ToList();

    public static string ErrorKey(Exception e)
    {
        // Any other exception type maps to the generic key.
        if (e is not PbxManageException p) return "pmErrGeneric";
        // Offline is checked before the code, so it wins over any code.
        if (p.Offline) return "pmErrOffline";
        // Codes without a mapping here fall back to the exception's own `Key`.
        return p.Code switch
        {
            // исправляется только в вебе
            "emergency_route_required" or "fallback_cycle" or "too_many_ring_groups"
                or "tts_lang_unsupported" or "rule_backups_conflict" or "rule_owner_invalid"
                or "familiar_headstart_unsupported" or "daynight_code_off" => "pmWhyWebOnly",
            "firmware_update_required" => "pmWhyFirmware",
            "invalid_number" or "upsert_invalid" or "invalid_ring_group" or "invalid_blocklist"
                or "invalid_rules" or "ring_required" or "invalid_outbound"
                or "upsert_too_large" or "extension_reserved_emergency" => "pmErrInvalidField",
            // два разных по смыслу, но для дилера одинаковы
            "no_free_extension" or "extension_taken" => "pmErrExtensionTaken",
            "ring_group_not_found" => "pmErrChangedElsewhere",
            _ => p.Key,
        };
    }

    /// <summary>Перечитать карту нужно только при устаревшем снимке: данные изменены
    /// в другом месте или сущности уже нет.</summary>
    public static bool Reloads(Exception e) => e is PbxManageException
        && ErrorKey(e) is "pmErrChangedElsewhere" or "pmErrGone";

    /// <summary>Ошибка, при которой предлагается открыть веб-кабинет.</summary>
    public static bool OpensWeb(Exception e) => e is PbxManageException { Code: "dispatch_upgrade_required" }
        || e is PbxManageException { Action: PbxErrorAction.OpenWeb };
}
