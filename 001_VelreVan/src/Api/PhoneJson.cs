/*
 * Turns JSON replies from the phone backend into typed records, and builds the schedule and plan
 * objects sent back. The public parsers compose smaller ones: DeviceConnect and DeviceStatus both
 * reuse IceServers, DeviceTls, TransportPolicy, CalllogFeature, PbxDirect and PaAuthzRev, and
 * Directory reuses RingingBlocks, MyCalls and LineHints. Every read goes through the internal
 * extensions Prop, Obj, Str, Bool, Long, Int, Double, TimeMs, Objects and Strings. These turn a
 * missing, null or wrong-typed value into null or an empty list, so each parser can apply its
 * default with ??. Array entries that lack their key field are mapped to null and removed with
 * OfType. Apart from the static regexes there is no shared state, and only PbxRinging takes raw
 * text instead of a parsed element.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Calls;

namespace VelreVan.Api;

/// <summary>Parse/build JSON без JsonSerializer. Нормализация: timestamp — число ms
/// либо ISO-строка (принимаем обе); id — строка.</summary>
public static partial class PhoneJson {
    /// <summary>Каноническое десятичное число без лидирующих нулей (до 18 цифр);
    /// PaAuthzRev возвращает значение только этой формы.</summary>
    private static readonly Regex AuthzRevRe = new("\\A[1-9][0-9]{0,17}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// A ringPlan object gives a plan whose included flag defaults to true. Group and direct stay
    /// null unless the JSON holds a real boolean. Without a ringPlan object the field is null.
    /// </summary>
    public static PhoneLinecheck Linecheck(JsonElement o) => new(
        CommandId: o.Str("commandId"), Extension: o.Str("extension"),
        RingPlan: o.Obj("ringPlan") is { } r
            ? new(r.Bool("included") ?? true, r.Bool("group"), r.Bool("direct"))
            : null);

    /// <summary>Заявка PA (полный объект) — или null (без блока/без state).</summary>
    public static PhonePaRequest PaRequest(JsonElement o) => o.ValueKind == JsonValueKind.Object
        && o.Obj("pa") is { } pa && pa.Str("state") is { } state
        ? new(pa.Str("requestId"), state, pa.Objects("operations").Select(x => {
            // Operations without an id map to null here and are removed by the OfType filter
            // below, so every listed operation carries an id.
            var id = x.Str("id");
            // A missing op becomes "self.set" and delivered defaults to false. A missing
            // per-operation state inherits the request's own state, so {"id":"a"} inside a request
            // in state "open" yields an operation in state "open".
            return id is null ? null : new PhonePaOperation(
                id, x.Str("op") ?? "self.set", x.Str("field"),
                x.Str("state") ?? state, x.Bool("delivered") ?? false,
                x.Str("rev"), x.Str("code"), x.Str("currentRev"));
        }).OfType<PhonePaOperation>().ToList())
        : null;

    /// <summary>
    /// Lines and trunks are both built as PhoneLine. Enabled defaults to true and every other flag
    /// to false. Park exists only when a park object is present, with slots defaulting to 0.
    /// </summary>
    public static PhoneMyLines MyLines(JsonElement o) => new(
        Extension: o.Str("extension"),
        Enabled: o.Bool("enabled") ?? true,
        Lines: o.Objects("lines").Select(l => {
            // via is required for a line. Entries without it map to null and are removed after the
            // Select.
            var via = l.Str("via");
            // kind falls back to the text before the first colon of via. label falls back to
            // number and then to the text after the colon. With via "sip:101" and neither kind,
            // label nor number, the line gets kind "sip" and label "101". A via without a colon
            // supplies the whole string for both.
            return via is null ? null : new PhoneLine(
                via, l.Str("kind") ?? Before(via, ':'), l.Str("label") ?? l.Str("number") ?? After(via, ':'), l.Str("number"),
                l.Bool("isDefault") ?? false, l.Bool("inboundOnly") ?? false);
        }).OfType<PhoneLine>().ToList(),
        DefaultVia: o.Str("defaultVia"),
        DefaultSource: o.Str("defaultSource"),
        Choice: o.Bool("choice") ?? false,
        ChoicePending: o.Bool("choicePending") ?? false,
        CanChangeDefault: o.Bool("canChangeDefault") ?? false,
        Conference: o.Bool("conference") ?? false,
        Park: o.Obj("park") is { } pk ? new(pk.Bool("enabled") ?? false, pk.Int("slots") ?? 0) : null,
        InboundOnlyPending: o.Bool("inboundOnlyPending") ?? false,
        Trunks: o.Objects("trunks").Select(t => {
            // Trunks also need via. They get the fixed kind "trunk" and are never inbound-only.
            var via = t.Str("via");
            // vias keeps only non-empty strings. If that leaves nothing, or the field is absent,
            // the list becomes the trunk's own via, so a trunk never has an empty vias list.
            return via is null ? null : new PhoneLine(
                via, "trunk", t.Str("label") ?? t.Str("number") ?? After(via, ':'), t.Str("number"),
                t.Bool("isDefault") ?? false, false, t.Strings("vias")?.Where(v => v.Length > 0).ToList() is { Count: > 0 } vs
                    ? vs : new List<string> { via });
        }).OfType<PhoneLine>().ToList());

    /// <summary>
    /// A missing country, verdict or weakestStatus becomes an empty string, not null. known
    /// defaults to true, so only an explicit false marks the law as unknown.
    /// </summary>
    public static PhoneRecordLaw RecordLaw(JsonElement o) => new(
        Country: o.Str("country") ?? "", Verdict: o.Str("verdict") ?? "", WeakestStatus: o.Str("weakestStatus") ?? "",
        AsOf: o.Str("asOf"), Known: o.Bool("known") ?? true);

    /// <summary>
    /// Defaults are available false, notice "screen", noticeMinimum empty, and beep and consent
    /// seconds 0. A nested law object is parsed by RecordLaw, and the two country fields stay null
    /// when missing.
    /// </summary>
    public static PhoneRecordPolicy RecordPolicy(JsonElement o) => new(
        Available: o.Bool("available") ?? false, Reason: o.Str("reason"),
        Notice: o.Str("notice") ?? "screen", NoticeMinimum: o.Str("noticeMinimum") ?? "",
        BeepSec: o.Int("beepSec") ?? 0, ConsentSec: o.Int("consentSec") ?? 0,
        Law: o.Obj("law") is { } law ? RecordLaw(law) : null,
        PointCountry: o.Str("pointCountry"), PeerCountry: o.Str("peerCountry"));

    /// <summary>Состояние on-demand записи. null — поля state нет.</summary>
    public static PhoneOnDemandRecording? OnDemandRecording(JsonElement o) {
        // Without a non-empty state string the whole recording counts as absent, and MyRecord
        // stores null for it.
        if (o.Str("state") is not { } state) return null;
        // since goes through TimeMs, so epoch milliseconds, a digit string or an ISO string are
        // all accepted. sec stays null when it is missing or outside the int range.
        return new(state, o.TimeMs("since"), o.Str("notice"), o.Str("by"),
            o.Int("sec"), o.Str("error"));
    }

    /// <summary>
    /// A command outcome needs both a command object and its id, and a missing command state
    /// becomes an empty string. Policy reuses RecordPolicy, so top-level and per-call policies
    /// share the same defaults.
    /// </summary>
    public static PhoneMyRecord MyRecord(JsonElement o) => new(
        Command: o.Obj("command") is { } cmd && cmd.Str("id") is { } cid
            ? new PhoneRecordCommandOutcome(cid, cmd.Str("state") ?? "", cmd.Str("error"))
            : null,
        Policy: o.Obj("policy") is { } p ? RecordPolicy(p) : null,
        Calls: o.Objects("calls").Select(c => {
            // callId identifies each call. Entries without one return null and are removed by the
            // OfType filter below.
            var cid = c.Str("callId");
            if (cid is null) return null;
            // peer may be absent. The null-conditional reads below then leave number, name and
            // extension null.
            var peer = c.Obj("peer");
            // A missing direction becomes an empty string and pointRecording defaults to false.
            // onDemand and the per-call policy reuse the single-object parsers above.
            return new PhoneRecordCall(cid, c.Str("direction") ?? "",
                c.TimeMs("startedAt"),
                peer?.Str("number"), peer?.Str("name"), peer?.Str("extension"),
                c.Bool("pointRecording") ?? false,
                c.Obj("onDemand") is { } od ? OnDemandRecording(od) : null,
                c.Obj("policy") is { } pp ? RecordPolicy(pp) : null) {
                // lineId is parsed by CallLine.ParseId. ringGroup is looked up separately for
                // extension and name, and both stay null when that object is missing.
                LineLabel = c.Str("lineLabel"), LineId = CallLine.ParseId(c.Str("lineId")),
                RingGroupExtension = c.Obj("ringGroup")?.Str("extension"),
                RingGroupName = c.Obj("ringGroup")?.Str("name")
            };
        }).OfType<PhoneRecordCall>().ToList());

    /// <summary>
    /// Each of the three fields stays null when missing or empty.
    /// </summary>
    public static PhoneRecordCommand RecordCommand(JsonElement o) => new(
        CallId: o.Str("callId"), CommandId: o.Str("commandId"), Notice: o.Str("notice"));

    /// <summary>
    /// Each click-to-call line describes a location, its own numbers and an optional connect offer.
    /// Lines without a locationId are dropped.
    /// </summary>
    public static PhoneClickLines ClickLines(JsonElement o) => new(
        Lines: o.Objects("lines").Select(l => {
            // locationId is required. A line without it returns null and is removed by the outer
            // OfType.
            var lid = l.Str("locationId");
            if (lid is null) return null;
            // Own numbers need a connectionId, and kind defaults to "external". last4 is reduced
            // by Last4 and becomes an empty string when the raw value holds no digits.
            var mine = l.Objects("myNumbers").Select(n => {
                var cid = n.Str("connectionId");
                return cid is null ? null
                    : new PhoneMyNumber(cid, n.Str("kind") ?? "external",
                        Last4(n.Str("last4")) ?? "", n.Str("label"));
            }).OfType<PhoneMyNumber>().ToList();
            // connect is null when its object is missing. The candidate's last4 survives only if
            // Last4 yields exactly four digits: raw "12" gives "12" and fails the length test,
            // leaving null, while "+1 555 0100" gives "0100".
            var connect = l.Obj("connect") is not { } cj ? null
                : new PhoneConnectOffer(
                    cj.Bool("available") ?? false, cj.Str("reason"),
                    cj.Obj("candidate") is { } cand && Last4(cand.Str("last4")) is { Length: 4 } c4 ? c4 : null,
                    cj.Bool("manual") ?? false, cj.Str("manualReason"),
                    cj.Bool("lineChoice") ?? false);
            // A missing extension becomes an empty string, and ready defaults to false.
            return new PhoneClickLine(lid, l.Str("extension") ?? "",
                l.Bool("ready") ?? false, l.Str("reason"), mine, connect);
        }).OfType<PhoneClickLine>().ToList());

    /// <summary>
    /// commandId and locationId become empty strings when missing. myNumberLast4 passes through
    /// Last4 and stays null when there are no digits.
    /// </summary>
    public static PhoneClickStarted ClickStarted(JsonElement o) => new(
        CommandId: o.Str("commandId") ?? "", LocationId: o.Str("locationId") ?? "",
        Fast: o.Bool("fast") ?? false, Number: o.Str("number"),
        Target: o.Str("target"), MyNumberLast4: Last4(o.Str("myNumberLast4")),
        Manual: o.Bool("manual") ?? false);

    /// <summary>
    /// A missing state reads as "queued". stage and reason stay null.
    /// </summary>
    public static PhoneClickStatus ClickStatus(JsonElement o) => new(
        State: o.Str("state") ?? "queued", Stage: o.Str("stage"), Reason: o.Str("reason"));

    /// <summary>
    /// pending defaults to false. stage and reason stay null when missing.
    /// </summary>
    public static PhoneClickCancel ClickCancel(JsonElement o) => new(
        Pending: o.Bool("pending") ?? false, Stage: o.Str("stage"), Reason: o.Str("reason"));

    /// <summary>Только цифры; больше четырёх → последние четыре; без цифр → null.</summary>
    private static string? Last4(string? raw) {
        // A null input passes straight through as null.
        if (raw is null) return null;
        // Keeps only the ASCII digits 0-9 and drops spaces, plus signs and dashes.
        // char.IsAsciiDigit also rejects non-ASCII digit characters.
        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());
        // "+7 912-34" gives the digits "791234", six of them, so the result is "1234". "56" stays
        // "56", and "abc" gives null.
        return digits.Length == 0 ? null : digits.Length > 4 ? digits[^4..] : digits;
    }

    /// <summary>
    /// Returns the text before the first c, or the whole string when c is absent. Before("sip:101",
    /// ':') is "sip".
    /// </summary>
    private static string Before(string s, char c) => s.IndexOf(c) is var i && i >= 0 ? s[..i] : s;
    /// <summary>
    /// Returns the text after the first c only, so After("a:b:c", ':') is "b:c". Without c it
    /// returns the whole string.
    /// </summary>
    private static string After(string s, char c) => s.IndexOf(c) is var i && i >= 0 ? s[(i + 1)..] : s;

    /// <summary>Шаг трейса {kind|type|event, at, …}.</summary>
    public static PhonePbxTraceStep TraceStep(JsonElement t) => new(
        Kind: t.Str("kind") ?? t.Str("type") ?? t.Str("event") ?? "",
        AtMs: t.TimeMs("at"),
        Extension: t.Str("extension"), Name: t.Str("name"),
        Result: t.Str("result") ?? t.Str("status"),
        Detail: t.Str("detail"), Action: t.Str("action"), App: t.Str("app"), Mode: t.Str("mode"),
        RuleName: t.Str("ruleName") ?? t.Str("ruleId"), Queue: t.Str("queue"),
        Position: t.Int("position"), WaitSec: t.Int("waitSec"), TimeoutSec: t.Int("timeoutSec"),
        Targets: t.Objects("targets").Select(g => new PhonePbxTarget(
            g.Str("kind") ?? "", g.Str("extension"), g.Str("name"), g.Str("result"), g.Str("reason"),
            g.Bool("rang") ?? false, g.Int("ringSec"), g.Str("connectionKind"))).ToList(),
        By: Party(t.Prop("by")), To: Party(t.Prop("to")));

    /// <summary>Задание стенограммы; без status → null.</summary>
    public static PhoneSttJob? SttJob(JsonElement o) => o.Str("status") is { } status
        ? new(Status: status, JobId: o.Str("jobId"), Engine: o.Str("engine"),
            TextId: o.Str("textId"), Error: o.Str("error"),
            StartedAtMs: o.Long("startedAtMs") ?? 0, UpdatedAtMs: o.Long("updatedAtMs") ?? 0)
        : null;

    /// <summary>Карточка записи: recording не объект → пустые поля; texts — объект
    /// textId→{kind,title,lang,status,preview} → список (порядок textId); stt→SttJob;
    /// retention.textsDays только при textsExpired > 0; ownTranscript → bool.</summary>
    public static PhoneRecording? Recording(JsonElement o) {
        // Obj already yields only an object or null. isRec then gates every recording field read
        // below.
        var r = o.Obj("recording");
        var isRec = r is { ValueKind: JsonValueKind.Object };
        // call supplies direction, caller, callee and the employee fields. It is null when either
        // the recording or its call object is missing.
        var call = isRec ? r!.Value.Obj("call") : null;
        var texts = new List<PhoneTextEntry>();
        // texts is an object keyed by id, and values that are not objects are skipped. A missing
        // textId falls back to the property name, and a missing kind becomes an empty string.
        if (isRec && r!.Value.Obj("texts") is { } textsObj)
            foreach (var p in textsObj.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Object)
                    texts.Add(new(p.Value.Str("textId") ?? p.Name, p.Value.Str("kind") ?? "",
                        p.Value.Str("title"), p.Value.Str("lang"), p.Value.Str("status"),
                        p.Value.Str("preview")));
        // An ordinal sort keeps the order independent of the JSON property order. The textIds
        // "b2", "a1" and "B" end up as "B", "a1", "b2", because uppercase letters sort first
        // ordinally.
        texts.Sort((a, b) => string.CompareOrdinal(a.TextId, b.TextId));
        // access carries share and deny arrays. Below, only the first element of each array
        // supplies its scopes.
        var access = isRec ? r!.Value.Obj("access") : null;
        // Without a recording object, the ids, name and status are empty strings and the counts
        // are 0. audioUrl, its expiry and ownTranscript come from the outer object either way.
        // TextsExpiredDays is set only when textsExpired is positive: textsExpired 3 with
        // textsDays 30 gives 30, and textsExpired 0 gives null.
        return new(
            RecId: isRec ? r!.Value.Str("recId") ?? "" : "",
            Name: isRec ? r!.Value.Str("name") ?? "" : "",
            Status: isRec ? r!.Value.Str("status") ?? "" : "",
            LocationId: isRec ? r!.Value.Str("locationId") : null,
            CreatedAtMs: isRec ? r!.Value.Long("createdAtMs") ?? 0L : 0L,
            DurationSec: isRec ? r!.Value.Int("durationSec") ?? 0 : 0,
            Direction: call?.Str("direction"),
            Caller: call?.Str("caller"), Callee: call?.Str("callee"),
            EmployeeExt: call?.Str("employeeExt"), EmployeeName: call?.Str("employeeName"),
            Texts: texts,
            PrimaryTranscriptId: isRec ? r!.Value.Str("primaryTranscriptId") : null,
            AudioUrl: o.Str("audioUrl"),
            AudioUrlExpiresInSec: o.Int("audioUrlExpiresInSec"),
            Stt: isRec && r!.Value.Obj("stt") is { } stt ? SttJob(stt) : null,
            TextsExpiredDays: isRec && r!.Value.Obj("retention") is { } ret && (ret.Int("textsExpired") ?? 0) > 0
                ? ret.Int("textsDays") : null,
            MyShareScopes: access?.Objects("shares").Select(Scopes).FirstOrDefault(),
            MyDenyScopes: access?.Objects("denies").Select(Scopes).FirstOrDefault(),
            OwnTranscript: o.Bool("ownTranscript") ?? false);
    }

    /// <summary>
    /// A missing or non-array scopes field yields an empty list, and non-string items are skipped.
    /// </summary>
    private static IReadOnlyList<string> Scopes(JsonElement o) => o.Strings("scopes") ?? Array.Empty<string>();

    /// <summary>Ответ {text} или {text: null}; без объекта text — пустой текст.</summary>
    public static PhoneCallText CallText(JsonElement o) {
        // Obj already restricts the value to objects, so any other value of text leaves t null.
        var t = o.Obj("text") is { ValueKind: JsonValueKind.Object } x ? x
            : default(JsonElement?);
        // A missing text object yields empty ids and null for the rest, including a null segment
        // list. Segment start and end default to 0, and the segment text to an empty string.
        return t is null
            ? new("", "", null, null, null, null, null)
            : new(t.Value.Str("textId") ?? "", t.Value.Str("recId") ?? "", t.Value.Str("kind"),
                t.Value.Str("title"), t.Value.Str("lang"), t.Value.Str("body"),
                t.Value.Objects("segments").Select(s => new PhoneTextSegment(
                    s.Str("speaker"), s.Double("start") ?? 0, s.Double("end") ?? 0, s.Str("text") ?? "")).ToList());
    }

    /// <summary>/phone/settings/stt: doc.{sttEngine,sttLang}; "yandex" без sttEngineChosen
    /// читаем как авто.</summary>
    public static PhoneSttSettings SttSettings(JsonElement o) {
        // doc holds the stored settings. Without it, both the engine and the language are null.
        var doc = o.Obj("doc");
        // If the stored engine equals the literal tested here, it counts only when sttEngineChosen
        // is exactly true; otherwise it is reported as null, which means automatic. Any other
        // engine value passes through unchanged.
        var eng = doc?.Str("sttEngine") is "yandex" && doc?.Bool("sttEngineChosen") != true
            ? null : doc?.Str("sttEngine");
        return new(eng, doc?.Str("sttLang"));
    }

    /// <summary>Коллекции с готовым пакетом; основная — с пустым id.</summary>
    public static IReadOnlyList<CoachBase> CoachBases(JsonElement o) => o.Objects("collections")
        .Where(c => c.Obj("pack") is { } p && (p.Bool("ready") ?? false))
        .Select(c => c.Bool("isMain") is not true
            ? new CoachBase(c.Str("id") ?? "", c.Str("name") ?? "", false)
            : new CoachBase("", c.Str("name") ?? "", true))
        .ToList();

    /// <summary>Список конференций. Без номера — выпадает. Сортировка по номеру (ordinal).</summary>
    public static IReadOnlyList<PhoneConference> Conferences(JsonElement o) => o.Objects("conferences")
        .Select(c => new PhoneConference(c.Str("id") ?? "", c.Str("name") ?? "",
            c.Str("extension") ?? "", c.Str("pin"), c.Bool("videoEnabled") ?? false,
            c.Int("maxMembers") ?? 0, c.Bool("enabled") ?? true))
        .Where(c => c.Extension.Length > 0)
        .OrderBy(c => c.Extension, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Builds one callback case from constructor fields plus init-only extras. Route, offer,
    /// preparation and the creator are each parsed only when their object is present.
    /// </summary>
    public static PhoneCallback CallbackItem(JsonElement c) {
        // assignee supplies sub, name and atMs. All three stay null when the object is absent.
        var asg = c.Obj("assignee");
        // Attempts defaults to 1 and status to "new". DueAtMs, NotBeforeMs and SourceCallAtMs keep
        // only positive values, so 0 or a negative number means no time. ContentRev is clamped at
        // 0, so -2 becomes 0. Calling requires a sub, route mode defaults to "line", offer state
        // to "idle", and offer round to 0.
        return new(Id: c.Str("id") ?? "", Phone: c.Str("phone") ?? "", LocationId: c.Str("locationId"),
            MissedAtMs: c.Long("missedAtMs") ?? 0, LastMissedAtMs: c.Long("lastMissedAtMs"),
            Attempts: c.Int("attempts") ?? 1, Status: c.Str("status") ?? "new", Source: c.Str("source"),
            LineLabel: c.Str("lineLabel"), Name: c.Str("name"), Comment: c.Str("comment"),
            AssigneeSub: asg?.Str("sub"), AssigneeName: asg?.Str("name"),
            DueAtMs: c.Long("dueAtMs") is > 0 and var d ? d : null)
            {
                DoneAtMs = c.Long("doneAtMs"), LineId = c.Str("lineId"),
                AssigneeAtMs = asg?.Long("atMs"), ClosedBy = c.Str("closedBy"),
                Calling = c.Obj("calling") is { } cl && cl.Str("sub") is { } clSub
                    ? new PhoneCaseLease(clSub, cl.Str("name"), cl.Long("untilMs") ?? 0) : null,
                CreatedBy = c.Obj("createdBy") is { } cb ? CaseActor(cb) : null,
                Route = c.Obj("route") is { } r ? new PhoneTaskRoute(
                    r.Str("mode") ?? "line", r.Str("lineId"), r.Str("groupId"), r.Str("sub"),
                    r.Str("extension"), r.Bool("includeCreator") ?? false,
                    r.Strings("extensions") ?? Array.Empty<string>(),
                    r.Strings("subs") ?? Array.Empty<string>()) : null,
                NotBeforeMs = c.Long("notBeforeMs") is > 0 and var nz ? nz : null,
                SourceCallId = c.Str("sourceCallId"),
                SourceCallAtMs = c.Long("sourceCallAtMs") is > 0 and var sz ? sz : null,
                Origin = c.Str("origin"),
                ContentRev = Math.Max(0, c.Int("contentRev") ?? 0),
                Preparation = c.Obj("preparation") is { } prep ? TaskPreparation(prep) : null,
                PaCallRef = c.Str("paCallRef") is { Length: > 0 } pc ? pc : null,
                PaCaseRev = c.Str("paCaseRev") is { Length: > 0 } pr ? pr : null,
                Offer = c.Obj("offer") is { } ofo ? new PhoneTaskOffer(
                    State: ofo.Str("state") ?? "idle", Round: ofo.Int("round") ?? 0,
                    LastRoundAtMs: ofo.Long("lastRoundAtMs"),
                    NextRoundAtMs: ofo.Long("nextRoundAtMs"),
                    OfferedTo: ofo.Strings("offeredTo") ?? Array.Empty<string>(),
                    Snoozed: LongMap(ofo.Obj("snoozed")),
                    ReturnedFrom: ofo.Obj("returnedFrom") is { } rf ? CaseActor(rf) : null) : null
            };
    }

    /// <summary>
    /// Reads the preparation state of a case: mode, state, generation and deadlines, plus the
    /// per-field origin map and a suggested callback wish.
    /// </summary>
    public static PhoneTaskPreparation TaskPreparation(JsonElement p) {
        // The ordinal comparer matches field names case-sensitively.
        var origins = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only non-empty string values enter the origin map. Numbers, booleans and empty strings
        // are skipped.
        if (p.Obj("fieldOrigin") is { } fo)
            foreach (var kv in fo.EnumerateObject())
                if (kv.Value.ValueKind == JsonValueKind.String && kv.Value.GetString() is { Length: > 0 } v)
                    origins[kv.Name] = v;
        var sugg = p.Obj("suggestions");
        // The wish text is trimmed, and a text of only spaces then becomes null in the record
        // below.
        var wish = sugg?.Obj("callbackWish")?.Str("text")?.Trim();
        // mode and state default to empty strings and generation to 0. The deadline and release
        // times keep only positive values.
        return new PhoneTaskPreparation(
            Mode: p.Str("mode") ?? "", State: p.Str("state") ?? "",
            Generation: p.Int("generation") ?? 0, RequestedBy: p.Str("requestedBy"),
            DeadlineAtMs: p.Long("deadlineAtMs") is > 0 and var d ? d : null,
            ReleasedAtMs: p.Long("releasedAtMs") is > 0 and var rl ? rl : null,
            ErrorCode: p.Str("errorCode"), FieldOrigin: origins, CallbackWish: wish is { Length: > 0 } ? wish : null,
            Empty: sugg?.Str("empty"));
    }

    /// <summary>Серверный {sub,name,atMs,surface}; без sub → null.</summary>
    private static PhoneCaseActor? CaseActor(JsonElement a) {
        // A missing sub yields null, which leaves createdBy or returnedFrom unset on the callback.
        return a.Str("sub") is not { } sub ? null
            : new PhoneCaseActor(sub, a.Str("name"), a.Long("atMs"), a.Str("surface"));
    }

    /// <summary>Map string→long без не-числовых значений.</summary>
    private static Dictionary<string, long> LongMap(JsonElement? o) {
        // Keys are compared ordinally, and the map is never null: a missing object gives an empty
        // map.
        var m = new Dictionary<string, long>(StringComparer.Ordinal);
        // Each value goes through Long, so both numbers and integer strings count.
        // {"a":5,"b":"7","c":true} gives a=5 and b=7, and c is dropped.
        if (o is { } obj) foreach (var kv in obj.EnumerateObject())
            if (obj.Long(kv.Name) is { } v) m[kv.Name] = v;
        return m;
    }

    /// <summary>
    /// Each item is parsed by CallbackItem and open defaults to 0. Pbx is true only when source is
    /// exactly "pbx"; any other source, or none, gives false.
    /// </summary>
    public static PhoneCallbacks Callbacks(JsonElement o) => new(
        Items: o.Objects("items").Select(CallbackItem).ToList(), Open: o.Int("open") ?? 0,
        UpdatedAtMs: o.Long("updatedAtMs"), Me: o.Str("me")) {
            Preparing = o.Int("preparing") ?? 0,
            Unchanged = o.Bool("unchanged") ?? false,
            Pbx = o.Str("source") == "pbx" };

    /// <summary>Список «Мои очереди»: строки без extension выпадают; member/queue — снимки
    /// участника и очереди, если бэк их прислал. Порядок как отдал бэк.</summary>
    public static PhoneMyQueues MyQueues(JsonElement o) => new(
        Items: o.Objects("items").Select(q => q.Str("extension") is { } ext
            ? new PhoneMyQueue(
                ext, q.Str("name") ?? ext, q.Str("mode") ?? "ring",
                q.Obj("member") is { } m ? new PhoneQueueMember(
                    m.Bool("enabled") ?? true, m.Bool("paused") ?? false,
                    m.Str("pauseReason"), m.Bool("hoursNow")) : null,
                q.Obj("queue") is { } s ? new PhoneQueueStats(
                    s.Int("waiting") ?? 0, s.Int("longestWaitSec") ?? 0,
                    s.Int("ready") ?? 0, s.Int("staffed") ?? 0) : null)
            : null).OfType<PhoneMyQueue>().ToList(),
        Extension: o.Str("extension"), At: o.TimeMs("at"));

    /// <summary>Режим расписания: always | weekly | …, окна {days, from, to}.</summary>
    public static PhoneSchedule Schedule(JsonElement o) => new(
        Mode: o.Str("mode") ?? "always",
        Windows: o.Objects("windows").Select(w => new PhoneScheduleWindow(
            Ints(w, "days"), w.Str("from") ?? "", w.Str("to") ?? "")).ToList());

    /// <summary>
    /// Builds the JSON counterpart of Schedule, writing mode and, where needed, windows with days,
    /// from and to.
    /// </summary>
    public static JsonObject ScheduleJson(PhoneSchedule s) {
        var o = new JsonObject { ["mode"] = s.Mode };
        // Windows are written only in weekly mode. For any other mode the object holds mode alone,
        // even when Windows has entries.
        if (s.Mode is "weekly")
            o["windows"] = new JsonArray(s.Windows.Select(w => (JsonNode)new JsonObject {
                // Each day number is cast to JsonNode, so the array holds numeric nodes.
                ["days"] = new JsonArray(w.Days.Select(d => (JsonNode)d).ToArray()),
                ["from"] = w.From, ["to"] = w.To }).ToArray());
        return o;
    }

    /// <summary>
    /// Builds one connection. kind defaults to "account" and enabled to true, the schedule is
    /// parsed only from an object, and openNow stays null when missing.
    /// </summary>
    public static PhoneMyConnection MyConnection(JsonElement o) {
        // editable holds per-field edit rights. Without it, schedule and label are not editable
        // and readOnly is null.
        var editable = o.Obj("editable");
        return new PhoneMyConnection(o.Str("id") ?? "", o.Str("kind") ?? "account", o.Bool("enabled") ?? true,
            o.Str("label"), o.Obj("schedule") is { } s ? Schedule(s) : null, o.Bool("openNow"),
            o.Str("sipUsername"), o.Str("number"),
            editable?.Bool("schedule") ?? false, editable?.Bool("label") ?? false, editable?.Str("readOnly"));
    }

    /// <summary>Свои номера /my/connections: список подключений, планы, лимиты и права.</summary>
    public static PhoneMyConnections MyConnections(JsonElement o) {
        // applied carries the desired and executor revisions that ApplyPending is derived from.
        var ap = o.Obj("applied");
        var desired = ap?.Long("desiredRev");
        var executor = ap?.Long("executorRev");
        // planLimits defaults slotSec to 5 and maxSlots to 24 when its object exists. Without the
        // object, PlanLimits is null.
        var pl = o.Obj("planLimits");
        // With desiredRev 7, an executorRev of 5 or none gives ApplyPending true, and an
        // executorRev of 7 or 8 gives false. CanConnectDevices stays null when the rights object
        // or its devices flag is missing.
        return new PhoneMyConnections(
            Extension: o.Str("extension"), Rev: o.Long("rev"), Timezone: o.Str("timezone"),
            Connections: o.Objects("connections").Select(MyConnection).ToList(),
            Unreadable: o.Bool("unreadable") ?? false, MaxWindows: o.Int("maxWindows"),
            // без desiredRev — не ждём; executorRev нет или отстаёт — ждём применения.
            ApplyPending: desired is { } d && (executor is not { } e || e < d),
            PersonalPlan: Plan(o.Obj("personalPlan")), DirectPlan: Plan(o.Obj("directPlan")),
            PlanLimits: pl is { } lim ? new PhonePlanLimits(lim.Int("slotSec") ?? 5, lim.Int("maxSlots") ?? 24) : null,
            CanEditPlan: o.Obj("rights")?.Bool("plan") ?? false,
            CanConnectDevices: o.Obj("rights")?.Bool("devices"));
    }

    /// <summary>Без slots → null; строки без connectionId отбрасываются.</summary>
    public static PhonePlan? Plan(JsonElement? o) => o is { } p && p.Int("slots") is { } slots
        ? new PhonePlan(p.Int("slotSec") ?? 5, slots,
            p.Objects("rows").Select(r => r.Str("connectionId") is { } cid
                ? new PhonePlanRow(cid, r.Str("mask") ?? "") : null).OfType<PhonePlanRow>().ToList())
            {
                // Variants need a non-empty id; names are trimmed and blank names become null.
                // ActiveVariantId has three outcomes: a string value is kept, including an empty
                // one, a JSON null becomes "", and an absent key or any other kind becomes null.
                // slotSec defaults to 5.
                Variants = p.Objects("variants").Select(v =>
                    v.Str("id") is { Length: > 0 } vid
                        ? new PhonePlanVariant(vid, v.Str("name")?.Trim() is { Length: > 0 } n ? n : null,
                            v.Bool("enabled") ?? false) : null).OfType<PhonePlanVariant>().ToList(),
                ActiveVariantId = p.TryGetProperty("activeVariantId", out var av)
                    ? av.ValueKind == JsonValueKind.String ? av.GetString()
                    : av.ValueKind == JsonValueKind.Null ? "" : null : null
            } : null;

    /// <summary>
    /// Writes only slotSec, slots and rows. Variants and the active variant are not sent back.
    /// </summary>
    public static JsonObject PlanJson(PhonePlan p) => new() {
        ["slotSec"] = p.SlotSec, ["slots"] = p.Slots,
        ["rows"] = new JsonArray(p.Rows.Select(r => (JsonNode)new JsonObject {
            // The mask is written as stored, which can be the empty string that Plan substitutes
            // for a missing mask.
            ["connectionId"] = r.ConnectionId, ["mask"] = r.Mask }).ToArray())
    };

    /// <summary>Диагностический запрос бэка: без id → null; kind кроме "log" → "checks".</summary>
    public static PhoneDiagRequest? DiagRequest(JsonElement? o) =>
        o is { } d && d.Str("id") is { } id
            ? new PhoneDiagRequest(id, d.TimeMs("at"), d.TimeMs("expiresAt"),
                d.Str("kind") == "log" ? "log" : "checks")
            : null;

    /// <summary>Ответ на отчёт устройства: health, problems (без code выпадают),
    /// warnings строками, diagRequest, nextReportSec (> 0), supportCode.</summary>
    public static PhoneDeviceReportResult DeviceReport(JsonElement o) {
        // at is read with TimeMs, so it accepts milliseconds or an ISO string.
        var at = o.TimeMs("at");
        // health defaults to "unknown", and problems without a code are dropped. Each warning
        // joins pointer and reason with a space and skips missing parts, so a warning with neither
        // becomes an empty string. nextReportSec is kept only when positive, so 0 gives null.
        return new(at, o.Str("health") ?? "unknown",
            o.Objects("problems").Select(p => p.Str("code") is { } pc ? Problem(p, pc) : null).OfType<PhoneReportProblem>().ToList(),
            o.Objects("warnings").Select(w => string.Join(" ",
                new[] { w.Str("pointer"), w.Str("reason") }.OfType<string>())).ToList(),
            DiagRequest(o.Obj("diagRequest")), o.Int("nextReportSec") is > 0 and var rs ? rs : null,
            o.Str("supportCode"));
    }

    /// <summary>evidence — объект {lang: text} или старая строка; строка берётся, только
    /// если объект не дал ни одного текста.</summary>
    private static PhoneReportProblem Problem(JsonElement p, string code) {
        // Prop rather than Obj is used, so evidence of any kind is examined, but only an object is
        // passed to LangTexts.
        var texts = p.Prop("evidence") is { ValueKind: JsonValueKind.Object } ev ? LangTexts(ev) : null;
        // severity defaults to "info". The plain evidence string is read only when texts is null.
        // Str returns string or number evidence and null for object evidence.
        return new(code, p.Str("severity") ?? "info", p.Str("side"), p.Str("source"),
            texts is null ? p.Str("evidence") : null, texts);
    }

    /// <summary>
    /// Builds a language-to-text map from an object, or returns null when nothing qualifies.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? LangTexts(JsonElement o) {
        // Uses the default string comparer, so keys are case-sensitive.
        var m = new Dictionary<string, string>();
        // Values must be non-blank strings, and keys must pass PhoneReportProblem.IsLangKey. When
        // a key repeats in the JSON, the last value wins.
        foreach (var p in o.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { } v
                && !string.IsNullOrWhiteSpace(v) && PhoneReportProblem.IsLangKey(p.Name))
                m[p.Name] = v;
        // An empty map becomes null, so callers can tell "no texts" from "some texts".
        return m.Count == 0 ? null : m;
    }

    /// <summary>
    /// A non-array gives an empty list. Numbers that do not fit Int32 are skipped, and so are
    /// strings: [1, 2.5, "3", 7] gives [1, 7].
    /// </summary>
    private static List<int> Ints(JsonElement o, string key) =>
        o.Prop(key) is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out _))
                .Select(e => e.GetInt32()).ToList() : new List<int>();

    /// <summary>
    /// Rev prefers rev and falls back to seq. Calls, extensions and queues without their key field
    /// are dropped. Monitors need an id, and default to mode "listen", state "dialing" and an empty
    /// callId.
    /// </summary>
    public static BoardSnapshot BoardSnapshot(JsonElement o) => new(
        LocationId: o.Str("locationId"),
        AtMs: o.TimeMs("at"),
        Rev: o.Long("rev") ?? o.Long("seq"),
        Calls: o.Objects("calls").Select(BoardCall).OfType<BoardCall>().ToList(),
        Extensions: o.Objects("extensions").Select(BoardExtension).OfType<BoardExtension>().ToList(),
        Queues: o.Objects("queues").Select(BoardQueue).OfType<BoardQueue>().ToList(),
        Monitors: o.Objects("monitors").Select(m => m.Str("id") is { } mid
            ? new BoardMonitor(mid, m.Str("callId") ?? "", m.Str("mode") ?? "listen",
                m.Str("supervisorExt") ?? "", m.Str("state") ?? "dialing", m.Str("error"),
                m.Str("supervisorConnectionId"), m.Str("by")) : null)
            .OfType<BoardMonitor>().ToList(),
        Features: o.Strings("features") ?? Array.Empty<string>());

    /// <summary>
    /// A missing party gives an all-null party rather than null, so From and To are always set.
    /// </summary>
    private static BoardParty BoardPartyOf(JsonElement? o) => o is { } p
        ? new(p.Str("kind"), p.Str("number"), p.Str("name"), p.Str("extension"))
        : new(null, null, null, null);

    /// <summary>
    /// Legs need a channelId. kind defaults to "unknown" and state to "dialing", and both
    /// timestamps go through TimeMs.
    /// </summary>
    private static BoardLeg? BoardLegOf(JsonElement? o) =>
        o is { } l && l.Str("channelId") is { } cid
            ? new BoardLeg(cid, l.Str("kind") ?? "unknown", l.Str("extension"), l.Str("name"),
                l.Str("state") ?? "dialing", l.TimeMs("ringingAt"), l.TimeMs("answeredAt"),
                l.Str("connectionKind"))
            : null;

    /// <summary>
    /// Quality kind defaults to "other". Loss, jitter and level stay null when missing.
    /// </summary>
    private static BoardLinkQuality? BoardQualityOf(JsonElement? o) => o is { } q
        ? new(q.Str("kind") ?? "other", q.Double("lossPct"), q.Double("jitterMs"), q.Str("level"))
        : null;

    /// <summary>
    /// Calls without an id are dropped. Direction defaults to "inbound" and state to "ringing".
    /// QualityFrom and QualityWith come from the from and with sub-objects of quality.
    /// </summary>
    public static BoardCall? BoardCall(JsonElement o) => o.Str("id") is { } id
        ? new(Id: id, Direction: o.Str("direction") ?? "inbound",
            From: BoardPartyOf(o.Obj("from")), To: BoardPartyOf(o.Obj("to")),
            LineLabel: o.Str("lineLabel"), StartedAtMs: o.TimeMs("startedAt"),
            AnsweredAtMs: o.TimeMs("answeredAt"), State: o.Str("state") ?? "ringing",
            QueueName: o.Str("queueName"),
            TalkingWith: BoardLegOf(o.Obj("talkingWith")),
            Legs: o.Objects("legs").Select(l => BoardLegOf(l))
                .OfType<BoardLeg>().ToList(),
            Recording: o.Bool("recording"), CoachAttached: o.Obj("coach")?.Bool("attached"),
            QualityFrom: BoardQualityOf(o.Obj("quality")?.Obj("from")),
            QualityWith: BoardQualityOf(o.Obj("quality")?.Obj("with")))
        : null;

    /// <summary>
    /// Extensions are keyed by their extension. registered defaults to false and state to
    /// "offline", queuesOut to an empty list, and the pause, DND and wrap-up fields stay null when
    /// absent.
    /// </summary>
    public static BoardExtension? BoardExtension(JsonElement o) => o.Str("extension") is { } ext
        ? new(ext, o.Str("name"), o.Str("operatorId"), o.Str("kind"), o.Bool("registered") ?? false,
            o.Str("state") ?? "offline", o.Str("callId"),
            o.Bool("selfPaused"), o.Bool("dnd"), o.Long("dndUntil"),
            o.Str("pauseReason"), o.Long("pauseSince"), o.Strings("queuesOut") ?? Array.Empty<string>(),
            o.Bool("queuesOutAll"),
            o.Long("wrapupUntil"), o.Str("wrapupCallId")) : null;

    /// <summary>
    /// Queues need a queue name. Counts stay null when missing, and members need an extension, with
    /// paused defaulting to false.
    /// </summary>
    public static BoardQueue? BoardQueue(JsonElement o) => o.Str("queue") is { } name ? new(
        Queue: name, GroupExtension: o.Str("groupExtension"), GroupName: o.Str("groupName"),
        Waiting: o.Int("waiting"), LongestWaitSec: o.Int("longestWaitSec"),
        Staffed: o.Int("staffed"),
        Ready: o.Int("ready"),
        Paused: o.Int("paused"),
        Members: o.Objects("members").Select(m => m.Str("extension") is { } ext
            ? new BoardQueueMember(ext, m.Bool("paused") ?? false, m.Str("reason"), m.Str("state"))
            : null).OfType<BoardQueueMember>().ToList()) : null;

    /// <summary>Права диспетчерской; без объекта rights — наследуемые от isOwner.</summary>
    public static BoardRights BoardRights(JsonElement? o, bool isOwner) => o is { } r
        ? new BoardRights(r.Bool("read") ?? false, r.Bool("write") ?? false, r.Bool("monitor") ?? false,
            r.Bool("coach") ?? false, r.Bool("ack") ?? false)
        : VelreVan.Api.BoardRights.Legacy(isOwner);

    /// <summary>
    /// Assembles the whole board state: snapshot, rights, mode verdicts and the sip block with
    /// operators, features, presence controls and pause reasons.
    /// </summary>
    public static BoardState BoardState(JsonElement o) {
        // isOwner also feeds BoardRights when no rights object is present.
        var isOwner = o.Bool("isOwner") ?? false;
        // sip holds the operators, features, presence controls and agentShift. Each defaults to
        // empty, false or null when sip is missing.
        var sip = o.Obj("sip");
        var modes = new Dictionary<string, BoardModeVerdict>(StringComparer.Ordinal);
        // Mode values that are not objects are skipped, and allowed defaults to false.
        if (o.Obj("modes") is { } md)
            foreach (var kv in md.EnumerateObject())
                if (kv.Value.ValueKind == JsonValueKind.Object)
                    modes[kv.Name] = new BoardModeVerdict(kv.Value.Bool("allowed") ?? false, kv.Value.Str("reason"));
        // Sequence keeps only non-negative values, so -1 gives null and 0 is kept. Operators need
        // an extension, and operatorId defaults to that extension. Pause reasons need an id, and
        // PauseReasonRequired defaults to false.
        return new BoardState(
            Snapshot: o.Obj("snapshot") is { } s ? BoardSnapshot(s) : null,
            ReceivedAtMs: o.TimeMs("receivedAt"), IsOwner: isOwner,
            Rights: BoardRights(o.Obj("rights"), isOwner),
            Modes: modes,
            MyExtension: sip?.Str("myExtension"),
            Operators: (sip?.Objects("operators") ?? Enumerable.Empty<JsonElement>())
                .Select(op => op.Str("extension") is { } id
                    ? new BoardOperator(id, op.Str("displayName"), op.Str("operatorId") ?? id,
                        op.Str("kind"), op.Bool("noAccount") ?? false)
                    : null).OfType<BoardOperator>().ToList(),
            Features: sip?.Strings("features") ?? Array.Empty<string>(),
            PresenceControl: sip?.Obj("presenceControl") is { } pc
                ? new BoardPresenceControl(
                    pc.Bool("pause") ?? false, pc.Bool("dnd") ?? false,
                    pc.Bool("dndTimer") ?? false, pc.Bool("reasons") ?? false,
                    pc.Bool("login") ?? false, pc.Bool("wrapup") ?? false) : null,
            Provisioned: sip?.Bool("provisioned") ?? false,
            LocationId: o.Str("locationId"),
            Generation: o.Long("generation"),
            Sequence: o.Long("sequence") is { } sq and >= 0 ? sq : null,
            ProducedAtMs: o.TimeMs("producedAt"),
            PauseReasons: (sip?.Obj("agentShift")?.Objects("reasons") ?? Enumerable.Empty<JsonElement>())
                .Select(r => r.Str("id") is { } id
                    ? new BoardPauseReason(id, r.Str("label"), r.Str("code")) : null)
                .OfType<BoardPauseReason>().ToList(),
            PauseReasonRequired: sip?.Obj("agentShift")?.Bool("requireReason") ?? false);
    }

    /// <summary>
    /// Returns null for a missing object. In a present one, each metric is independently nullable,
    /// except SlaJudgeable, which defaults to false.
    /// </summary>
    public static BoardMetrics? BoardMetrics(JsonElement? o) => o is not { } m ? null : new(
        Offered: m.Int("offered"), Answered: m.Int("answered"), Missed: m.Int("missed"),
        Abandoned: m.Int("abandoned"), SlaPct: m.Double("slaPct"),
        SlaJudgeable: m.Bool("slaJudgeable") ?? false,
        AsaSec: m.Int("asaSec"), MaxWaitSec: m.Int("maxWaitSec"), Ai: m.Int("ai"),
        Outbound: m.Int("outbound"), CsatCount: m.Int("csatCount"), CsatAvg: m.Double("csatAvg"),
        SlaSec: m.Int("slaSec"), TargetPct: m.Int("targetPct"));

    /// <summary>Сводка /phone/reports/today: итог, очереди, агенты и нарушения.</summary>
    public static BoardToday BoardToday(JsonElement o) {
        // today holds day, tz, total, queues, agents and the call count. breaches, at and now are
        // read from the root.
        var today = o.Obj("today");
        var day = today?.Str("day");
        var tz = today?.Str("tz");
        var total = BoardMetrics(today?.Obj("total"));
        // A queue entry needs a queue name. Its metrics are parsed from the same element, so they
        // are always present once the name is.
        var queues = (today?.Objects("queues") ?? Enumerable.Empty<JsonElement>())
            .Select(q => q.Str("queue") is { } qn && BoardMetrics(q) is { } qm
                ? new BoardQueueMetrics(qn, q.Str("groupExtension"), qm) : null)
            .OfType<BoardQueueMetrics>().ToList();
        // Agents need an extension. answered and talkSec stay null when missing.
        var agents = (today?.Objects("agents") ?? Enumerable.Empty<JsonElement>())
            .Select(a => a.Str("extension") is { } ext
                ? new BoardAgentMetrics(ext, a.Int("answered"), a.Int("talkSec")) : null)
            .OfType<BoardAgentMetrics>().ToList();
        // Breaches need a key, and scope defaults to an empty string. value and limit stay null
        // unless they are JSON numbers.
        var breaches = o.Objects("breaches")
            .Select(b => b.Str("key") is { } bk ? new BoardBreach(bk, b.Str("scope") ?? "",
                b.Str("scopeName"), b.Str("rule"), b.Double("value"), b.Double("limit")) : null)
            .OfType<BoardBreach>().ToList();
        // at and now go through TimeMs. calls comes from the today object.
        return new BoardToday(day, tz, total, queues, agents, breaches,
            today?.Int("calls"), o.TimeMs("at"), o.TimeMs("now"));
    }

    /// <summary>
    /// Days need a day string. Periods and QueueNames are built by lambdas invoked on the spot, so
    /// each map is filled inline inside the constructor call.
    /// </summary>
    public static BoardHistory BoardHistory(JsonElement o) => new(
        Tz: o.Str("tz"), Today: o.Str("today"), Since: o.Str("since"),
        Days: o.Objects("days").Select(d => d.Str("day") is { } day ? new BoardHistoryDay(day,
            d.Bool("known") ?? false, BoardHistoryDigitsOf(d.Obj("total")),
            BoardHistoryQueues(d), BoardHistoryAgents(d)) : null)
            .OfType<BoardHistoryDay>().ToList(),
        Periods: ((Func<IReadOnlyDictionary<int, BoardHistoryPeriod>>)(() => {
            // Keys are period lengths as integers.
            var m = new Dictionary<int, BoardHistoryPeriod>();
            // Keys are parsed with NumberStyles.None and must be positive. "7" and "30" pass,
            // while "0", "-7", " 7", "+7" and "7.0" are skipped, as are values that are not
            // objects. knownDays is clamped at 0.
            if (o.Obj("periods") is { } pm)
                foreach (var kv in pm.EnumerateObject())
                    if (int.TryParse(kv.Name, NumberStyles.None,
                            CultureInfo.InvariantCulture, out var n) && n > 0
                        && kv.Value.ValueKind == JsonValueKind.Object)
                        m[n] = new BoardHistoryPeriod(
                            Math.Max(0, kv.Value.Int("knownDays") ?? 0),
                            BoardHistoryDigitsOf(kv.Value.Obj("total")),
                            BoardHistoryQueues(kv.Value), BoardHistoryAgents(kv.Value));
            return m;
        }))(),
        QueueNames: ((Func<IReadOnlyDictionary<string, string>>)(() => {
            // Keys are queue ids compared ordinally. Only non-empty string values are kept.
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            if (o.Obj("queueNames") is { } qn)
                foreach (var kv in qn.EnumerateObject())
                    if (kv.Value.ValueKind == JsonValueKind.String && kv.Value.GetString() is { Length: > 0 } v)
                        m[kv.Name] = v;
            return m;
        }))());

    /// <summary>
    /// A missing object gives BoardHistoryDigits.Empty. Counts are clamped at 0, so missed -1
    /// becomes 0, and the rates pass through Finite.
    /// </summary>
    private static BoardHistoryDigits BoardHistoryDigitsOf(JsonElement? o) => o is not { } m
        ? BoardHistoryDigits.Empty : new(
            Math.Max(0, m.Int("offered") ?? 0),
            Math.Max(0, m.Int("answered") ?? 0),
            Math.Max(0, m.Int("missed") ?? 0),
            Math.Max(0, m.Int("abandoned") ?? 0),
            Finite(m.Double("slaPct")),
            Finite(m.Double("asaSec")),
            Finite(m.Double("csatAvg")),
            Math.Max(0, m.Int("csatCount") ?? 0));

    /// <summary>
    /// NaN and infinities become null. Finite values pass unchanged.
    /// </summary>
    private static double? Finite(double? v) => v is { } d && double.IsFinite(d) ? d : null;

    private static IReadOnlyDictionary<string, BoardHistoryDigits> BoardHistoryQueues(JsonElement o)
    {
        // Keys are queue ids compared ordinally. An absent queues object gives an empty map.
        var m = new Dictionary<string, BoardHistoryDigits>(StringComparer.Ordinal);
        if (o.Obj("queues") is { } qs)
        {
            foreach (var p in qs.EnumerateObject())
            {
                // Empty queue names and values that are not objects are skipped.
                if (p.Name.Length == 0 || p.Value.ValueKind != JsonValueKind.Object) continue;
                m[p.Name] = BoardHistoryDigitsOf(p.Value);
            }
        }
        return m;
    }

    /// <summary>Агент → число; дробные округляются и зажимаются в 0..int.MaxValue.</summary>
    private static IReadOnlyDictionary<string, int> BoardHistoryAgents(JsonElement o)
    {
        // Keys are agent ids compared ordinally. An absent agents object gives an empty map.
        var m = new Dictionary<string, int>(StringComparer.Ordinal);
        if (o.Obj("agents") is { } ags)
        {
            foreach (var p in ags.EnumerateObject())
            {
                // Empty names and non-numeric values are skipped, so numeric strings are ignored
                // here.
                if (p.Name.Length == 0 || p.Value.ValueKind != JsonValueKind.Number) continue;
                // Math.Round rounds halves to even, so 2.5 gives 2, 3.5 gives 4 and 12.6 gives 13.
                // The value is clamped before the cast: -3 gives 0 and 5e9 gives int.MaxValue, so
                // the cast never overflows.
                if (p.Value.TryGetDouble(out var v) && double.IsFinite(v))
                    m[p.Name] = (int)Math.Max(0d, Math.Min(int.MaxValue, Math.Round(v)));
            }
        }
        return m;
    }

    /// <summary>
    /// Both parts are optional and parsed only from objects.
    /// </summary>
    public static BoardPresenceResult BoardPresence(JsonElement o) => new(
        o.Obj("selfPause") is { } sp ? SelfPause(sp) : null,
        o.Obj("dndControl") is { } dc ? DndControl(dc) : null);

    public static PhoneSelfPause SelfPause(JsonElement o) {
        // requested carries the pending request. Without it, its paused flag and time stay null.
        var requested = o.Obj("requested");
        // paused and pending default to false, appliedAt to 0, and supported to true, so only an
        // explicit false marks the feature unsupported.
        return new PhoneSelfPause(o.Bool("paused") ?? false, requested?.Bool("paused"), requested?.Long("at"),
            o.Long("appliedAt") ?? 0, o.Bool("pending") ?? false, o.Bool("supported") ?? true);
    }

    public static PhoneDndControl DndControl(JsonElement o) {
        // requested carries the pending DND request. Its on flag and time stay null when it is
        // absent.
        var requested = o.Obj("requested");
        // on and pending default to false, and supported defaults to true.
        return new PhoneDndControl(o.Bool("on") ?? false, requested?.Bool("on"), requested?.Long("at"),
            o.Bool("pending") ?? false, o.Bool("supported") ?? true);
    }

    /// <summary>
    /// Missing string fields become empty strings, except the two timestamps and clientKind.
    /// enabled defaults to true and registered to false.
    /// </summary>
    public static PhoneDevice Device(JsonElement o) => new(
        o.Str("connectionId") ?? "", o.Str("deviceId") ?? "", o.Str("label") ?? "", o.Str("platform") ?? "",
        o.Bool("registered") ?? false, o.Str("lastSeenAt"), o.Bool("enabled") ?? true,
        o.Str("connectedAt"), o.Str("clientKind"));

    /// <summary>
    /// kind defaults to "local", enabled to true and registered to false. Pause, DND control,
    /// device inventory and presence permissions are parsed only when their objects are present;
    /// presenceAllow goes through PresenceAllowed.Of.
    /// </summary>
    public static PhoneMyExtension MyExtension(JsonElement o) => new(
        o.Str("extension"), o.Str("displayName"), o.Bool("enabled") ?? true, o.Bool("registered") ?? false,
        o.Str("kind") ?? "local", o.Str("externalNumber"),
        o.Obj("selfPause") is { } sp ? SelfPause(sp) : null, o.Bool("dnd"),
        o.Objects("devices").Select(Device).ToList(),
        o.Obj("dndControl") is { } dc ? DndControl(dc) : null,
        o.Obj("deviceInventory") is { } inv ? DeviceInventory(inv) : null,
        o.Obj("presenceAllow") is { } pa ? VelreVan.Home.PresenceAllowed.Of(pa) : null);

    /// <summary>Инвентарь устройств версии 1; другая версия → null.</summary>
    public static PhoneDeviceInventory? DeviceInventory(JsonElement o) {
        // Int returns null for a missing or non-numeric version, and null != 1, so only an exact 1
        // is parsed.
        if (o.Int("version") != 1) return null;
        var scope = o.Obj("scope");
        var sources = o.Obj("sources");
        var limit = o.Obj("limit");
        // Scope needs both ownerId and locationId, and its extension defaults to empty. Each
        // source status defaults to "ok". Limit needs both used and max. items is null when not an
        // array, as opposed to an empty list, and items without a connectionId are dropped because
        // InventoryItem maps a missing id to "".
        return new PhoneDeviceInventory(1,
            scope is { } sc && sc.Str("ownerId") is { } owner && sc.Str("locationId") is { } loc
                ? new PhoneInventoryScope(owner, loc, sc.Str("extension") ?? "") : null,
            o.Long("rev"), o.Str("generatedAt"), o.Str("timezone"),
            new PhoneInventorySources(sources?.Str("inventory") ?? "ok", sources?.Str("registration") ?? "ok",
                sources?.Str("diagnostics") ?? "ok"),
            limit is { } lm && lm.Int("used") is { } used && lm.Int("max") is { } max
                ? new PhoneInventoryLimit(used, max, lm.Str("basis")) : null,
            o.Prop("items") is { ValueKind: JsonValueKind.Array }
                ? o.Objects("items").Select(InventoryItem).Where(i => i.ConnectionId.Length > 0).ToList()
                : null);
    }

    /// <summary>
    /// Builds one inventory row. Each sub-object is read once into a local, and a missing one
    /// leaves defaults.
    /// </summary>
    public static PhoneInventoryItem InventoryItem(JsonElement o) {
        var reg = o.Obj("registration");
        var sched = o.Obj("scheduleState");
        var ring = o.Obj("ringPlan");
        var health = o.Obj("health");
        var actions = o.Obj("actions");
        // A missing action, or a missing actions object, gives PhoneInventoryAction.Denied. A
        // present action's allowed flag defaults to false.
        PhoneInventoryAction Act(string name) => actions?.Obj(name) is { } a
            ? new PhoneInventoryAction(a.Bool("allowed") ?? false, a.Str("reason"))
            : PhoneInventoryAction.Denied;
        var details = o.Obj("details");
        var lastCheck = health?.Obj("lastCheck");
        var direction = o.Str("lastCallDirection");
        // kind defaults to "app" and deviceType to "unknown". Problems without a code are dropped,
        // and a missing health object gives an empty list. The ring-plan flags default to true and
        // partial to false. The direction is kept only when it is "in" or "out". The last argument
        // is true whenever the lastCallAt key exists at all, even holding null, so callers can
        // tell an empty value from a missing one.
        return new PhoneInventoryItem(
            o.Str("connectionId") ?? "", o.Str("deviceId"), o.Str("kind") ?? "app", o.Str("deviceType") ?? "unknown",
            o.Bool("enabled") ?? true,
            new PhoneInventoryRegistration(reg?.Str("state") ?? "unknown", reg?.Str("observedAt"),
                reg?.Int("staleAfterSec"), reg?.Str("lastSeenAt")),
            new PhoneInventoryHealth(health?.Str("state") ?? "unknown",
                health?.Objects("problems").Select(p => new PhoneInventoryProblem(
                    p.Str("code") ?? "", p.Str("severity") ?? "info", p.Str("side"), p.Str("source")))
                    .Where(p => p.Code.Length > 0).ToList() ?? new List<PhoneInventoryProblem>(),
                health?.Str("evaluatedAt"), health?.Str("reportAt"), lastCheck?.Str("at"), lastCheck?.Str("outcome")),
            new PhoneInventoryActions(Act("editLabel"), Act("editSchedule"), Act("disconnect")),
            o.Str("label"), o.Str("platform"), o.Str("clientKind"), o.Str("modelLabel"), o.Str("connectedAt"),
            o.Bool("countsTowardLimit") ?? false, o.Int("registeredContacts"), o.Obj("wake")?.Str("state"),
            sched is { } s ? new PhoneInventoryScheduleState(s.Bool("openNow"), s.Str("nextChangeAt"), s.Bool("nextOpen")) : null,
            ring is { } r ? new PhoneInventoryRingPlan(r.Bool("included") ?? true, r.Bool("group") ?? true,
                r.Bool("direct") ?? true, r.Bool("partial") ?? false) : null,
            details is { } d ? new PhoneInventoryDetails(d.Str("osName"), d.Str("osVersion"), d.Str("appVersion")) : null,
            o.Str("lastCallAt"), direction is "in" or "out" ? direction : null,
            o.TryGetProperty("lastCallAt", out _));
    }

    /// <summary>
    /// Missing strings become empty, except registrarHost, which stays null. credentialsVersion
    /// defaults to 0, port to 5060 and transport to "udp".
    /// </summary>
    public static PhoneSipCredentials Credentials(JsonElement o) => new(
        o.Str("sipUsername") ?? "", o.Str("password") ?? "", o.Int("credentialsVersion") ?? 0,
        o.Str("sipDomain") ?? "", o.Str("registrarHost"), o.Str("realm") ?? "",
        o.Int("port") ?? 5060, o.Str("transport") ?? "udp");

    /// <summary>Учётные данные берутся только с непустыми логином и паролем.</summary>
    public static PhoneDeviceConnectResult DeviceConnect(JsonElement o) => new(
        o.Str("connectionId") ?? "", o.Bool("created") ?? false,
        o.Obj("credentials") is { } cj && Credentials(cj) is { Password.Length: > 0, SipUsername.Length: > 0 } cr
            ? cr : null,
        o.Bool("credentialsAlreadyIssued") ?? false, o.Str("extension"), o.Str("displayName"), o.Long("rev"),
        IceServers(o), o.Str("turn") == "unavailable", DeviceTls(o), TransportPolicy(o.Obj("transportPolicy")),
        CalllogFeature(o.Obj("calllog")), PbxDirect(o), PaAuthzRev(o));

    /// <summary>
    /// The value must be a JSON string matching AuthzRevRe: "42" is accepted, while "042", "0",
    /// "-1", a 19-digit string and the number 42 are rejected. The property is read directly rather
    /// than through Str, so number values never count.
    /// </summary>
    public static string? PaAuthzRev(JsonElement o) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty("phoneAutonomy", out var pa)
        && pa.ValueKind == JsonValueKind.Object && pa.TryGetProperty("authzRev", out var rev)
        && rev.ValueKind == JsonValueKind.String && rev.GetString() is { } s && AuthzRevRe.IsMatch(s)
            ? s : null;

    /// <summary>
    /// The manifest comes from transportManifest, or from manifest when that is missing. The raw
    /// strings go to PhonePbxDirect.Of, which builds the result.
    /// </summary>
    public static PhonePbxDirect? PbxDirect(JsonElement o) => o.Obj("pbxDirect") is { } d
        ? PhonePbxDirect.Of(d.Str("identityKey"), d.Str("transportManifest") ?? d.Str("manifest"), d.Str("host"),
            d.Obj("paths")?.Str("sip"))
        : null;

    /// <summary>Только при push=true; окно 1..366 дней (иначе 14), строк 1..10000 (иначе 500).</summary>
    public static PhoneCalllogFeature? CalllogFeature(JsonElement? o) {
        // push must be exactly true. A missing object, false or a non-boolean gives null.
        if (o is not { } c || c.Bool("push") != true) return null;
        // Out-of-range values fall back: windowDays 400 gives 14 and 30 stays 30, while maxRows 0
        // gives 500 and 2000 stays 2000.
        return new PhoneCalllogFeature(true,
            c.Int("windowDays") is { } wd and >= 1 and <= 366 ? wd : 14,
            c.Int("maxRows") is { } mr and >= 1 and <= 10000 ? mr : 500);
    }

    /// <summary>
    /// ok defaults to true. alreadyGone, removed and revoked default to false.
    /// </summary>
    public static PhoneDeviceDisconnectResult DeviceDisconnect(JsonElement o) => new(
        o.Bool("ok") ?? true, o.Bool("alreadyGone") ?? false, o.Bool("removed") ?? false, o.Bool("revoked") ?? false);

    /// <summary>
    /// Shares the ICE, TLS, transport-policy, calllog, direct-PBX and authz helpers with
    /// DeviceConnect. turnHealth needs a non-empty state. ringPlan included defaults to true.
    /// </summary>
    public static PhoneDeviceStatus DeviceStatus(JsonElement o) => new(
        o.Bool("connected") ?? false, o.Str("connectionId"), o.Bool("registered") ?? false,
        o.Str("lastSeenAt"), o.Str("userAgent"), o.Int("credentialsVersion"),
        IceServers(o), o.Str("turn") == "unavailable", DeviceTls(o), TransportPolicy(o.Obj("transportPolicy")),
        o.Obj("turnHealth") is { } th && th.Str("state") is { Length: > 0 } ts ? new PhoneTurnHealth(ts, th.Str("code")) : null,
        o.Obj("ringPlan") is { } rp ? new PhoneRingPlan(rp.Bool("included") ?? true, rp.Bool("group"), rp.Bool("direct")) : null,
        DiagRequest(o.Obj("diagRequest")), o.Str("ringSetHash"), CalllogFeature(o.Obj("calllog")),
        PbxDirect(o), PaAuthzRev(o));

    /// <summary>null — поля iceServers нет; urls — массив или одна строка; без urls сервер выпадает.</summary>
    public static IReadOnlyList<PhoneIceServer>? IceServers(JsonElement o) {
        // A missing or non-array field gives null, which differs from the empty list returned when
        // every server is skipped.
        if (!o.TryGetProperty("iceServers", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
        var list = new List<PhoneIceServer>();
        foreach (var e in arr.EnumerateArray()) {
            if (e.ValueKind != JsonValueKind.Object) continue;
            // An urls array with at least one string wins; otherwise a single urls string becomes
            // a one-element list; otherwise the server is skipped.
            IReadOnlyList<string> urls = e.Strings("urls") is { Count: > 0 } many ? many
                : e.Str("urls") is { } one ? new[] { one } : Array.Empty<string>();
            if (urls.Count == 0) continue;
            // ttlSec is kept only when positive.
            list.Add(new PhoneIceServer(urls, e.Str("username"), e.Str("credential"),
                e.Int("ttlSec") is { } ttl and > 0 ? ttl : null));
        }
        return list;
    }

    /// <summary>
    /// The port and fingerprint are passed raw to PhoneDeviceTls.Of.
    /// </summary>
    public static PhoneDeviceTls? DeviceTls(JsonElement o) =>
        o.Obj("tls") is { } t ? PhoneDeviceTls.Of(t.Int("port"), t.Str("sha256")) : null;

    public static PhoneTransportPolicy? TransportPolicy(JsonElement? o) {
        if (o is not { } p) return null;
        // v is kept only as a non-negative Int32 number. Strings, fractions and -1 give null.
        int? v = p.TryGetProperty("v", out var ve) && ve.ValueKind == JsonValueKind.Number
            && ve.TryGetInt32(out var vi) && vi >= 0 ? vi : null;
        var media = p.Obj("media");
        var fallback = p.Obj("signaling")?.Obj("fallback");
        Dictionary<string, double>? timers = null;
        List<double>? backoff = null;
        // timers is non-null whenever a timers object exists, even an empty one. backoff stays
        // null unless probeBackoffMs is an array.
        if (p.Obj("timers") is { } t) {
            timers = new Dictionary<string, double>();
            foreach (var kv in t.EnumerateObject()) {
                // probeBackoffMs goes to its own list and never into timers; its non-numeric items
                // are skipped.
                if (kv.Name == "probeBackoffMs") {
                    if (kv.Value.ValueKind == JsonValueKind.Array)
                        backoff = kv.Value.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number)
                            .Select(e => e.GetDouble()).ToList();
                } else if (kv.Value.ValueKind == JsonValueKind.Number) {
                    // Other numeric timers are stored by name, and non-numeric ones are dropped.
                    // {"a":100,"probeBackoffMs":[1,2],"b":"x"} gives timers {a:100} and backoff
                    // [1,2].
                    timers[kv.Name] = kv.Value.GetDouble();
                }
            }
        }
        return new PhoneTransportPolicy(v, p.Str("id"), media?.Str("mode"), media?.Str("fallback"),
            fallback?.Str("path"), fallback?.Str("url"), fallback?.Str("cloud"), timers, backoff);
    }

    /// <summary>
    /// Requires a non-empty grant. The other fields stay null when missing.
    /// </summary>
    public static PhoneRelayGrant? RelayGrant(JsonElement o) => o.Str("grant") is { Length: > 0 } g
        ? new PhoneRelayGrant(g, o.Str("expiresAt"), o.Str("url"), o.Str("connectionId"), o.Str("cloud"))
        : null;

    /// <summary>
    /// Entries need an extension. name defaults to that extension, kind to "person" and presence to
    /// "unknown".
    /// </summary>
    public static PhoneDirectoryEntry? DirectoryEntry(JsonElement o) => o.Str("extension") is { } ext
        ? new PhoneDirectoryEntry(ext, o.Str("kind") ?? "person", o.Str("name") ?? ext,
            o.Str("presence") ?? "unknown", o.Bool("me") ?? false, o.Bool("inCall"), o.Str("since"),
            o.Str("direction"), o.Bool("staff"))
        : null;

    /// <summary>
    /// Entries without an extension are dropped. at is read with Long, so an ISO string is not
    /// accepted there. The ringing blocks, own calls, display mode and line hints are parsed from
    /// the same root.
    /// </summary>
    public static PhoneDirectory Directory(JsonElement o) => new(
        o.Objects("items").Select(DirectoryEntry).OfType<PhoneDirectoryEntry>().ToList(),
        o.Long("at"), o.Bool("live"), o.Long("rev"), o.Str("sourceAt"),
        RingingBlocks(o), MyCalls(o), AnsweredByDisplay(o), LineHints(o));

    /// <summary>null — поля lineHints нет; подсказки без lineId или без текста выпадают.</summary>
    public static IReadOnlyList<PhoneLineHint>? LineHints(JsonElement o) {
        // Returns null when lineHints is missing or not an array; an array gives a list, possibly
        // empty.
        if (o.Prop("lineHints") is not { ValueKind: JsonValueKind.Array }) return null;
        // lineId must be a non-empty string. The hint is read directly, so an empty hint string is
        // kept, while numbers are rejected.
        return o.Objects("lineHints")
            .Select(h => (LineId: h.Prop("lineId") is { ValueKind: JsonValueKind.String } l ? l.GetString() : null,
                Hint: h.Prop("greetingHint") is { ValueKind: JsonValueKind.String } g ? g.GetString() : null))
            .Where(h => h.LineId is { Length: > 0 } && h.Hint is not null)
            .Select(h => new PhoneLineHint(h.LineId!, h.Hint!))
            .ToList();
    }

    /// <summary>Сторона звонка: объект или непустая строка-номер.</summary>
    public static PhonePbxParty? Party(JsonElement? v) => v switch {
        { ValueKind: JsonValueKind.Object } p =>
            new PhonePbxParty(p.Str("kind") ?? "", p.Str("number"), p.Str("name"), p.Str("extension")),
        { ValueKind: JsonValueKind.String } s when s.GetString() is { Length: > 0 } n =>
            new PhonePbxParty("", n, null, null),
        _ => null
    };

    /// <summary>
    /// Builds one call-log row. Parties, trace steps, line and rec are parsed by the helpers.
    /// </summary>
    public static PhonePbxLogEntry PbxLogEntry(JsonElement o) {
        // hidden true gives a placeholder colleague with an empty extension and the hidden flag
        // set. Otherwise an extension is required, and name defaults to it.
        var colleague = o.Obj("answeredByColleague") is { } abc
            ? abc.Bool("hidden") == true ? new PhonePbxColleague("", "", true)
                : abc.Str("extension") is { } ce ? new PhonePbxColleague(ce, abc.Str("name") ?? ce, false) : null
            : null;
        // The trunk shows its name, or its id when the name is missing.
        var trunk = o.Obj("trunk") is { } tr ? tr.Str("name") ?? tr.Str("id") : null;
        var line = o.Obj("line");
        // The id comes from callId, or from id when callId is missing. from and to default to an
        // empty party. Steps come from trace when trace is an array, and from steps otherwise.
        // Line id and number go through CallLine, and rec goes through PaRecLocal.Parse.
        return new PhonePbxLogEntry(
            o.Str("callId") ?? o.Str("id") ?? "", o.TimeMs("startedAt"),
            o.Str("direction") ?? "", o.Str("status") ?? "",
            Party(o.Prop("from")) ?? new PhonePbxParty("", null, null, null),
            Party(o.Prop("to")) ?? new PhonePbxParty("", null, null, null),
            o.TimeMs("answeredAt"), o.TimeMs("endedAt"), o.Str("peerNumber"), o.Str("peerName"),
            Party(o.Prop("answeredBy")), Party(o.Prop("transferredTo")), o.Str("lineLabel"),
            o.Int("ringSec") ?? 0, o.Int("talkSec") ?? 0, o.Int("durationSec") ?? 0, o.Str("hangupBy"),
            o.Bool("recorded") ?? false, o.Str("recId"), o.Str("special"), o.Strings("myRoles"), colleague,
            o.Str("callRef"), o.Str("endReason"),
            o.Objects(o.Prop("trace") is { ValueKind: JsonValueKind.Array } ? "trace" : "steps").Select(TraceStep).ToList(),
            Party(o.Prop("transferredBy")), o.Str("transferOf"), trunk,
            o.Bool("incomplete") ?? false, o.Bool("traceOmitted") ?? false, o.Str("ownTranscripts"), o.Str("myResult"),
            CallLine.ParseId(line?.Str("id")), CallLine.ParseNumber(line?.Str("number")), o.Str("ref"),
            VelreVan.Calllog.PaRecLocal.Parse(o.Prop("rec")));
    }

    /// <summary>
    /// Items use PbxLogEntry. noExtension and atCap default to false, and extensions stays null
    /// when not an array.
    /// </summary>
    public static PhonePbxLogPage PbxLogPage(JsonElement o) => new(
        o.Objects("items").Select(PbxLogEntry).ToList(), o.Str("nextBefore"), o.Str("scope"),
        o.Strings("extensions"), o.Bool("noExtension") ?? false, o.Bool("atCap") ?? false, o.TimeMs("at"));

    /// <summary>
    /// Builds the caller card from many optional blocks. Tasks, notes and deals need an id, and
    /// candidates need a name.
    /// </summary>
    public static PhoneCallerCard CallerCard(JsonElement o) {
        var counterparty = o.Obj("counterparty");
        // book counts only when it has a name or a description; otherwise it stays null.
        var book = o.Obj("book");
        var chips = o.Obj("chips");
        // An order's time prefers atMs and falls back to at through TimeMs. The open-callback
        // count is nested under callbacks. limited and partial default to false.
        return new PhoneCallerCard(
            counterparty is { } cpty
                ? new PhoneCounterparty(cpty.Str("id") ?? "", cpty.Str("name") ?? "", cpty.Str("kind"), cpty.Strings("tags"))
                : null,
            o.Int("matches"),
            o.Objects("visits").Select(v => new PhoneCallerVisit(v.Str("id") ?? "", v.Str("at"), v.Str("status"),
                v.Long("createdAtMs"), v.Int("partySize"))).ToList(),
            o.Objects("orders").Select(v => new PhoneCallerOrder(v.Str("id") ?? "", v.Long("atMs") ?? v.TimeMs("at"),
                v.Double("total"), v.Str("number"), v.Str("status"))).ToList(),
            o.Obj("callbacks")?.Int("open"), o.Int("lastCalls"), o.TimeMs("lastCallAt"),
            o.Bool("limited") ?? false, o.Bool("partial") ?? false,
            o.Objects("recentCalls").Select(r => new PhoneCallerRecentCall(r.Str("id"), r.TimeMs("at"),
                r.Str("direction"), r.Str("status"), r.Int("durationSec"), r.Str("who"))).ToList(),
            o.Objects("tasks").Where(t => t.Str("id") is not null).Select(t => new PhoneCallerTask(t.Str("id")!,
                t.Str("text") ?? "", t.Str("dueDate"), t.Str("dueTime"), t.Str("assigneeName"),
                t.Str("callbackCaseId"))).ToList(),
            o.Objects("notes").Where(n => n.Str("id") is not null).Select(n => new PhoneCallerNote(n.Str("id")!,
                n.Str("type"), n.Str("text"), n.TimeMs("createdAt"), n.Str("outcome"), n.Str("wrapLabel"),
                n.Str("wrapNote"), n.Str("authorName"))).ToList(),
            o.Objects("deals").Where(d => d.Str("id") is not null).Select(d => new PhoneCallerDeal(d.Str("id")!,
                d.Str("title") ?? "", d.Str("stage"))).ToList(),
            o.Objects("candidates").Where(c => c.Str("name") is not null).Select(c => new PhoneCallerCandidate(
                c.Str("id"), c.Str("name")!)).ToList(),
            o.Int("openTasks"), o.Int("openDeals"),
            o.Obj("headline") is { } hl ? CallerHeadline(hl) : null,
            book is { } bk && (bk.Str("name") is not null || bk.Str("description") is not null)
                ? new PhoneCallerBook(bk.Str("name"), bk.Str("description")) : null,
            o.Str("nameSource"),
            chips is { } ch
                ? new PhoneCallerChips(ch.Int("openTasks"), ch.Int("orders"), ch.Int("visits"), ch.Int("openDeals"))
                : null,
            o.Obj("balance") is { } bal ? CallerBalance(bal) : null);
    }

    /// <summary>
    /// Reads the debt, overdue amount and currency. Each field is checked for its JSON type.
    /// </summary>
    public static PhoneCallerBalance CallerBalance(JsonElement b) {
        // Only finite JSON numbers count; a numeric string gives null.
        double? N(string key) => b.Prop(key) is { ValueKind: JsonValueKind.Number } j
            && j.TryGetDouble(out var n) && double.IsFinite(n) ? n : null;
        var debt = N("debt");
        var overdue = N("overdue");
        // currency is read directly, so an empty string is kept as is.
        var currency = b.Prop("currency") is { ValueKind: JsonValueKind.String } c ? c.GetString() : null;
        // Only the JSON literals map to a value; anything else gives null.
        bool? other = b.Prop("otherCurrencies") switch {
            { ValueKind: JsonValueKind.True } => true,
            { ValueKind: JsonValueKind.False } => false,
            _ => null
        };
        return new PhoneCallerBalance(debt, overdue, currency, other);
    }

    /// <summary>Заголовок карточки: без непустого kind → null; params — только типизированные значения.</summary>
    public static PhoneCallerHeadline? CallerHeadline(JsonElement h) {
        // kind must be a non-empty JSON string. A number or an empty kind gives null.
        if (h.ValueKind != JsonValueKind.Object
            || h.Prop("kind") is not { ValueKind: JsonValueKind.String } k || k.GetString() is not { Length: > 0 } kind)
            return null;
        // A headline without params is kept, with null params.
        if (h.Obj("params") is not { } p) return new PhoneCallerHeadline(kind, null);
        // Each accessor accepts only its own JSON type, so "count":"3" gives null for count.
        string? S(string key) => p.Prop(key) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
        double? N(string key) => p.Prop(key) is { ValueKind: JsonValueKind.Number } v
            && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;
        bool? B(string key) => p.Prop(key) switch {
            { ValueKind: JsonValueKind.True } => true,
            { ValueKind: JsonValueKind.False } => false,
            _ => null
        };
        return new PhoneCallerHeadline(kind, new PhoneHeadlineParams(
            N("minutesAgo"), B("byMe"), S("byName"), N("count"), S("since"), B("assignedToMe"), S("assigneeName"),
            N("calls"), N("missed"), N("minutes"), S("type"), S("day"), S("time"), N("partySize"), S("number"),
            N("daysAgo"), S("who"), S("note"), S("label"), S("title"), S("dueAt"), B("overdue")));
    }

    /// <summary>
    /// Builds the staff profile. Blank entries are stripped from both location lists.
    /// </summary>
    public static PhoneStaffMe StaffMe(JsonElement o) {
        var roleDoc = o.Obj("roleDoc");
        // Blank scope entries are removed, and an empty result becomes null below.
        var scope = roleDoc?.Strings("locationScope")?.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        // isEmployee defaults to false, and ownerId, sub and role to empty strings. locationIds is
        // de-duplicated and defaults to an empty list. sections passes through as read.
        return new PhoneStaffMe(o.Bool("isEmployee") ?? false, o.Str("ownerId") ?? "", o.Str("sub") ?? "",
            o.Str("role") ?? "", o.Str("name"), o.Str("locationId"),
            scope is { Count: > 0 } ? scope : null,
            o.Strings("locationIds")?.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList() ?? new List<string>(),
            o.Str("roleId"), roleDoc?.Strings("sections"));
    }

    /// <summary>Свойство объекта; null-значение считается отсутствующим.</summary>
    internal static JsonElement? Prop(this JsonElement o, string key) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null
            ? v : null;

    /// <summary>
    /// Keeps the value only when it is an object.
    /// </summary>
    internal static JsonElement? Obj(this JsonElement o, string key) =>
        o.Prop(key) is { ValueKind: JsonValueKind.Object } v ? v : null;

    /// <summary>Непустая строка; число — его исходным текстом.</summary>
    internal static string? Str(this JsonElement o, string key) => o.Prop(key) switch {
        { ValueKind: JsonValueKind.String } s => s.GetString() is { Length: > 0 } v ? v : null,
        { ValueKind: JsonValueKind.Number } n => n.GetRawText(),
        _ => null
    };

    /// <summary>
    /// Only the JSON literals true and false count, so the string "true" gives null.
    /// </summary>
    internal static bool? Bool(this JsonElement o, string key) => o.Prop(key) switch {
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.False } => false,
        _ => null
    };

    /// <summary>
    /// Accepts JSON numbers and integer strings; any other kind gives null.
    /// </summary>
    internal static long? Long(this JsonElement o, string key) {
        if (o.Prop(key) is not { } v) return null;
        if (v.ValueKind == JsonValueKind.Number) {
            // An exact Int64 is returned as is.
            if (v.TryGetInt64(out var l)) return l;
            // A fraction is truncated toward zero, so 1.9 gives 1 and -1.9 gives -1. NaN and
            // infinities give null.
            if (v.TryGetDouble(out var d) && double.IsFinite(d)) return (long)d;
        } else if (v.ValueKind == JsonValueKind.String
            && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)) {
            // Integer strings such as "42" or "-7" are parsed with the invariant culture. "4.2" is
            // rejected.
            return s;
        }
        return null;
    }

    /// <summary>
    /// Narrows Long, so integer strings and truncated fractions also count. 3000000000 is out of
    /// range and gives null.
    /// </summary>
    internal static int? Int(this JsonElement o, string key) =>
        o.Long(key) is { } l and >= int.MinValue and <= int.MaxValue ? (int)l : null;

    /// <summary>
    /// Only JSON numbers count here. Unlike Long, numeric strings give null.
    /// </summary>
    internal static double? Double(this JsonElement o, string key) =>
        o.Prop(key) is { ValueKind: JsonValueKind.Number } v && v.TryGetDouble(out var d) ? d : null;

    /// <summary>Число ms, строка с числом ms или ISO-строка (без зоны — UTC).</summary>
    internal static long? TimeMs(this JsonElement o, string key) {
        // A missing or null value gives null.
        if (o.Prop(key) is not { } v) return null;
        // Numbers reuse Long, so 1.5 gives 1.
        if (v.ValueKind == JsonValueKind.Number) return o.Long(key);
        if (v.ValueKind == JsonValueKind.String) {
            // A digit string is read as milliseconds before any date parsing is tried.
            if (long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)) return ms;
            // Any other string is parsed as a date with the invariant culture. AssumeUniversal
            // treats a value without an offset as UTC.
            if (DateTimeOffset.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto))
                return dto.ToUnixTimeMilliseconds();
        }
        // Booleans, objects, arrays and unparsable strings give null.
        return null;
    }

    /// <summary>
    /// A non-array gives an empty list, never null, and items that are not objects are skipped.
    /// ToList builds the result at once.
    /// </summary>
    internal static IEnumerable<JsonElement> Objects(this JsonElement o, string key) =>
        o.Prop(key) is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList()
            : new List<JsonElement>();

    /// <summary>
    /// Unlike Objects, a non-array gives null, so callers can tell absent from empty. Non-string
    /// items are skipped.
    /// </summary>
    internal static IReadOnlyList<string>? Strings(this JsonElement o, string key) =>
        o.Prop(key) is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
            : null;

    /// <summary>
    /// Requires an object with both contactId and name.
    /// </summary>
    public static PhoneNumberBook? NumberBook(JsonElement? o) {
        if (o is not { ValueKind: JsonValueKind.Object } b || b.Str("contactId") is not { } id
            || b.Str("name") is not { } name)
            return null;
        // phones is at least 1, so 0 or a missing count gives 1. updatedAt goes through TimeMs.
        return new PhoneNumberBook(id, name, b.Str("description"), b.Str("company"), b.Str("group"),
            Math.Max(1, b.Int("phones") ?? 1), b.TimeMs("updatedAt"), b.Obj("updatedBy")?.Str("name"));
    }

    /// <summary>
    /// Requires a name. src defaults to "book".
    /// </summary>
    public static PhoneShownName? ShownName(JsonElement? o) =>
        o is { ValueKind: JsonValueKind.Object } s && s.Str("name") is { } name
            ? new PhoneShownName(name, s.Str("src") ?? "book") : null;

    /// <summary>
    /// Items use PbxLogEntry. A missing history gives a page with null items and every flag false.
    /// </summary>
    public static PhoneNumberHistory NumberHistory(JsonElement? o) => o is { ValueKind: JsonValueKind.Object } h
        ? new PhoneNumberHistory(h.Objects("items").Select(PbxLogEntry).ToList(), h.Str("nextBefore"), h.Str("scope"),
            h.Bool("atCap") ?? false, h.TimeMs("at"), h.Bool("recordedPartial") ?? false)
        : new PhoneNumberHistory(null, null, null, false, null, false);

    /// <summary>
    /// Each block parses only when present. editable and partial default to false, and each CRM
    /// capability to false.
    /// </summary>
    public static PhoneNumberCard NumberCard(JsonElement o) => new(
        NumberBook(o.Obj("book")), ShownName(o.Obj("shownName")), o.Bool("editable") ?? false,
        o.Obj("caller") is { } c ? CallerCard(c) : null, NumberHistory(o.Obj("history")),
        o.Bool("partial") ?? false,
        o.Obj("crm") is { } crm
            ? new PhoneCrmCaps(crm.Bool("create") ?? false, crm.Bool("link") ?? false, crm.Bool("kinds") ?? false)
            : null);

    public static PhoneCrmSearch CrmSearch(JsonElement o) {
        // Hits need an id. name defaults to empty, kind to "person", roles to an empty list and
        // linked to false.
        var hits = o.Objects("items").Where(h => h.Str("id") is not null)
            .Select(h => new PhoneCrmHit(h.Str("id")!, h.Str("name") ?? "", h.Str("kind") ?? "person",
                h.Strings("roles") ?? Array.Empty<string>(), h.Bool("linked") ?? false)).ToList();
        // total defaults to the number of parsed hits.
        return new PhoneCrmSearch(hits, o.Int("total") ?? hits.Count);
    }

    /// <summary>
    /// op defaults to "update". book and shownName stay null when their objects are missing or
    /// invalid.
    /// </summary>
    public static PhoneNumberSaveResult NumberSave(JsonElement o) => new(
        o.Str("op") ?? "update", NumberBook(o.Obj("book")), ShownName(o.Obj("shownName")));

    /// <summary>
    /// A ring key is 8 to 40 ASCII letters or digits, matched by a source-generated regex.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9]{8,40}$")]
    private static partial Regex RingKeyRegex();

    /// <summary>
    /// null is rejected before matching.
    /// </summary>
    public static bool IsRingKey(string? s) => s is not null && RingKeyRegex().IsMatch(s);

    /// <summary>null — поля ringing нет; блоки без валидного key выпадают.</summary>
    public static IReadOnlyList<PhoneRingingBlock>? RingingBlocks(JsonElement o) {
        // A missing or non-array ringing field gives null, which differs from an empty list.
        if (o.Prop("ringing") is not { ValueKind: JsonValueKind.Array } arr) return null;
        var list = new List<PhoneRingingBlock>();
        foreach (var g in arr.EnumerateArray()) {
            // A block needs an object with a valid ring key; every other block is skipped.
            if (g.ValueKind != JsonValueKind.Object || g.Str("key") is not { } key || !IsRingKey(key)) continue;
            // The group needs an extension. name defaults to that extension and queue to false.
            var group = g.Obj("group") is { } gr && gr.Str("extension") is { } gext
                ? new PhoneRingGroup(gext, gr.Str("name") ?? gext, gr.Bool("queue") ?? false) : null;
            // Ringing extensions are trimmed, blanks are dropped, and duplicates are removed
            // ordinally, so [" 101","101",""] gives ["101"].
            var ringing = g.Prop("ringing") is { ValueKind: JsonValueKind.Array } ra
                ? ra.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()?.Trim() ?? "").Where(s => s.Length > 0)
                    .Distinct(StringComparer.Ordinal).ToList()
                : new List<string>();
            // familiar needs a phase. The candidate and deadline stay null when missing.
            var familiar = g.Obj("familiar") is { } fam && fam.Str("phase") is { } phase
                ? new PhoneRingFamiliar(phase, fam.Str("candidateExtension"), fam.Str("deadlineAt")) : null;
            // The answered flag is true when answered is true or answeredBy is present. waitSec
            // and queueWaitSec keep values of 0 or more, and queuePosition only positive ones.
            // transferredBy passes through XferExtension.
            list.Add(new PhoneRingingBlock(key, group, g.Str("startedAt"), ringing,
                g.Str("answeredBy"), g.Str("answeredAt"),
                (g.Bool("answered") ?? false) || g.Str("answeredBy") is not null,
                g.Obj("plan") is { } plan ? RingingPlan(plan) : null,
                g.Int("waitSec") is { } ws and >= 0 ? ws : null,
                g.Int("queuePosition") is { } qp and > 0 ? qp : null,
                g.Int("queueWaitSec") is { } qw and >= 0 ? qw : null,
                g.Str("handedTo"), g.Str("handedAt"), familiar,
                XferExtension(g.Str("transferredBy")),
                g.Obj("transferNote") is { } tn ? TransferNote(tn) : null));
        }
        return list;
    }

    /// <summary>План обзвона: без kind или без строк → null; повторные extension и
    /// некорректные интервалы отбрасываются.</summary>
    public static PhoneRingingPlan? RingingPlan(JsonElement p) {
        // A plan without a kind gives null.
        if (p.Str("kind") is not { } kind) return null;
        var rows = new List<PhoneRingingPlanRow>();
        // An ordinal set keeps the first row for each extension and skips later repeats.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in p.Objects("rows")) {
            if (row.Str("extension") is not { } ext || !seen.Add(ext)) continue;
            var runs = new List<PhoneRingingRun>();
            // Each run is a two-element array of ints. Arrays of any other length are skipped.
            if (row.Prop("runs") is { ValueKind: JsonValueKind.Array } ra)
                foreach (var run in ra.EnumerateArray())
                    if (run.ValueKind == JsonValueKind.Array && run.GetArrayLength() == 2) {
                        // IntAt returns -1 for a non-integer, so a bad from fails the from >= 0
                        // test.
                        var from = IntAt(run, 0);
                        var to = IntAt(run, 1);
                        // [[0,10],[5,5],[-1,3],["a",4]] keeps only [0,10]: 5,5 is empty, -1 is
                        // negative, and "a" reads as -1.
                        if (from >= 0 && to > from) runs.Add(new PhoneRingingRun(from, to));
                    }
            // Rows keep an empty runs list when nothing valid remains. state defaults to
            // "pending".
            rows.Add(new PhoneRingingPlanRow(ext, runs, row.Str("state") ?? "pending", row.Str("skipReason")));
        }
        // A plan whose rows were all skipped gives null.
        if (rows.Count == 0) return null;
        var fb = p.Obj("fallback");
        // slotSec and totalSec must be positive, atSec non-negative, and shiftSec is clamped at 0.
        // The fallback needs both kind and atSec.
        return new PhoneRingingPlan(kind,
            p.Int("slotSec") is { } slot and > 0 ? slot : null,
            p.Int("totalSec") is { } total and > 0 ? total : null,
            p.Str("startedAt"), Math.Max(0, p.Int("shiftSec") ?? 0),
            p.Int("atSec") is { } at and >= 0 ? at : null,
            rows,
            fb is { } f && f.Str("kind") is { } fk && f.Int("atSec") is { } fat
                ? new PhoneRingingPlanFallback(fk, fat, f.Str("extension")) : null);
    }

    /// <summary>
    /// Returns null when myCalls is missing; calls with a bad key are dropped.
    /// </summary>
    public static IReadOnlyList<PhoneMyCall>? MyCalls(JsonElement o) =>
        o.Prop("myCalls") is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Select(MyCall).OfType<PhoneMyCall>().ToList() : null;

    public static PhoneMyCall? MyCall(JsonElement c) {
        // A call needs an object with a valid ring key.
        if (c.ValueKind != JsonValueKind.Object || c.Str("key") is not { } key || !IsRingKey(key)) return null;
        // The stage must be one of PhoneMySecretary.Stages. canReturn counts only when the stage
        // is "connected", and the summary goes through IncomingCaller.SecretarySummary.
        var secretary = c.Obj("secretary") is { } sec && sec.Str("stage") is { } stage
            && PhoneMySecretary.Stages.Contains(stage)
            ? new PhoneMySecretary(stage, stage == "connected" && (sec.Bool("canReturn") ?? false),
                IncomingCaller.SecretarySummary(sec.Str("summary")))
            : null;
        // transferredBy may be an object holding an extension or a plain string; both pass through
        // XferExtension below.
        var transferredBy = c.Obj("transferredBy") is { } tb ? tb.Str("extension") : c.Str("transferredBy");
        // state defaults to "talking" and recording to false.
        return new PhoneMyCall(key, c.Str("state") ?? "talking", c.Str("since"), c.Str("direction"),
            c.Bool("recording") ?? false, secretary, XferExtension(transferredBy),
            c.Obj("transferNote") is { } tn ? TransferNote(tn) : null);
    }

    public static PhonePbxMine? PbxMine(JsonElement o) {
        // A non-object gives null.
        if (o.ValueKind != JsonValueKind.Object) return null;
        // omitted true gives an empty call list with the omitted flag set, and no line hints.
        if (o.Bool("omitted") ?? false) return new PhonePbxMine(Array.Empty<PhoneMyCall>(), null, true);
        // A missing myCalls gives an empty list here rather than null, unlike MyCalls.
        var calls = o.Prop("myCalls") is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Select(MyCall).OfType<PhoneMyCall>().ToList() : new List<PhoneMyCall>();
        // Line hints use LineHints and may be null.
        return new PhonePbxMine(calls, LineHints(o), false);
    }

    /// <summary>Внутренний номер: 1..16 ASCII-букв/цифр после обрезки пробелов.</summary>
    public static string? XferExtension(string? raw) =>
        raw?.Trim() is { Length: > 0 and <= 16 } t && t.All(char.IsAsciiLetterOrDigit) ? t : null;

    /// <summary>
    /// Keeps the note only if it has a code or a text.
    /// </summary>
    public static PhoneTransferNote? TransferNote(JsonElement n) {
        // Strings are read directly, so an empty code or text counts as present.
        string? S(string k) => n.Prop(k) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
        var note = new PhoneTransferNote(S("code"), S("text"), S("by"), S("at"));
        // A note with only by and at gives null.
        return note.Code is not null || note.Text is not null ? note : null;
    }

    /// <summary>Тело пуша о звонящих (v=1); иначе или при битом JSON → null.</summary>
    public static PhonePbxRinging? PbxRinging(string body) {
        // Only a JsonException is caught, and it gives null.
        try {
            // The document is disposed on return, and the result is built from values read
            // beforehand.
            using var doc = JsonDocument.Parse(body);
            var o = doc.RootElement;
            // The body needs an object with v equal to 1, a loc, and a ringing array. The array
            // may be empty but must be present.
            if (o.ValueKind != JsonValueKind.Object || o.Int("v") != 1 || o.Str("loc") is not { } loc
                || RingingBlocks(o) is not { } blocks)
                return null;
            // rev is read with Long and at with TimeMs. The remaining fields take fixed defaults.
            return new PhonePbxRinging(loc, o.Long("rev"), o.TimeMs("at"), blocks, AnsweredByDisplay(o), null, false, null);
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>
    /// Keeps the value only if it is one of PhoneAnsweredByDisplay.All; anything else gives null.
    /// </summary>
    public static string? AnsweredByDisplay(JsonElement o) =>
        o.Str("answeredByDisplay") is { } a && PhoneAnsweredByDisplay.All.Contains(a) ? a : null;

    /// <summary>
    /// Returns -1 when the element at i is not an Int32 number. Callers check the array length
    /// first.
    /// </summary>
    private static int IntAt(JsonElement arr, int i) =>
        arr[i] is { ValueKind: JsonValueKind.Number } e && e.TryGetInt32(out var v) ? v : -1;
}
