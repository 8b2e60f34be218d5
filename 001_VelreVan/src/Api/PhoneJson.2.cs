/*
 * Converts JSON payloads from the phone, recording, board, device and directory endpoints into
 * typed result records, and turns schedule and plan records back into JsonObject request bodies.
 * Most readers go through the extension helpers at the end (Prop, Obj, Str, Bool, Long, Int,
 * Double, TimeMs, Objects, Strings), which return null or an empty sequence instead of throwing on
 * a missing, null or wrongly typed property. List readers map each element through a lambda that
 * returns null when a required key is missing, then filter with OfType, so one bad element is
 * dropped while its neighbours survive. Nested sections are parsed by calling sibling readers such
 * as RecordPolicy, BoardSnapshot, PbxLogEntry and RingingBlocks. The class keeps no state; only
 * PbxRinging parses raw text and owns its own JsonDocument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using VelreVan.Api;

namespace VelreVan.Api;

/// <summary>
/// Разбор ответов и сбор тел запросов на <c>System.Text.Json</c>. Тела запросов собирает
/// <see cref="JsonObject"/>-билдер без строковой интерполяции значений.
/// Разбор здесь терпимый: неизвестные поля, отсутствующие секции и перепутанные типы не роняют ответ
/// целиком; элемент без обязательного поля (например <c>id</c> или <c>via</c>) пропускается.
/// </summary>
public static partial class PhoneJson
{
    /// <summary>Ответ проверки линии: <c>commandId</c>, <c>extension</c>, <c>ringPlan</c>.</summary>
    public static PhoneLinecheck Linecheck(JsonElement o)
    {
        // Str turns an empty string into null and a JSON number into its raw text, so a numeric
        // commandId such as 42 arrives as the string "42" rather than being lost.
        var cmd = o.Str("commandId");
        var ext = o.Str("extension");
        // A missing included flag counts as true, while group and direct stay null when absent or
        // not a JSON boolean; a missing ringPlan object yields a null plan, not a plan filled with
        // defaults.
        var plan = o.Obj("ringPlan") is { } rp
            ? new PhoneRingPlan(rp.Bool("included") ?? true, rp.Bool("group"), rp.Bool("direct"))
            : null;
        return new PhoneLinecheck(cmd, ext, plan);
    }

    /// <summary>
    /// Разбор <see cref="PhonePaRequest"/> из объекта <c>pa</c>. Нет объекта <c>pa</c> или его <c>state</c> — <c>null</c>.
    /// Элементы операций без <c>id</c> пропускаются; без собственного <c>state</c> операция берёт общий.
    /// </summary>
    public static PhonePaRequest PaRequest(JsonElement o)
    {
        // The shared state is required because every operation without its own state inherits it;
        // if either the pa object or its state is missing, nothing is returned at all.
        if (o.ValueKind != JsonValueKind.Object || o.Obj("pa") is not { } pa
            || pa.Str("state") is not { } state)
            return null;
        // Elements without id map to null and are removed by OfType below. Example: operations
        // [{"id":"a"},{"op":"x"}] with pa.state "s" gives one operation "a" with op "self.set",
        // state "s" and delivered false, because only a literal true sets delivered.
        var ops = pa.Objects("operations")
            .Select(x =>
            {
                var id = x.Str("id");
                return id == null ? null! : new PhonePaOperation(
                    id,
                    x.Str("op") ?? "self.set",
                    x.Str("field"),
                    x.Str("state") ?? state,
                    x.Bool("delivered") == true,
                    x.Str("rev"),
                    x.Str("code"),
                    x.Str("currentRev"));
            })
            .OfType<PhonePaOperation>().ToList();
        // requestId may be null, and the list is empty when operations is missing, not an array,
        // or has no element with an id.
        return new PhonePaRequest(pa.Str("requestId"), state, ops);
    }

    /// <summary>
    /// Ответ линии GET /phone/my-lines. Битое <c>lines</c> и элемент без <c>via</c> — линии нет, отсутствие
    /// <c>defaultVia</c> — default unset.
    /// </summary>
    public static PhoneMyLines MyLines(JsonElement o)
    {
        // A line needs via. kind falls back to the text before the first colon of via, label to
        // number and then to the text after that colon. Example: via "sip:101" with no kind, label
        // or number gives kind "sip" and label "101"; via "abc" without a colon gives "abc" for
        // both.
        var lines = o.Objects("lines").Select(l =>
        {
            if (l.Str("via") is not { } via) return null!;
            var number = l.Str("number");
            var kind = l.Str("kind") ?? Before(via, ':');
            var label = l.Str("label") ?? number ?? After(via, ':');
            // isDefault is false when absent, inboundOnly only on a literal true; the last
            // argument stays null for ordinary lines, while trunks below fill it with their via
            // list.
            return new PhoneLine(via, kind, label, number, l.Bool("isDefault") ?? false,
                l.Bool("inboundOnly") == true, null);
        }).OfType<PhoneLine>().ToList();
        var defaultVia = o.Str("defaultVia");
        var defaultSource = o.Str("defaultSource");
        // Each of these flags is true only for a JSON true; an absent key, null or the string
        // "true" all read as false.
        var spoken = o.Bool("choice") == true;
        var choicePending = o.Bool("choicePending") == true;
        var canChangeDefault = o.Bool("canChangeDefault") == true;
        var conference = o.Bool("conference") == true;
        // A park object with no usable slots value gets zero slots; no park object at all gives a
        // null park.
        var park = o.Obj("park") is { } pk
            ? new PhonePark(pk.Bool("enabled") == true, pk.Int("slots") ?? 0)
            : null;
        // This value is read from the key inboundOnlyPending, so renaming the variable does not
        // change the wire key.
        var confirmDirectTransfer = o.Bool("inboundOnlyPending") == true;
        // Trunks always get kind "trunk" and inboundOnly false. Empty strings are dropped from
        // vias, and when nothing is left, or vias is missing, the list falls back to the trunk's
        // own via: {"via":"t:1","vias":["",""]} gives vias ["t:1"].
        var trunks = o.Objects("trunks").Select(t =>
        {
            if (t.Str("via") is not { } via) return null!;
            var vias = t.Strings("vias")?.Where(v => v.Length > 0).ToList();
            return new PhoneLine(via, "trunk", t.Str("label") ?? t.Str("number") ?? After(via, ':'),
                t.Str("number"), t.Bool("isDefault") ?? false, false,
                vias is { Count: > 0 } ? vias : [via]);
        }).OfType<PhoneLine>().ToList();
        // enabled defaults to true when absent, unlike the flags above that default to false.
        return new PhoneMyLines(o.Str("extension"), o.Bool("enabled") ?? true, lines, defaultVia, defaultSource,
            spoken, choicePending, canChangeDefault, conference, park, confirmDirectTransfer, trunks);
    }

    /// <summary>Закон страны для записи разговора (поле <c>law</c>).</summary>
    public static PhoneRecordLaw RecordLaw(JsonElement o) => new(
        o.Str("country") ?? "",
        o.Str("verdict") ?? "",
        o.Str("weakestStatus") ?? "",
        o.Str("asOf"),
        o.Bool("known") ?? true);

    /// <summary>
    /// Вердикт записи. Нет <c>available</c> — запись недоступна; нет <c>law</c> — закон неизвестен.
    /// </summary>
    public static PhoneRecordPolicy RecordPolicy(JsonElement o) => new(
        o.Bool("available") ?? false,
        o.Str("reason"),
        o.Str("notice") ?? "screen",
        o.Str("noticeMinimum") ?? "",
        o.Int("beepSec") ?? 0,
        o.Int("consentSec") ?? 0,
        o.Obj("law") is { } law ? RecordLaw(law) : null,
        o.Str("pointCountry"),
        o.Str("peerCountry"));

    /// <summary>
    /// Состояние записи по требованию (<c>onDemand</c>). Без <c>state</c> — <c>null</c>.
    /// </summary>
    public static PhoneOnDemandRecording OnDemandRecording(JsonElement o) =>
        o.Str("state") is not { } state ? null : new PhoneOnDemandRecording(
            state, o.TimeMs("since"), o.Str("notice"), o.Str("by"), o.Int("sec"), o.Str("error"));

    /// <summary>
    /// Ответ GET /phone/my-record. <c>command</c> без <c>id</c> — исхода нет; звонок без <c>callId</c> пропускается.
    /// </summary>
    public static PhoneMyRecord MyRecord(JsonElement o)
    {
        // An outcome exists only when command is an object and carries an id; its state becomes an
        // empty string when missing.
        var command = o.Obj("command") is { } c && c.Str("id") is { } cid
            ? new PhoneRecordCommandOutcome(cid, c.Str("state") ?? "", c.Str("error"))
            : null;
        // The top-level policy and each call's own policy below go through the same RecordPolicy
        // reader, so the same defaults apply to both.
        var policy = o.Obj("policy") is { } p ? RecordPolicy(p) : null;
        // Calls without callId are dropped. The peer fields use null propagation, so a missing
        // peer object leaves number, name and extension null instead of failing the call.
        var calls = o.Objects("calls").Select(c =>
        {
            if (c.Str("callId") is not { } id) return null!;
            var peer = c.Obj("peer");
            return new PhoneRecordCall(
                id,
                c.Str("direction") ?? "",
                c.TimeMs("startedAt"),
                peer?.Str("number"),
                peer?.Str("name"),
                peer?.Str("extension"),
                c.Bool("pointRecording") == true,
                c.Obj("onDemand") is { } od ? OnDemandRecording(od) : null,
                c.Obj("policy") is { } lp ? RecordPolicy(lp) : null)
            {
                // These init properties are assigned after the constructor; ringGroup is looked up
                // twice, and either value is null when the object or the field is missing.
                LineLabel = c.Str("lineLabel"),
                LineId = VelreVan.Calls.CallLine.ParseId(c.Str("lineId")),
                RingGroupExtension = c.Obj("ringGroup")?.Str("extension"),
                RingGroupName = c.Obj("ringGroup")?.Str("name"),
            };
        }).OfType<PhoneRecordCall>().ToList();
        // command and policy may be null independently; calls is empty when the array is missing.
        return new PhoneMyRecord(command, policy, calls);
    }

    /// <summary>Команда записи: <c>{callId, commandId[, notice]}</c>.</summary>
    public static PhoneRecordCommand RecordCommand(JsonElement o) =>
        new(o.Str("callId"), o.Str("commandId"), o.Str("notice"));

    /// <summary>Разбор представления <c>GET /location/:id/click-to-call</c>.</summary>
    public static PhoneClickLines ClickLines(JsonElement o)
    {
        // A line requires locationId; each of its myNumbers entries requires connectionId,
        // defaults kind to "external", and stores the result of Last4, or an empty string when the
        // text has no digits.
        var lines = o.Objects("lines").Select(l =>
        {
            if (l.Str("locationId") is not { } locationId) return null!;
            var numbers = l.Objects("myNumbers").Select(n =>
            {
                if (n.Str("connectionId") is not { } connectionId) return null!;
                return new PhoneMyNumber(connectionId, n.Str("kind") ?? "external",
                    Last4(n.Str("last4")) ?? "", n.Str("label"));
            }).OfType<PhoneMyNumber>().ToList();
            // The candidate tail is kept only when Last4 yields exactly four digits: "+7 900 12"
            // gives "0012" and is kept, while "12" gives "12" and becomes null. A missing connect
            // object gives a null offer.
            var connect = l.Obj("connect") is { } c
                ? new PhoneConnectOffer(
                    c.Bool("available") == true,
                    c.Str("reason"),
                    c.Obj("candidate")?.Str("last4") is { } last4 && Last4(last4) is { Length: 4 } tail
                        ? tail : null,
                    c.Bool("manual") == true,
                    c.Str("manualReason"),
                    c.Bool("lineChoice") == true)
                : null;
            // extension defaults to an empty string, and ready is false unless it is a literal
            // true.
            return new PhoneClickLine(
                locationId,
                l.Str("extension") ?? "",
                l.Bool("ready") == true,
                l.Str("reason"),
                numbers,
                connect);
        }).OfType<PhoneClickLine>().ToList();
        // Lines without locationId are already filtered out, so the list may be shorter than the
        // JSON array.
        return new PhoneClickLines(lines);
    }

    /// <summary>
    /// Ответ <c>POST /location/:id/click-to-call</c>. Отсутствующие <c>commandId</c> и <c>locationId</c> — пустые строки.
    /// </summary>
    public static PhoneClickStarted ClickStarted(JsonElement o) =>
        new(o.Str("commandId") ?? "", o.Str("locationId") ?? "", o.Bool("fast") == true,
            o.Str("number"), o.Str("target"), Last4(o.Str("myNumberLast4")),
            o.Bool("manual") == true);

    /// <summary>Снимок доставки клика.</summary>
    public static PhoneClickStatus ClickStatus(JsonElement o) =>
        new(o.Str("state") ?? "queued", o.Str("stage"), o.Str("reason"));

    /// <summary>Ответ отмены клика.</summary>
    public static PhoneClickCancel ClickCancel(JsonElement o) =>
        new(o.Bool("pending") == true, o.Str("stage"), o.Str("reason"));

    /// <summary>Последние 4 цифры строки (все цифры, если их меньше); цифр нет — <c>null</c>.</summary>
    private static string Last4(string raw)
    {
        // A null input passes straight through as null.
        if (raw is null) return null;
        // Only ASCII digits 0–9 are kept; spaces, plus signs, dashes and other Unicode digits are
        // dropped.
        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0) return null;
        // Example: "ab-123456" keeps "123456" and returns its last four characters, "3456"; "12"
        // is returned as "12"; "n/a" has no digits and gave null above.
        return digits.Length > 4 ? digits[^4..] : digits;
    }

    /// <summary>Часть до первого разделителя (всю строку, если разделителя нет).</summary>
    private static string Before(string s, char c)
    {
        // IndexOf finds the first occurrence, so later separators remain in the tail.
        var i = s.IndexOf(c);
        // Example: "a:b:c" gives "a"; a string without a colon is returned whole.
        return i < 0 ? s : s[..i];
    }

    /// <summary>Часть после первого разделителя (всю строку, если разделителя нет).</summary>
    private static string After(string s, char c)
    {
        // Uses the same first occurrence as Before, so the two helpers split at the same point.
        var i = s.IndexOf(c);
        // Example: "a:b:c" gives "b:c", "x:" gives an empty string, and "abc" without a colon is
        // returned whole.
        return i < 0 ? s : s[(i + 1)..];
    }

    /// <summary>Разбор шага трассы звонка.</summary>
    public static PhonePbxTraceStep TraceStep(JsonElement t) => new(
        t.Str("kind") ?? t.Str("type") ?? t.Str("event") ?? "",
        t.TimeMs("at"),
        t.Str("extension"),
        t.Str("name"),
        t.Str("result") ?? t.Str("status"),
        t.Str("detail"),
        t.Str("action"),
        t.Str("app"),
        t.Str("mode"),
        t.Str("ruleName") ?? t.Str("ruleId"),
        t.Str("queue"),
        t.Int("position"),
        t.Int("waitSec"),
        t.Int("timeoutSec"),
        [.. t.Objects("targets").Select(g => new PhonePbxTarget(
            g.Str("kind") ?? "", g.Str("extension"), g.Str("name"), g.Str("result"), g.Str("reason"),
            g.Bool("rang") == true, g.Int("ringSec"), g.Str("connectionKind")))],
        Party(t.Prop("by")),
        Party(t.Prop("to")));

    /// <summary>Разбор задачи распознавания (<c>recording.stt</c>): без <c>status</c> — <c>null</c>.</summary>
    public static PhoneSttJob SttJob(JsonElement o) => o.Str("status") is not { } status ? null : new PhoneSttJob(
        status, o.Str("jobId"), o.Str("engine"), o.Str("textId"), o.Str("error"),
        o.Long("startedAtMs") ?? 0L, o.Long("updatedAtMs") ?? 0L);

    /// <summary>Разбор детализации записи; расшифровки (<c>texts</c>: объект textId → запись) сортируются по textId.</summary>
    public static PhoneRecording Recording(JsonElement o)
    {
        // GetValueOrDefault turns a missing recording into a default JsonElement whose ValueKind
        // is Undefined, so isRec is false and every recording field below falls back to an empty
        // string, zero or null.
        var rec = o.Obj("recording").GetValueOrDefault();
        var isRec = rec.ValueKind == JsonValueKind.Object;
        // call stays null when recording is absent, so the call fields below use null propagation.
        var call = isRec ? rec.Obj("call") : null;
        var texts = new List<PhoneTextEntry>();
        // texts is an object keyed by id; values that are not objects are skipped, and textId
        // falls back to the property name when the entry has none.
        if (isRec && rec.Obj("texts") is { } t)
            foreach (var p in t.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Object)
                    texts.Add(new PhoneTextEntry(p.Value.Str("textId") ?? p.Name, p.Value.Str("kind") ?? "",
                        p.Value.Str("title"), p.Value.Str("lang"), p.Value.Str("status"), p.Value.Str("preview")));
        // Ordinal sorting compares character codes, so "t10" sorts before "t2"; the order does not
        // depend on culture.
        texts.Sort((a, b) => string.CompareOrdinal(a.TextId, b.TextId));
        // access is needed for shares and denies; for each, only the first element's scopes are
        // used, no elements gives null, and an element without a scopes array gives an empty list.
        var access = isRec ? rec.Obj("access") : null;
        // audioUrl, audioUrlExpiresInSec and ownTranscript come from the root o, not from
        // recording; the retention days are reported only when textsExpired is a positive integer.
        return new PhoneRecording(
            isRec ? rec.Str("recId") ?? "" : "",
            isRec ? rec.Str("name") ?? "" : "",
            isRec ? rec.Str("status") ?? "" : "",
            isRec ? rec.Str("locationId") : null,
            isRec ? rec.Long("createdAtMs") ?? 0 : 0,
            isRec ? rec.Int("durationSec") ?? 0 : 0,
            call?.Str("direction"),
            call?.Str("caller"),
            call?.Str("callee"),
            call?.Str("employeeExt"),
            call?.Str("employeeName"),
            texts,
            isRec ? rec.Str("primaryTranscriptId") : null,
            o.Str("audioUrl"),
            o.Int("audioUrlExpiresInSec"),
            isRec && rec.Obj("stt") is { } s ? SttJob(s) : null,
            isRec && rec.Obj("retention") is { } ret && ret.Int("textsExpired") is > 0 ? ret.Int("textsDays") : null,
            access is { } acc ? acc.Objects("shares").Select(Scopes).FirstOrDefault() : null,
            access is { } acc2 ? acc2.Objects("denies").Select(Scopes).FirstOrDefault() : null,
            o.Bool("ownTranscript") == true);
    }

    /// <summary>
    /// Returns an empty array instead of null, so a share without scopes differs from having no
    /// share at all.
    /// </summary>
    private static IReadOnlyList<string> Scopes(JsonElement o) => o.Strings("scopes") ?? Array.Empty<string>();

    /// <summary>Разбор текста разговора (<c>/text</c>): <c>segments</c> — реплики спикеров с интервалами.</summary>
    public static PhoneCallText CallText(JsonElement o)
    {
        // Obj returns a nullable element; ?? default gives an Undefined element, which the object
        // check below rejects.
        var text = o.Obj("text") ?? default;
        // Missing text gives an empty result with empty ids and null fields, not a null reference.
        if (text.ValueKind != JsonValueKind.Object) return new PhoneCallText("", "", null, null, null, null, null);
        // Each segment defaults its start and end to 0.0 and its text to an empty string; speaker
        // may stay null, and a missing segments array gives an empty list.
        return new PhoneCallText(text.Str("textId") ?? "", text.Str("recId") ?? "", text.Str("kind"),
            text.Str("title"), text.Str("lang"), text.Str("body"),
            text.Objects("segments").Select(s => new PhoneTextSegment(
                s.Str("speaker"), s.Double("start") ?? 0.0, s.Double("end") ?? 0.0, s.Str("text") ?? "")).ToList());
    }

    /// <summary>Разбор <c>GET /cloud/stt-settings</c>.</summary>
    public static PhoneSttSettings SttSettings(JsonElement o)
    {
        // doc is nullable, so every read below uses null propagation and a missing doc yields null
        // engine and null language.
        var doc = o.Obj("doc");
        var engine = doc?.Str("sttEngine");
        // Yandex без явного выбора владельца не считается выбором.
        if (engine == "yandex" && !(doc?.Bool("sttEngineChosen") ?? false)) engine = null;
        // The language is passed on even when the engine was reset to null above.
        return new PhoneSttSettings(engine, doc?.Str("sttLang"));
    }

    /// <summary>Разбор снимка коучей: только коллекции с готовым пакетом.</summary>
    public static IReadOnlyList<CoachBase> CoachBases(JsonElement o) => o.Objects("collections")
        .Where(c => c.Obj("pack") is { } p && p.Bool("ready") == true)
        .Select(c => c.Bool("isMain") == true ? new CoachBase("", c.Str("name") ?? "", true) : new CoachBase(c.Str("id") ?? "", c.Str("name") ?? "", false)).ToList();

    /// <summary>Разбор <c>conferences</c>: телефонные конференции локации. Битая секция — пустой список;
    /// запись без <c>extension</c> пропускается; сортировка — по номеру.</summary>
    public static IReadOnlyList<PhoneConference> Conferences(JsonElement o) => o.Objects("conferences")
        .Select(c => new PhoneConference(
            c.Str("id") ?? "", c.Str("name") ?? "", c.Str("extension") ?? "", c.Str("pin"),
            c.Bool("videoEnabled") == true, c.Int("maxMembers") ?? 0, c.Bool("enabled") ?? true))
        .Where(c => c.Extension.Length > 0)
        .OrderBy(c => c.Extension, StringComparer.Ordinal).ToList();

    /// <summary>Одна задача перезвона (элемент массива <c>items</c>).</summary>
    public static PhoneCallback CallbackItem(JsonElement c) => new(
        c.Str("id") ?? "", c.Str("phone") ?? "", c.Str("locationId"),
        c.Long("missedAtMs") ?? 0, c.Long("lastMissedAtMs"), c.Int("attempts") ?? 1,
        c.Str("status") ?? "new", c.Str("source"), c.Str("lineLabel"), c.Str("name"), c.Str("comment"),
        c.Obj("assignee") is { } a ? a.Str("sub") : null,
        c.Obj("assignee") is { } a2 ? a2.Str("name") : null,
        c.Long("dueAtMs") is > 0 and var dd ? dd : null) { AssigneeAtMs = c.Obj("assignee") is { } a3 ? a3.Long("atMs") : null, DoneAtMs = c.Long("doneAtMs"), LineId = c.Str("lineId"), ClosedBy = c.Str("closedBy"),
            Calling = c.Obj("calling") is { } cl && cl.Str("sub") is { } csub
                ? new PhoneCaseLease(csub, cl.Str("name"), cl.Long("untilMs") ?? 0) : null,
            CreatedBy = c.Obj("createdBy") is { } cb ? CaseActor(cb) : null,
            Route = c.Obj("route") is { } rt ? new PhoneTaskRoute(
                rt.Str("mode") ?? "line", rt.Str("lineId"), rt.Str("groupId"), rt.Str("sub"),
                rt.Str("extension"), rt.Bool("includeCreator") == true,
                rt.Strings("extensions") ?? [], rt.Strings("subs") ?? []) : null,
            NotBeforeMs = c.Long("notBeforeMs") is > 0 and var nb ? nb : null,
            SourceCallId = c.Str("sourceCallId"),
            SourceCallAtMs = c.Long("sourceCallAtMs") is > 0 and var sc ? sc : null,
            Origin = c.Str("origin"), ContentRev = Math.Max(0, c.Int("contentRev") ?? 0),
            Preparation = c.Obj("preparation") is { } p ? TaskPreparation(p) : null,
            Offer = c.Obj("offer") is { } off ? new PhoneTaskOffer(
                off.Str("state") ?? "idle", off.Int("round") ?? 0,
                off.Long("lastRoundAtMs"), off.Long("nextRoundAtMs"),
                off.Strings("offeredTo") ?? [], LongMap(off.Obj("snoozed")),
                off.Obj("returnedFrom") is { } rf ? CaseActor(rf) : null) : null };

    /// <summary>
    /// Reads the preparation section of a callback task; CallbackItem calls it for each item that
    /// carries a preparation object.
    /// </summary>
    public static PhoneTaskPreparation TaskPreparation(JsonElement p)
    {
        // Only non-empty string values are kept, compared ordinally; when a name repeats, the
        // later entry overwrites the earlier one.
        var fieldOrigin = new Dictionary<string, string>(StringComparer.Ordinal);
        if (p.Obj("fieldOrigin") is { } origins)
            foreach (var field in origins.EnumerateObject())
                if (field.Value.ValueKind is JsonValueKind.String && field.Value.GetString() is { Length: > 0 } value)
                    fieldOrigin[field.Name] = value;
        // suggestions may be null, so callbackWish and empty are read through null propagation.
        var suggestions = p.Obj("suggestions");
        // generation defaults to 0; deadline and released are kept only when positive. The
        // callbackWish text is trimmed, and whitespace-only text becomes null.
        return new PhoneTaskPreparation(
            p.Str("mode") ?? "", p.Str("state") ?? "", p.Int("generation") ?? 0,
            p.Str("requestedBy"),
            p.Long("deadlineAtMs") is > 0 and var deadline ? deadline : null,
            p.Long("releasedAtMs") is > 0 and var released ? released : null,
            p.Str("errorCode"), fieldOrigin,
            suggestions?.Obj("callbackWish") is { } wish ? wish.Str("text")?.Trim() is { Length: > 0 } text ? text : null : null,
            suggestions?.Str("empty"));
    }

    /// <summary>
    /// An actor requires sub; name, atMs and surface are optional.
    /// </summary>
    private static PhoneCaseActor CaseActor(JsonElement a) =>
        a.Str("sub") is not { } s ? null : new PhoneCaseActor(s, a.Str("name"), a.Long("atMs"), a.Str("surface"));

    /// <summary>
    /// Builds a name-to-number map; a missing object gives an empty dictionary, never null.
    /// </summary>
    private static Dictionary<string, long> LongMap(JsonElement? o)
    {
        // Keys are compared ordinally, so "A" and "a" are separate entries.
        var r = new Dictionary<string, long>(StringComparer.Ordinal);
        // Each value goes through Long, so numbers and integer strings are kept and fractions
        // truncated: {"a":5,"b":"7","c":true,"d":2.9} gives a=5, b=7, d=2.
        if (o is { } map)
            foreach (var p in map.EnumerateObject())
                if (map.Long(p.Name) is { } v) r[p.Name] = v;
        return r;
    }

    /// <summary>
    /// Разбор списка задач (<c>GET /phone/my-callbacks</c>): <c>items</c> + <c>open</c> + <c>updatedAtMs</c>
    /// + <c>me</c>.
    /// </summary>
    public static PhoneCallbacks Callbacks(JsonElement o) => new(
        o.Objects("items").Select(CallbackItem).ToList(),
        o.Int("open") ?? 0, o.Long("updatedAtMs"), o.Str("me")) { Preparing = o.Int("preparing") ?? 0,
            Unchanged = o.Bool("unchanged") == true };

    /// <summary>
    /// Разбор очередей оператора (<c>GET /phone/my-queues</c>): запись без <c>extension</c> отбрасывается.
    /// </summary>
    public static PhoneMyQueues MyQueues(JsonElement o) => new(
        o.Objects("items").Select(q =>
        {
            // Queues without extension are dropped by OfType below.
            if (q.Str("extension") is not { } ext) return null!;
            var member = q.Obj("member");
            // The member's enabled defaults to true, paused only on a literal true, and hoursNow
            // stays nullable so absence differs from false.
            var member2 = member is { } m ? new PhoneQueueMember(
                m.Bool("enabled") ?? true, m.Bool("paused") == true,
                m.Str("pauseReason"), m.Bool("hoursNow")) : null;
            var lineStats = q.Obj("queue");
            // Counters default to zero when missing, but a missing queue object gives null stats.
            var stats = lineStats is { } d ? new PhoneQueueStats(
                d.Int("waiting") ?? 0, d.Int("longestWaitSec") ?? 0, d.Int("ready") ?? 0, d.Int("staffed") ?? 0) : null;
            // name falls back to the extension and mode to "ring"; Str already maps empty strings
            // to null, so both fallbacks also cover "".
            return new PhoneMyQueue(ext,
                q.Str("name") is { Length: > 0 } nm ? nm : ext,
                q.Str("mode") is { Length: > 0 } md ? md : "ring",
                member2, stats);
        }).OfType<PhoneMyQueue>().ToList(),
        o.Str("extension"), o.TimeMs("at"));

    /// <summary>Расписание.</summary>
    public static PhoneSchedule Schedule(JsonElement o) => new(
        o.Str("mode") ?? "always",
        o.Objects("windows").Select(w => new PhoneScheduleWindow(
            Ints(w, "days"), w.Str("from") ?? "", w.Str("to") ?? "")).ToList());

    /// <summary>
    /// Json-тело расписания. Окна идут только для режима <c>weekly</c>.
    /// </summary>
    public static JsonObject ScheduleJson(PhoneSchedule s)
    {
        // mode is always written, whatever its value.
        var o = new JsonObject { ["mode"] = s.Mode };
        // Windows are written only for "weekly"; windows stored on a record with another mode are
        // left out of the body.
        if (s.Mode == "weekly")
        {
            // Each window becomes {days, from, to}, and every day is written as a JSON number
            // through the JsonNode conversion.
            var wins = new JsonArray();
            foreach (var w in s.Windows)
                wins.Add(new JsonObject
                {
                    ["days"] = new JsonArray(w.Days.Select(d => (JsonNode)d).ToArray()),
                    ["from"] = w.From,
                    ["to"] = w.To,
                });
            // Assigned only inside the weekly branch, so other modes produce a body with mode
            // alone.
            o["windows"] = wins;
        }
        return o;
    }

    /// <summary>
    /// Разбор одного подключения; права правки — из объекта <c>editable</c>
    /// (<c>schedule</c>/<c>label</c>/<c>readOnly</c>).
    /// </summary>
    public static PhoneMyConnection MyConnection(JsonElement o)
    {
        // kind defaults to "account" when missing.
        var kind = o.Str("kind") ?? "account";
        var sched = o.Obj("schedule") is { } s ? Schedule(s) : null;
        // The schedule and label edit rights are true only for a literal true, so a missing
        // editable object grants neither; readOnly stays a string.
        var editable = o.Obj("editable");
        return new PhoneMyConnection(o.Str("id") ?? "", kind, o.Bool("enabled") ?? true,
            o.Str("label"), sched, o.Bool("openNow"), o.Str("sipUsername"), o.Str("number"),
            editable?.Bool("schedule") == true, editable?.Bool("label") == true, editable?.Str("readOnly"));
    }

    /// <summary>
    /// Разбор снимка GET /my-connections. Применение отстаёт, если есть <c>desiredRev</c>, а <c>executorRev</c>
    /// нет или он меньше.
    /// </summary>
    public static PhoneMyConnections MyConnections(JsonElement o)
    {
        // desiredRev and executorRev come from the applied section; both are null when it is
        // missing.
        var applied = o.Obj("applied");
        var desired = applied?.Long("desiredRev");
        var executor = applied?.Long("executorRev");
        var planLimits = o.Obj("planLimits");
        // The lag flag follows the rule in the summary: desired 7 and executor 5 gives true,
        // executor missing gives true, desired missing gives false. Plan limits default to 5
        // seconds and 24 slots, and rights.plan to false.
        return new PhoneMyConnections(
            o.Str("extension"),
            o.Long("rev"),
            o.Str("timezone"),
            [.. o.Objects("connections").Select(MyConnection)],
            o.Bool("unreadable") == true,
            o.Int("maxWindows"),
            desired.HasValue && (!executor.HasValue || executor.Value < desired.Value),
            Plan(o.Obj("personalPlan")),
            Plan(o.Obj("directPlan")),
            planLimits is { } pl ? new PhonePlanLimits(pl.Int("slotSec") ?? 5, pl.Int("maxSlots") ?? 24) : null,
            o.Obj("rights") is { } rt ? rt.Bool("plan") ?? false : false,
            o.Obj("rights") is { } rt2 ? rt2.Bool("devices") : null);
    }

    /// <summary>
    /// План из снимка. Нет объекта или <c>slots</c> — <c>null</c>; строка без <c>connectionId</c>
    /// и вариант без <c>id</c> пропускаются.
    /// </summary>
    public static PhonePlan Plan(JsonElement? o)
    {
        // slots is required; without it the plan is null even if rows exist.
        if (o is not { } p || p.Int("slots") is not { } slots) return null;
        // slotSec defaults to 5; rows need connectionId, and mask defaults to an empty string.
        return new PhonePlan(p.Int("slotSec") ?? 5, slots,
            [.. p.Objects("rows")
                .Where(r => r.Str("connectionId") is not null)
                .Select(static r => new PhonePlanRow(r.Str("connectionId")!, r.Str("mask") ?? ""))])
        {
            // Variants need a non-empty id; the name is trimmed, blank becomes null, and enabled
            // is true only for a literal true.
            Variants = p.Objects("variants")
                .Select(static v => v.Str("id") is { Length: > 0 } id ? new PhonePlanVariant(id, v.Str("name")?.Trim() is { Length: > 0 } n ? n : null, v.Bool("enabled") == true) : null!)
                .Where(static v => v is not null).ToList(),
            ActiveVariantId = p.TryGetProperty("activeVariantId", out var av)
                ? av.ValueKind == JsonValueKind.String ? av.GetString() : av.ValueKind == JsonValueKind.Null ? "" : null
                : null,
        };
    }

    /// <summary>
    /// Тело плана: <c>slotSec</c>, <c>slots</c> и строки <c>{connectionId, mask}</c>.
    /// </summary>
    public static JsonObject PlanJson(PhonePlan p)
    {
        // The body carries only slotSec, slots and rows; Variants and ActiveVariantId are not
        // written.
        var rows = new JsonArray();
        foreach (var r in p.Rows) rows.Add(new JsonObject { ["connectionId"] = r.ConnectionId, ["mask"] = r.Mask });
        // slotSec and slots are written as JSON numbers, and rows keeps the record's row order.
        return new JsonObject { ["slotSec"] = p.SlotSec, ["slots"] = p.Slots, ["rows"] = rows };
    }

    // ---- устройство: отчёт, регистрация и статус ----

    /// <summary>Разбор запроса на диагностику: нет объекта или <c>id</c> — <c>null</c>.</summary>
    public static PhoneDiagRequest DiagRequest(JsonElement? o)
    {
        // An id is required; a missing object or id gives null.
        if (o is not { } r || r.Str("id") is not { } id) return null;
        // Any kind other than "log", including a missing one, becomes "checks".
        return new PhoneDiagRequest(id, r.TimeMs("at"), r.TimeMs("expiresAt"),
            r.Str("kind") == "log" ? "log" : "checks");
    }

    /// <summary>
    /// Разбор ответа diag/report. Проблема без <c>code</c> пропускается; предупреждения — строки
    /// <c>pointer reason</c>. <c>problems[].evidence</c> бывает строкой или объектом языковых текстов.
    /// </summary>
    public static PhoneDeviceReportResult DeviceReport(JsonElement o)
    {
        // at accepts a number, an integer string or a date string through TimeMs.
        var at = o.TimeMs("at");
        var health = o.Str("health") ?? "unknown";
        // Problems without code are dropped; the rest are built by Problem.
        var problems = o.Objects("problems").Select(p =>
        {
            if (p.Str("code") is not { } code) return null!;
            return Problem(p, code);
        }).OfType<PhoneReportProblem>().ToList();
        // pointer and reason are joined with a space, skipping nulls: "/a" and "bad" give "/a
        // bad", only reason gives "bad", and neither gives an empty string that is still added to
        // the list.
        var warnings = o.Objects("warnings").Select(static w => string.Join(" ",
            new[] { w.Str("pointer"), w.Str("reason") }.OfType<string>())).ToList();
        var diag = DiagRequest(o.Obj("diagRequest"));
        // Only positive values are kept; zero or negative means no next report interval.
        var next = o.Int("nextReportSec") is > 0 and var n ? n : (int?)null;
        return new PhoneDeviceReportResult(at, health, problems, warnings, diag, next, o.Str("supportCode"));
    }

    /// <summary>
    /// Builds one problem; severity defaults to "info".
    /// </summary>
    private static PhoneReportProblem Problem(JsonElement p, string code)
    {
        // The evidence value is read once and checked for shape.
        var evidencePoll = p.Prop("evidence");
        // When evidence is an object, its language texts are used and the plain evidence string is
        // null. An object with no usable keys gives null texts, and Str also returns null for an
        // object, so both end up null.
        var texts = evidencePoll is { ValueKind: JsonValueKind.Object } ev ? LangTexts(ev) : null;
        return new PhoneReportProblem(code, p.Str("severity") ?? "info",
            p.Str("side"), p.Str("source"), texts is not null ? null : p.Str("evidence"), texts);
    }

    /// <summary>
    /// Языковые варианты текста: непустые строковые свойства с языковым ключом; прочие пропускаются.
    /// Ни одного — <c>null</c>.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LangTexts(JsonElement o)
    {
        // Uses the default case-sensitive comparer; a repeated key keeps the last value.
        var r = new Dictionary<string, string>();
        foreach (var p in o.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { } s
                && !string.IsNullOrWhiteSpace(s) && PhoneReportProblem.IsLangKey(p.Name))
                r[p.Name] = s;
        // Returns null instead of an empty dictionary, so Problem falls back to the plain evidence
        // string.
        return r.Count == 0 ? null : r;
    }

    /// <summary>Массив целых чисел (дни недели): нечисловые элементы пропускаются, нет массива — пусто.</summary>
    private static List<int> Ints(JsonElement o, string key) => o.Prop(key) is { ValueKind: JsonValueKind.Array } arr
        ? arr.EnumerateArray().Where(static e => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out _))
            .Select(static e => e.GetInt32()).ToList()
        : new List<int>();

    /// <summary>
    /// Разбор снимка борды. Запись без обязательного поля пропускается одиночно; номер ревизии — <c>rev</c>,
    /// иначе <c>seq</c>.
    /// </summary>
    public static BoardSnapshot BoardSnapshot(JsonElement o)
    {
        // The revision prefers rev and falls back to seq. Calls, extensions and queues are read by
        // their readers, which return null for entries without the required key.
        var locationId = o.Str("locationId");
        return new BoardSnapshot(locationId, o.TimeMs("at"), o.Long("rev") ?? o.Long("seq"),
            [.. o.Objects("calls").Select(static c => BoardCall(c)).OfType<BoardCall>()],
            [.. o.Objects("extensions").Select(static e => BoardExtension(e)).OfType<BoardExtension>()],
            [.. o.Objects("queues").Select(static q => BoardQueue(q)).OfType<BoardQueue>()],
            [.. o.Objects("monitors").Select(m =>
            {
                // Monitors require id; mode defaults to "listen" and state to "dialing".
                if (m.Str("id") is not { } id) return null!;
                return new BoardMonitor(id, m.Str("callId") ?? "", m.Str("mode") ?? "listen", m.Str("supervisorExt") ?? "", m.Str("state") ?? "dialing", m.Str("error"), m.Str("supervisorConnectionId"), m.Str("by"));
            }).OfType<BoardMonitor>()],
            o.Strings("features") ?? Array.Empty<string>());
    }

    /// <summary>
    /// A missing party gives a party with all fields null, never a null reference, so BoardCall
    /// always has from and to.
    /// </summary>
    private static BoardParty BoardPartyOf(JsonElement? o) => o is not { } p ? new BoardParty(null, null, null, null)
        : new BoardParty(p.Str("kind"), p.Str("number"), p.Str("name"), p.Str("extension"));

    /// <summary>
    /// Returns null when the object or channelId is missing; callers either filter legs with OfType
    /// or pass a null talkingWith on.
    /// </summary>
    private static BoardLeg BoardLegOf(JsonElement? o) => o is not { } l || l.Str("channelId") is not { } channel ? null! : new BoardLeg(
        channel, l.Str("kind") ?? "unknown", l.Str("extension"), l.Str("name"),
        l.Str("state") ?? "dialing", l.TimeMs("ringingAt"), l.TimeMs("answeredAt"), l.Str("connectionKind"));

    /// <summary>Качество связи одной стороны. Нет объекта — <c>null</c>.</summary>
    private static BoardLinkQuality BoardQualityOf(JsonElement? o) => o is not { } q ? null
        : new BoardLinkQuality(q.Str("kind") ?? "other", q.Double("lossPct"), q.Double("jitterMs"), q.Str("level"));

    /// <summary>
    /// Reads one call of the board snapshot; returns null without an id, which BoardSnapshot
    /// filters out.
    /// </summary>
    public static BoardCall BoardCall(JsonElement o)
    {
        if (o.Str("id") is not { } id) return null!;
        // quality carries two sides, from and with, each parsed separately and null when missing.
        var quality = o.Obj("quality");
        // direction defaults to "inbound" and state to "ringing"; recording and coach attachment
        // stay nullable.
        return new BoardCall(id, o.Str("direction") ?? "inbound", BoardPartyOf(o.Obj("from")), BoardPartyOf(o.Obj("to")),
            o.Str("lineLabel"), o.TimeMs("startedAt"), o.TimeMs("answeredAt"), o.Str("state") ?? "ringing",
            o.Str("queueName"), BoardLegOf(o.Obj("talkingWith")),
            [.. o.Objects("legs").Select(static l => BoardLegOf(l)).OfType<BoardLeg>()],
            o.Bool("recording"), o.Obj("coach")?.Bool("attached"),
            BoardQualityOf(quality?.Obj("from")), BoardQualityOf(quality?.Obj("with")));
    }

    /// <summary>
    /// Reads one extension entry of the board snapshot.
    /// </summary>
    public static BoardExtension BoardExtension(JsonElement o)
    {
        // Entries without extension return null; state defaults to "offline" and queuesOut to an
        // empty array.
        if (o.Str("extension") is not { } extension) return null!;
        return new BoardExtension(
            extension, o.Str("name"), o.Str("operatorId"), o.Str("kind"), o.Bool("registered") == true,
            o.Str("state") ?? "offline", o.Str("callId"), o.Bool("selfPaused"), o.Bool("dnd"), o.Long("dndUntil"),
            o.Str("pauseReason"), o.Long("pauseSince"),
            o.Strings("queuesOut") ?? Array.Empty<string>(), o.Bool("queuesOutAll"),
            o.Long("wrapupUntil"), o.Str("wrapupCallId"));
    }

    /// <summary>
    /// Reads one queue entry of the board snapshot.
    /// </summary>
    public static BoardQueue BoardQueue(JsonElement o)
    {
        // Queues without a queue code return null; members without an extension are dropped.
        if (o.Str("queue") is not { } queue) return null!;
        return new BoardQueue(queue, o.Str("groupExtension"), o.Str("groupName"), o.Int("waiting"), o.Int("longestWaitSec"),
            o.Int("staffed"), o.Int("ready"), o.Int("paused"),
            [.. o.Objects("members").Select(m =>
            {
                if (m.Str("extension") is not { } member) return null!;
                return new BoardQueueMember(member, m.Bool("paused") == true, m.Str("reason"), m.Str("state"));
            }).OfType<BoardQueueMember>()]);
    }

    /// <summary>
    /// Права оператора: нет <c>rights</c> в снимке — права выводятся по <c>isOwner</c>.
    /// </summary>
    public static BoardRights BoardRights(JsonElement? o, bool isOwner) => o is not { } r ? VelreVan.Api.BoardRights.Legacy(isOwner)
        : new BoardRights(r.Bool("read") == true, r.Bool("write") == true, r.Bool("monitor") == true,
            r.Bool("coach") == true, r.Bool("ack") == true);

    /// <summary>Полный снимок <c>GET /phone/assist-board</c>.</summary>
    public static BoardState BoardState(JsonElement o)
    {
        // The owner flag is passed to BoardRights as well, as the fallback when the rights object
        // is missing.
        var owner = o.Bool("isOwner") == true;
        var sip = o.Obj("sip");
        // Only object values become mode verdicts; allowed is true only for a literal true.
        var modes = new Dictionary<string, BoardModeVerdict>(StringComparer.Ordinal);
        if (o.Obj("modes") is { } md)
            foreach (var p in md.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Object)
                    modes[p.Name] = new BoardModeVerdict(p.Value.Bool("allowed") == true, p.Value.Str("reason"));
        // presenceControl and agentShift are read from inside sip, so both are null when sip is
        // missing.
        var pc = sip?.Obj("presenceControl");
        var shift = sip?.Obj("agentShift");
        // When sip is missing, the ?. and ?? [] pair yields empty operator and reason lists.
        // operatorId falls back to the extension, sequence is kept only when zero or more, and
        // pause reasons need an id.
        return new BoardState(
            o.Obj("snapshot") is { } s ? BoardSnapshot(s) : null,
            o.TimeMs("receivedAt"),
            owner,
            BoardRights(o.Obj("rights"), owner),
            modes,
            sip?.Str("myExtension"),
            [.. (sip?.Objects("operators") ?? []).Select(op =>
            {
                if (op.Str("extension") is not { } x) return null!;
                return new BoardOperator(x, op.Str("displayName"), op.Str("operatorId") ?? x,
                    op.Str("kind"), op.Bool("noAccount") == true);
            }).OfType<BoardOperator>()],
            sip?.Strings("features") ?? Array.Empty<string>(),
            pc is { } ctl ? new BoardPresenceControl(
                ctl.Bool("pause") == true, ctl.Bool("dnd") == true, ctl.Bool("dndTimer") == true,
                ctl.Bool("reasons") == true, ctl.Bool("login") == true, ctl.Bool("wrapup") == true) : null,
            sip?.Bool("provisioned") == true,
            o.Str("locationId"),
            o.Long("generation"),
            o.Long("sequence") is >= 0 and var q ? q : null,
            o.TimeMs("producedAt"),
            [.. (shift?.Objects("reasons") ?? []).Select(r =>
            {
                if (r.Str("id") is not { } rid) return null!;
                return new BoardPauseReason(rid, r.Str("label"), r.Str("code"));
            }).OfType<BoardPauseReason>()],
            shift?.Bool("requireReason") == true);
    }

    /// <summary>
    /// Сырые показатели дня. Нет объекта — <c>null</c>: пустой период не приводится к нулям.
    /// </summary>
    public static BoardMetrics? BoardMetrics(JsonElement? o) => o is not { } m ? null : new BoardMetrics(
        m.Int("offered"), m.Int("answered"), m.Int("missed"), m.Int("abandoned"),
        m.Double("slaPct"), m.Bool("slaJudgeable") == true, m.Int("asaSec"), m.Int("maxWaitSec"),
        m.Int("ai"), m.Int("outbound"), m.Int("csatCount"), m.Double("csatAvg"),
        m.Int("slaSec"), m.Int("targetPct"));

    /// <summary>
    /// Снимок дня из <c>GET /phone/today</c>: секции <c>today</c> и <c>breaches</c>. Записи без
    /// <c>queue</c>/<c>extension</c>/<c>key</c> пропускаются одиночно.
    /// </summary>
    public static BoardToday BoardToday(JsonElement o)
    {
        // today holds day, tz, total, queues, agents and calls; breaches is read from the root.
        var today = o.Obj("today");
        var total = today is { } t ? t.Obj("total") : null;
        // Queue entries need a queue code; their metrics are read from the same element, so the
        // queue counters sit beside queue and groupExtension.
        var queues = today is { } d ? [.. d.Objects("queues").Select(q =>
        {
            if (q.Str("queue") is not { } code) return null!;
            return BoardMetrics(q) is { } m ? new BoardQueueMetrics(code, q.Str("groupExtension"), m) : null!;
        }).OfType<BoardQueueMetrics>()] : new List<BoardQueueMetrics>();
        // Agents need an extension; answered and talkSec remain nullable.
        var agents = today is { } ag ? [.. ag.Objects("agents").Select(a => a.Str("extension") is { } x
            ? new BoardAgentMetrics(x, a.Int("answered"), a.Int("talkSec")) : null!).OfType<BoardAgentMetrics>()] : new List<BoardAgentMetrics>();
        // Breaches without key are skipped; scope defaults to an empty string.
        var breaches = new List<BoardBreach>();
        foreach (var b in o.Objects("breaches"))
        {
            if (b.Str("key") is not { } key) continue;
            breaches.Add(new BoardBreach(key, b.Str("scope") ?? "", b.Str("scopeName"), b.Str("rule"),
                b.Double("value"), b.Double("limit")));
        }
        // A missing total gives null metrics, not zeros; day, tz and calls are null when today is
        // missing.
        return new BoardToday(today?.Str("day"), today?.Str("tz"), total is null ? null : BoardMetrics(total)!,
            queues, agents, breaches, today?.Int("calls"), o.TimeMs("at"), o.TimeMs("now"));
    }

    /// <summary>Нет объекта — <see cref="BoardHistoryDigits.Empty"/>; отрицательный счёт — ноль.</summary>
    private static BoardHistoryDigits BoardHistoryDigitsOf(JsonElement? o) => o is not { } m ? BoardHistoryDigits.Empty
        : new BoardHistoryDigits(Math.Max(0, m.Int("offered") ?? 0), Math.Max(0, m.Int("answered") ?? 0),
            Math.Max(0, m.Int("missed") ?? 0), Math.Max(0, m.Int("abandoned") ?? 0),
            Finite(m.Double("slaPct")), Finite(m.Double("asaSec")), Finite(m.Double("csatAvg")),
            Math.Max(0, m.Int("csatCount") ?? 0));

    /// <summary>Бесконечное или нечисловое значение — «нет данных».</summary>
    private static double? Finite(double? v) => v is { } d && double.IsFinite(d) ? d : null;

    /// <summary>Карта «очередь → счёт» объекта <c>queues</c>: пустые ключи и не-объекты пропускаются.</summary>
    private static IReadOnlyDictionary<string, BoardHistoryDigits> BoardHistoryQueues(JsonElement o)
    {
        // Keys are compared ordinally; empty names and non-object values are skipped.
        var r = new Dictionary<string, BoardHistoryDigits>(StringComparer.Ordinal);
        if (o.Obj("queues") is { } q)
            foreach (var p in q.EnumerateObject())
                if (p.Name.Length > 0 && p.Value.ValueKind == JsonValueKind.Object)
                    r[p.Name] = BoardHistoryDigitsOf(p.Value);
        return r;
    }

    /// <summary>Карта «extension → счёт» объекта <c>agents</c>: конечные числа, округлённые в пределах int.</summary>
    private static IReadOnlyDictionary<string, int> BoardHistoryAgents(JsonElement o)
    {
        // Values are rounded to the nearest integer, with ties to even, and clamped to
        // 0..int.MaxValue: 12.6 gives 13, 2.5 gives 2, -4 gives 0, 1e12 gives int.MaxValue.
        var r = new Dictionary<string, int>(StringComparer.Ordinal);
        if (o.Obj("agents") is { } a)
            foreach (var p in a.EnumerateObject())
                if (p.Name.Length > 0 && p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetDouble(out var v) && double.IsFinite(v))
                    r[p.Name] = (int)Math.Max(0, Math.Min((double)int.MaxValue, Math.Round(v)));
        return r;
    }

    /// <summary>
    /// История из <c>GET /phone/history</c>: дни, периоды по числу дней и имена очередей. Запись дня без
    /// <c>day</c> пропускается.
    /// </summary>
    public static BoardHistory BoardHistory(JsonElement o)
    {
        // Days without day are dropped; total, queues and agents are read from each day element.
        var days = o.Objects("days").Select(d => d.Str("day") is { } day ? new BoardHistoryDay(
            day, d.Bool("known") == true, BoardHistoryDigitsOf(d.Obj("total")),
            BoardHistoryQueues(d), BoardHistoryAgents(d)) : null!).OfType<BoardHistoryDay>().ToList();
        // Period keys must be plain positive decimal numbers: NumberStyles.None rejects signs and
        // spaces, so "7" and "07" give 7, while "0", "-1" and " 7" are skipped.
        var periods = new Dictionary<int, BoardHistoryPeriod>();
        if (o.Obj("periods") is { } per)
            foreach (var p in per.EnumerateObject())
                if (int.TryParse(p.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var key)
                    && key > 0 && p.Value.ValueKind == JsonValueKind.Object)
                    periods[key] = new BoardHistoryPeriod(Math.Max(0, p.Value.Int("knownDays") ?? 0),
                        BoardHistoryDigitsOf(p.Value.Obj("total")), BoardHistoryQueues(p.Value), BoardHistoryAgents(p.Value));
        // Only non-empty string values are kept, compared ordinally.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        if (o.Obj("queueNames") is { } qn)
            foreach (var p in qn.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { Length: > 0 } v)
                    names[p.Name] = v;
        // tz, today and since are passed as raw strings.
        return new BoardHistory(o.Str("tz"), o.Str("today"), o.Str("since"), days, periods, names);
    }

    /// <summary>
    /// Ответ <c>/phone/assist-board/presence</c>: секции <c>selfPause</c> и <c>dndControl</c>; отсутствующая — <c>null</c>.
    /// </summary>
    public static BoardPresenceResult BoardPresence(JsonElement o) => new(
        o.Obj("selfPause") is { } sp ? SelfPause(sp) : null,
        o.Obj("dndControl") is { } dc ? DndControl(dc) : null);

    /// <summary>Секция <c>selfPause</c>: текущее состояние, запрошенное и момент применения.</summary>
    public static PhoneSelfPause SelfPause(JsonElement o) => new(
        o.Bool("paused") == true,
        o.Obj("requested") is { } r2 ? r2.Bool("paused") : (bool?)null,
        o.Obj("requested") is { } r3 ? r3.Long("at") : null,
        o.Long("appliedAt") ?? 0,
        o.Bool("pending") == true,
        o.Bool("supported") ?? true);

    /// <summary>Секция <c>dndControl</c>.</summary>
    public static PhoneDndControl DndControl(JsonElement o) => new(
        o.Bool("on") == true,
        o.Obj("requested") is { } r2 ? r2.Bool("on") : (bool?)null,
        o.Obj("requested") is { } r3 ? r3.Long("at") : null,
        o.Bool("pending") == true,
        o.Bool("supported") ?? true);

    /// <summary>Одно устройство добавочного.</summary>
    public static PhoneDevice Device(JsonElement d) => new(
        d.Str("connectionId") ?? "", d.Str("deviceId") ?? "", d.Str("label") ?? "",
        d.Str("platform") ?? "", d.Bool("registered") == true, d.Str("lastSeenAt"),
        d.Bool("enabled") ?? true, d.Str("connectedAt"), d.Str("clientKind"));

    /// <summary>
    /// Ответ GET /phone/my-extension: добавочный, пауза, DND, устройства, инвентарь устройств и
    /// разрешения присутствия. Отсутствующие секции — <c>null</c>.
    /// </summary>
    public static PhoneMyExtension MyExtension(JsonElement o)
    {
        // The extension reader fills defaults before building: enabled true, registered false,
        // kind "local".
        var ext = o.Str("extension");
        var display = o.Str("displayName");
        var enabled = o.Bool("enabled") ?? true;
        var registered = o.Bool("registered") == true;
        var kind = o.Str("kind") ?? "local";
        var externalNumber = o.Str("externalNumber");
        var selfPause = o.Obj("selfPause") is { } sp ? SelfPause(sp) : null;
        // dnd stays nullable, so a missing flag is not read as off.
        var dnd = o.Bool("dnd");
        // Each device goes through Device, which never returns null, so this list matches the
        // array's object count.
        var devices = o.Objects("devices").Select(d => Device(d)).ToList();
        var dndControl = o.Obj("dndControl") is { } dc ? DndControl(dc) : null;
        var inv = o.Obj("deviceInventory") is { } di ? DeviceInventory(di) : null;
        // presenceAllow is handed to PresenceAllowed.Of only when it is an object; otherwise null.
        var pa = o.Obj("presenceAllow") is { } pap ? VelreVan.Home.PresenceAllowed.Of(pap) : null;
        return new PhoneMyExtension(ext, display, enabled, registered, kind, externalNumber,
            selfPause, dnd, devices, dndControl, inv, pa);
    }

    /// <summary>
    /// Инвентарь устройств (<c>deviceInventory</c>): версия не 1 — <c>null</c>; scope без <c>ownerId</c> или
    /// <c>locationId</c> — без scope; <c>items</c> не массив — <c>null</c>; записи без <c>connectionId</c> отбрасываются.
    /// </summary>
    public static PhoneDeviceInventory DeviceInventory(JsonElement o)
    {
        // Only version 1 is accepted; Int also reads the string "1", so that form passes too.
        if (o.Int("version") != 1) return null;
        var s = o.Obj("scope");
        var owner = s?.Str("ownerId");
        var loc = s?.Str("locationId");
        // A scope needs both ownerId and locationId; extension defaults to an empty string.
        PhoneInventoryScope scope = null;
        if (owner is not null && loc is not null)
            scope = new PhoneInventoryScope(owner, loc, s?.Str("extension") ?? "");
        // Each source status defaults to "ok" when the sources object or the field is missing.
        var so = o.Obj("sources");
        var inv = so?.Str("inventory") ?? "ok";
        var reg = so?.Str("registration") ?? "ok";
        var diag = so?.Str("diagnostics") ?? "ok";
        var sources = new PhoneInventorySources(inv, reg, diag);
        PhoneInventoryLimit limit = null;
        // A limit needs both used and max as integers; basis is optional.
        if (o.Obj("limit") is { } l && l.Int("used") is { } lu && l.Int("max") is { } lm)
            limit = new PhoneInventoryLimit(lu, lm, l.Str("basis"));
        // A non-array items gives null, unlike an empty array, which gives an empty list.
        // InventoryItem turns a missing connectionId into "", and such entries are dropped here.
        var items = o.Prop("items") is { } ip && ip.ValueKind == JsonValueKind.Array
            ? o.Objects("items").Select(i => InventoryItem(i)).Where(i => i.ConnectionId.Length > 0).ToList()
            : null;
        // The version is written as the constant 1, since other versions already returned null.
        return new PhoneDeviceInventory(1, scope, o.Long("rev"),
            o.Str("generatedAt"), o.Str("timezone"), sources, limit, items);
    }

    /// <summary>
    /// Запись инвентаря по одному подключению. Отсутствующие секции расписания, плана звонка и деталей — <c>null</c>;
    /// отсутствующее действие — запрещено.
    /// </summary>
    public static PhoneInventoryItem InventoryItem(JsonElement o)
    {
        // Each section may be missing; most reads below use null propagation.
        var reg = o.Obj("registration");
        var sch = o.Obj("scheduleState");
        var rp = o.Obj("ringPlan");
        var hl = o.Obj("health");
        var act = o.Obj("actions");
        // A missing actions object or action key gives PhoneInventoryAction.Denied; a present one
        // is allowed only on a literal true.
        PhoneInventoryAction Act(string key) => act?.Obj(key) is { } a2
            ? new PhoneInventoryAction(a2.Bool("allowed") == true, a2.Str("reason")) : PhoneInventoryAction.Denied;
        var det = o.Obj("details");
        var registration = new PhoneInventoryRegistration(reg?.Str("state") ?? "unknown",
            reg?.Str("observedAt"), reg?.Int("staleAfterSec"), reg?.Str("lastSeenAt"));
        // Problems without code are dropped, severity defaults to "info", and a missing health
        // object gives an empty list.
        var problems = hl?.Objects("problems").Select(p => new PhoneInventoryProblem(
            p.Str("code") ?? "", p.Str("severity") ?? "info", p.Str("side"), p.Str("source"))).Where(p => p.Code.Length > 0)
            .ToList() ?? new List<PhoneInventoryProblem>();
        var evaluatedAt = hl?.Str("evaluatedAt");
        var reportAt = hl?.Str("reportAt");
        // lastCheck is looked up twice, once for at and once for outcome; both are null when it is
        // missing.
        var lastCheckAt = hl?.Obj("lastCheck") is { } lc ? lc.Str("at") : null;
        var lastCheckOutcome = hl?.Obj("lastCheck") is { } lc2 ? lc2.Str("outcome") : null;
        var health = new PhoneInventoryHealth(hl?.Str("state") ?? "unknown", problems, evaluatedAt, reportAt,
            lastCheckAt, lastCheckOutcome);
        var actions = new PhoneInventoryActions(Act("editLabel"), Act("editSchedule"), Act("disconnect"));
        var label = o.Str("label");
        var lastCallDirection = o.Str("lastCallDirection");
        var connectedAt = o.Str("connectedAt");
        var scheduleState = sch is { } ss
            ? new PhoneInventoryScheduleState(ss.Bool("openNow"), ss.Str("nextChangeAt"), ss.Bool("nextOpen")) : null;
        // Unlike PhoneRingPlan in Linecheck and DeviceStatus, this ring plan defaults group and
        // direct to true and partial to false.
        var ringPlan = rp is { } rp2
            ? new PhoneInventoryRingPlan(rp2.Bool("included") ?? true,
                rp2.Bool("group") ?? true, rp2.Bool("direct") ?? true, rp2.Bool("partial") ?? false) : null;
        var details = det is { } d2
            ? new PhoneInventoryDetails(d2.Str("osName"), d2.Str("osVersion"), d2.Str("appVersion")) : null;
        var lastCallAt = o.Str("lastCallAt");
        var platform = o.Str("platform");
        var clientKind = o.Str("clientKind");
        var modelLabel = o.Str("modelLabel");
        var countsTowardLimit = o.Bool("countsTowardLimit") == true;
        var registeredContacts = o.Int("registeredContacts");
        var wakeState = o.Obj("wake") is { } wk ? wk.Str("state") : null;
        // lastCallDirection is kept only when it is "in" or "out". The last argument is true
        // whenever a lastCallAt key exists, even with a null value.
        return new PhoneInventoryItem(
            o.Str("connectionId") ?? "",
            o.Str("deviceId"),
            o.Str("kind") ?? "app",
            o.Str("deviceType") ?? "unknown",
            o.Bool("enabled") ?? true,
            registration,
            health,
            actions,
            label,
            platform,
            clientKind,
            modelLabel,
            connectedAt,
            countsTowardLimit,
            registeredContacts,
            wakeState,
            scheduleState,
            ringPlan,
            details,
            lastCallAt,
            lastCallDirection == "in" || lastCallDirection == "out" ? o.Str("lastCallDirection") : null,
            o.TryGetProperty("lastCallAt", out _));
    }

    /// <summary>
    /// SIP-учётные данные регистрации; порт по умолчанию 5060, транспорт — <c>udp</c>.
    /// </summary>
    public static PhoneSipCredentials Credentials(JsonElement o) => new(
        o.Str("sipUsername") ?? "",
        o.Str("password") ?? "",
        o.Int("credentialsVersion") ?? 0,
        o.Str("sipDomain") ?? "",
        o.Str("registrarHost"),
        o.Str("realm") ?? "",
        o.Int("port") ?? 5060,
        o.Str("transport") ?? "udp");

    /// <summary>
    /// Ответ подключения устройства. Учётные данные без пароля или имени пользователя не принимаются;
    /// <c>turn = "unavailable"</c> — TURN недоступен.
    /// </summary>
    public static PhoneDeviceConnectResult DeviceConnect(JsonElement o) => new(
        o.Str("connectionId") ?? "",
        o.Bool("created") == true,
        o.Obj("credentials") is { } cr ? Credentials(cr) is { Password: { Length: > 0 }, SipUsername: { Length: > 0 } } c ? c : null : null,
        o.Bool("credentialsAlreadyIssued") == true,
        o.Str("extension"),
        o.Str("displayName"),
        o.Long("rev"),
        IceServers(o),
        o.Str("turn") == "unavailable",
        DeviceTls(o),
        TransportPolicy(o.Obj("transportPolicy")),
        CalllogFeature(o.Obj("calllog")),
        PbxDirect(o));

    /// <summary>
    /// Блок <c>pbxDirect</c>: нет объекта — <c>null</c>; манифест — <c>transportManifest</c>, иначе <c>manifest</c>.
    /// </summary>
    public static PhonePbxDirect PbxDirect(JsonElement o)
    {
        // A missing pbxDirect object gives null; transportManifest is preferred over manifest.
        if (o.Obj("pbxDirect") is not { } d) return null;
        return PhonePbxDirect.Of(d.Str("identityKey"), d.Str("transportManifest") ?? d.Str("manifest"),
            d.Str("host"), d.Obj("paths")?.Str("sip"));
    }

    /// <summary>
    /// Объект <c>calllog</c> регистрации: без <c>push</c> — <c>null</c>. Окно дней вне 1..366 — 14,
    /// число строк вне 1..10000 — 500.
    /// </summary>
    public static PhoneCalllogFeature CalllogFeature(JsonElement? o)
    {
        // The feature exists only when push is a literal true.
        if (!(o is { } d && d.Bool("push") == true)) return null;
        var wd = d.Int("windowDays");
        var mr = d.Int("maxRows");
        // Out-of-range or missing values fall back: windowDays 0 or 400 gives 14 and 30 stays 30;
        // maxRows 20000 gives 500.
        return new PhoneCalllogFeature(true,
            wd is >= 1 and <= 366 ? wd.Value : 14,
            mr is >= 1 and <= 10000 ? mr.Value : 500);
    }

    /// <summary>Ответ отключения устройства; без <c>ok</c> — успех.</summary>
    public static PhoneDeviceDisconnectResult DeviceDisconnect(JsonElement o) => new(
        o.Bool("ok") ?? true,
        o.Bool("alreadyGone") == true,
        o.Bool("removed") == true,
        o.Bool("revoked") == true);

    /// <summary>
    /// Живой статус SIP-подключения устройства.
    /// </summary>
    public static PhoneDeviceStatus DeviceStatus(JsonElement o)
    {
        // A turn health needs a non-empty state; code is optional.
        var turnHealth = o.Obj("turnHealth") is { } th && th.Str("state") is { Length: > 0 } thState
            ? new PhoneTurnHealth(thState, th.Str("code")) : null;
        // The same shape as Linecheck: included defaults to true, while group and direct stay
        // nullable.
        var ringPlan = o.Obj("ringPlan") is { } rp2
            ? new PhoneRingPlan(rp2.Bool("included") ?? true, rp2.Bool("group"), rp2.Bool("direct")) : null;
        // ICE servers, TLS, transport policy, calllog and pbxDirect go through the same readers as
        // DeviceConnect, so both responses share the same defaults.
        return new PhoneDeviceStatus(
            o.Bool("connected") == true,
            o.Str("connectionId"),
            o.Bool("registered") == true,
            o.Str("lastSeenAt"),
            o.Str("userAgent"),
            o.Int("credentialsVersion"),
            IceServers(o),
            o.Str("turn") == "unavailable",
            DeviceTls(o),
            TransportPolicy(o.Obj("transportPolicy")),
            turnHealth,
            ringPlan,
            DiagRequest(o.Obj("diagRequest")),
            o.Str("ringSetHash"),
            CalllogFeature(o.Obj("calllog")),
            PbxDirect(o));
    }

    /// <summary>
    /// Блок <c>iceServers</c>: нет массива — <c>null</c>; запись без <c>urls</c> (массива или строки) пропускается.
    /// </summary>
    public static IReadOnlyList<PhoneIceServer> IceServers(JsonElement o)
    {
        // A missing key or a non-array value, including JSON null, gives null, which differs from
        // an empty array.
        if (!o.TryGetProperty("iceServers", out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
        var res = new List<PhoneIceServer>();
        foreach (var srv in arr.EnumerateArray())
        {
            if (srv.ValueKind != JsonValueKind.Object) continue;
            // An array of urls is preferred; if it is missing, empty or has no strings, a single
            // urls string is wrapped in a list: "turn:x" gives ["turn:x"].
            var urls = srv.Strings("urls") is { Count: > 0 } list1 ? list1 : srv.Str("urls") is { } single ? new[] { single }.ToList<string>() : new();
            // Servers without any url are skipped.
            if (urls.Count == 0) continue;
            // ttlSec is kept only when positive; username and credential may be null.
            res.Add(new PhoneIceServer(urls, srv.Str("username"), srv.Str("credential"),
                srv.Int("ttlSec") is > 0 and var ttl ? ttl : null));
        }
        return res;
    }

    /// <summary>Блок <c>tls</c>: порт и отпечаток <c>sha256</c>.</summary>
    public static PhoneDeviceTls DeviceTls(JsonElement o) =>
        o.Obj("tls") is { } t ? PhoneDeviceTls.Of(t.Int("port"), t.Str("sha256")) : null;

    /// <summary>
    /// Политика транспорта. Нет объекта — <c>null</c>; <c>v</c> не неотрицательное целое — версии нет.
    /// Таймеры — числовые поля <c>timers</c>, <c>probeBackoffMs</c> — числовой массив.
    /// </summary>
    public static PhoneTransportPolicy TransportPolicy(JsonElement? o)
    {
        // A missing policy object gives null.
        if (o is not { } p) return null;
        // v counts only as a JSON integer in int range that is zero or more: 2 gives 2, while -1,
        // 2.5 and "2" give no version.
        int? version = p.TryGetProperty("v", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var vi) && vi >= 0
            ? vi : null;
        // media, and the fallback under signaling, each yield null fields when missing.
        var media = p.Obj("media");
        var fallbackParent = p.Obj("signaling");
        var fallback = fallbackParent?.Obj("fallback");
        // timers stays null without a timers object, and is an empty dictionary when the object
        // has no numeric fields.
        Dictionary<string, double>? timers = null;
        IReadOnlyList<double>? probeBackoffMs = null;
        if (p.Obj("timers") is { } t)
        {
            timers = new Dictionary<string, double>();
            // probeBackoffMs is taken out of timers and only its numeric elements are kept; other
            // numeric fields become timers: {"a":1500,"probeBackoffMs":[500,"x",2000],"b":"fast"}
            // gives timers {a:1500} and backoff [500,2000].
            foreach (var prop in t.EnumerateObject())
                if (prop.Name == "probeBackoffMs")
                {
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                        probeBackoffMs = prop.Value.EnumerateArray().Where(static e => e.ValueKind == JsonValueKind.Number).Select(static e => e.GetDouble()).ToList();
                }
                else if (prop.Value.ValueKind == JsonValueKind.Number) timers[prop.Name] = prop.Value.GetDouble();
        }
        // Passes mode and fallback paths as raw strings with no checks.
        return new PhoneTransportPolicy(version, p.Str("id"), media?.Str("mode"), media?.Str("fallback"),
            fallback?.Str("path"), fallback?.Str("url"), fallback?.Str("cloud"), timers, probeBackoffMs);
    }

    /// <summary>Пропуск relay: без <c>grant</c> — <c>null</c>.</summary>
    public static PhoneRelayGrant RelayGrant(JsonElement o) => o.Str("grant") is { Length: > 0 } grant
        ? new PhoneRelayGrant(grant, o.Str("expiresAt"), o.Str("url"), o.Str("connectionId"), o.Str("cloud"))
        : null;

    /// <summary>
    /// Одна запись GET /employee/directory. Без <c>extension</c> — отбрасывается; нет <c>kind</c> — <c>person</c>.
    /// </summary>
    public static PhoneDirectoryEntry DirectoryEntry(JsonElement o) => o.Str("extension") is not { } ext ? null! : new PhoneDirectoryEntry(
        ext,
        o.Str("kind") ?? "person",
        o.Str("name") ?? ext,
        o.Str("presence") ?? "unknown",
        o.Bool("me") == true,
        o.Bool("inCall"),
        o.Str("since"),
        o.Str("direction"),
        o.Bool("staff"));

    /// <summary>
    /// Разбор GET /employee/directory: <c>items</c> + <c>at</c>/<c>live</c>
    /// + <c>rev</c>/<c>sourceAt</c>/<c>ringing</c> + <c>myCalls</c> + <c>answeredByDisplay</c>.
    /// </summary>
    public static PhoneDirectory Directory(JsonElement o) => new(
        o.Objects("items").Select(static d => DirectoryEntry(d)).OfType<PhoneDirectoryEntry>().ToList(),
        o.Long("at"),
        o.Bool("live"),
        o.Long("rev"),
        o.Str("sourceAt"),
        RingingBlocks(o), MyCalls(o), AnsweredByDisplay(o));

    /// <summary>
    /// Сторона звонка: объект <c>{kind, number?, name?, extension?}</c> или непустая строка номера; иное — <c>null</c>.
    /// </summary>
    public static PhonePbxParty Party(JsonElement? v) => v is not { } p ? null : p.ValueKind == JsonValueKind.Object
        ? new PhonePbxParty(p.Str("kind") ?? "", p.Str("number"), p.Str("name"), p.Str("extension"))
        : p.ValueKind == JsonValueKind.String && p.GetString() is { Length: > 0 } s ? new PhonePbxParty("", s, null, null)
        : null;

    /// <summary>
    /// Запись журнала звонков. Трасса берётся из <c>trace</c>, если это массив, иначе из <c>steps</c>.
    /// </summary>
    public static PhonePbxLogEntry PbxLogEntry(JsonElement o) => new(
        o.Str("callId") ?? o.Str("id") ?? "",
        o.TimeMs("startedAt"),
        o.Str("direction") ?? "", o.Str("status") ?? "",
        Party(o.Prop("from")) ?? new PhonePbxParty("", null, null, null), Party(o.Prop("to")) ?? new PhonePbxParty("", null, null, null),
        o.TimeMs("answeredAt"), o.TimeMs("endedAt"),
        o.Str("peerNumber"), o.Str("peerName"),
        Party(o.Prop("answeredBy")), Party(o.Prop("transferredTo")),
        o.Str("lineLabel"),
        o.Int("ringSec") ?? 0, o.Int("talkSec") ?? 0, o.Int("durationSec") ?? 0,
        o.Str("hangupBy"),
        o.Bool("recorded") == true, o.Str("recId"), o.Str("special"), o.Strings("myRoles"),
        o.Obj("answeredByColleague") is { } hb ?
            (hb.Bool("hidden") == true ? new PhonePbxColleague("", "", true)
                : hb.Str("extension") is { } he ? new PhonePbxColleague(he, hb.Str("name") ?? he, false) : null)
            : null,
        o.Str("callRef"), o.Str("endReason"),
        o.Objects(o.Prop("trace") is { ValueKind: JsonValueKind.Array } ? "trace" : "steps")
            .Select(static t => TraceStep(t)).ToList(),
        Party(o.Prop("transferredBy")), o.Str("transferOf"),
        o.Obj("trunk") is { } tr ? tr.Str("name") ?? tr.Str("id") : null,
        o.Bool("incomplete") == true, o.Bool("traceOmitted") == true,
        o.Str("ownTranscripts"), o.Str("myResult"),
        VelreVan.Calls.CallLine.ParseId(o.Obj("line") is { } l ? l.Str("id") : null),
        VelreVan.Calls.CallLine.ParseNumber(o.Obj("line") is { } l2 ? l2.Str("number") : null));

    /// <summary>
    /// Every item becomes an entry, because PbxLogEntry never returns null; a missing extensions
    /// array gives null.
    /// </summary>
    public static PhonePbxLogPage PbxLogPage(JsonElement o) => new(
        o.Objects("items").Select(static l => PbxLogEntry(l)).ToList(),
        o.Str("nextBefore"), o.Str("scope"), o.Strings("extensions"), o.Bool("noExtension") == true,
        o.Bool("atCap") == true, o.TimeMs("at"));

    /// <summary>
    /// Карточка звонящего: контрагент, визиты, заказы, открытые перезвоны (<c>callbacks.open</c>) и последние звонки.
    /// Время заказа — <c>atMs</c>, иначе <c>at</c>.
    /// </summary>
    public static PhoneCallerCard CallerCard(JsonElement o)
    {
        // Only callbacks.open is read from the callbacks section.
        var callbacks = o.Obj("callbacks");
        var cp = o.Obj("counterparty");
        // Counterparty id and name default to empty strings; an order's time prefers atMs and
        // falls back to at through TimeMs.
        return new PhoneCallerCard(
            cp is { } c ? new PhoneCounterparty(c.Str("id") ?? "", c.Str("name") ?? "", c.Str("kind"), c.Strings("tags")) : null,
            o.Int("matches"),
            [.. o.Objects("visits").Select(v => new PhoneCallerVisit(
                v.Str("id") ?? "", v.Str("at"), v.Str("status"), v.Long("createdAtMs"), v.Int("partySize")))],
            [.. o.Objects("orders").Select(v => new PhoneCallerOrder(
                v.Str("id") ?? "", v.Long("atMs") ?? v.TimeMs("at"), v.Double("total"), v.Str("number"), v.Str("status")))],
            callbacks?.Int("open"), o.Int("lastCalls"), o.TimeMs("lastCallAt"),
            o.Bool("limited") == true, o.Bool("partial") == true);
    }

    /// <summary>
    /// Сведения о сотруднике: роль, области локаций (пустые значения отбрасываются) и разделы роли.
    /// </summary>
    public static PhoneStaffMe StaffMe(JsonElement o)
    {
        // roleDoc holds locationScope and sections.
        var roleDoc = o.Obj("roleDoc");
        // Blank entries are removed from the scope, and a scope left empty becomes null below.
        var scope = roleDoc is { } rd
            ? rd.Strings("locationScope")?.Where(static s => !string.IsNullOrWhiteSpace(s)).ToList()
            : null;
        var isEmployee = o.Bool("isEmployee") == true;
        var ownerId = o.Str("ownerId") ?? "";
        var sub = o.Str("sub") ?? "";
        var role = o.Str("role") ?? "";
        var name = o.Str("name");
        var locationId = o.Str("locationId");
        var locationScope = scope is { Count: > 0 } ? scope : null;
        // locationIds drops blanks and duplicates and is never null; an empty list means no ids.
        var locationIds = o.Strings("locationIds")?.Where(static s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList() ?? [];
        var roleId = o.Str("roleId");
        // sections is null when roleDoc is missing or has no sections array.
        var sections = roleDoc is { } roleDocSections ? roleDocSections.Strings("sections") : null;
        return new PhoneStaffMe(isEmployee, ownerId, sub, role, name, locationId, locationScope, locationIds, roleId, sections);
    }

    /// <summary>Значение свойства объекта; не объект, нет свойства или <c>null</c> — <c>null</c>.</summary>
    internal static JsonElement? Prop(this JsonElement o, string key) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null
            ? v : null;

    /// <summary>Свойство-объект; иное — <c>null</c>.</summary>
    internal static JsonElement? Obj(this JsonElement o, string key) =>
        o.Prop(key) is { ValueKind: JsonValueKind.Object } v ? v : null;

    /// <summary>Непустая строка или число как текст; иное — <c>null</c>.</summary>
    internal static string Str(this JsonElement o, string key) => o.Prop(key) switch
    {
        { ValueKind: JsonValueKind.String } v => v.GetString() is { Length: > 0 } s ? s : null,
        { ValueKind: JsonValueKind.Number } v => v.GetRawText(),
        _ => null,
    };

    /// <summary>
    /// Only literal true and false count; the string "true", the number 1 and null all give null.
    /// </summary>
    internal static bool? Bool(this JsonElement o, string key) => o.Prop(key)?.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    /// <summary>Целое из числа (дробное усекается) или из строки с целым числом.</summary>
    internal static long? Long(this JsonElement o, string key)
    {
        // Missing, JSON null, or a non-object source gives null.
        if (o.Prop(key) is not { } v) return null;
        if (v.ValueKind == JsonValueKind.Number)
        {
            // Integers in long range are returned unchanged.
            if (v.TryGetInt64(out var l)) return l;
            // A fraction is truncated toward zero: 12.9 gives 12, -3.7 gives -3; NaN or infinite
            // values do not pass IsFinite.
            if (v.TryGetDouble(out var d) && double.IsFinite(d)) return (long)d;
        }
        else if (v.ValueKind == JsonValueKind.String
            && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        // Strings such as " 42" or "-5" are parsed with NumberStyles.Integer; "12.5" and booleans
        // give null.
        return null;
    }

    /// <summary>
    /// Values outside int range give null rather than wrapping: 3000000000 gives null, 12.9 gives
    /// 12.
    /// </summary>
    internal static int? Int(this JsonElement o, string key) =>
        o.Long(key) is { } l && l >= int.MinValue && l <= int.MaxValue ? (int)l : null;

    /// <summary>
    /// Unlike Long, strings are not parsed; only JSON numbers yield a value.
    /// </summary>
    internal static double? Double(this JsonElement o, string key) =>
        o.Prop(key) is { ValueKind: JsonValueKind.Number } v && v.TryGetDouble(out var d) ? d : null;

    /// <summary>Время в мс: число, строка с целым числом или дата (без зоны — UTC).</summary>
    internal static long? TimeMs(this JsonElement o, string key)
    {
        // JSON null or a missing key gives null.
        if (o.Prop(key) is not { } v) return null;
        // Numbers delegate to Long, so fractions are truncated.
        if (v.ValueKind == JsonValueKind.Number) return o.Long(key);
        if (v.ValueKind != JsonValueKind.String) return null;
        // Digit-only strings are taken as milliseconds before any date parsing is tried.
        if (long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)) return ms;
        // AssumeUniversal treats text without an offset as UTC; an explicit offset is honoured;
        // unparseable text gives null.
        return DateTimeOffset.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToUnixTimeMilliseconds() : null;
    }

    /// <summary>Объекты массива; нет массива — пусто.</summary>
    internal static IEnumerable<JsonElement> Objects(this JsonElement o, string key) =>
        o.Prop(key) is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Where(static e => e.ValueKind == JsonValueKind.Object).ToList()
            : new List<JsonElement>();

    /// <summary>Строки массива; нет массива — <c>null</c>.</summary>
    internal static IReadOnlyList<string> Strings(this JsonElement o, string key) =>
        o.Prop(key) is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Where(static e => e.ValueKind == JsonValueKind.String).Select(static e => e.GetString()).ToList()
            : null;

    /// <summary>
    /// Запись номерника: без <c>contactId</c> или <c>name</c> — <c>null</c>. Счёт телефонов не ниже 1.
    /// </summary>
    public static PhoneNumberBook NumberBook(JsonElement? o)
    {
        // A book entry needs contactId and name.
        if (!(o is { ValueKind: JsonValueKind.Object } v && v.Str("contactId") is { } id
            && v.Str("name") is { } name)) return null;
        // phones is at least 1: missing or 0 gives 1, 3 stays 3; updatedBy contributes only its
        // name.
        return new PhoneNumberBook(id, name, v.Str("description"), v.Str("company"), v.Str("group"),
            Math.Max(1, v.Int("phones") ?? 1), v.TimeMs("updatedAt"), v.Obj("updatedBy") is { } ub ? ub.Str("name") : null);
    }

    /// <summary>Показываемое имя: без <c>name</c> — <c>null</c>; нет <c>src</c> — <c>book</c>.</summary>
    public static PhoneShownName ShownName(JsonElement? o)
    {
        // A name is required; src defaults to "book".
        if (!(o is { ValueKind: JsonValueKind.Object } v && v.Str("name") is { } n)) return null;
        return new PhoneShownName(n, v.Str("src") ?? "book");
    }

    /// <summary>
    /// История по номеру: нет объекта — пустая страница без записей.
    /// </summary>
    public static PhoneNumberHistory NumberHistory(JsonElement? o)
    {
        // A missing history gives null items, cursor, scope and time, with both flags false.
        if (!(o is { ValueKind: JsonValueKind.Object } v)) return new PhoneNumberHistory(null, null, null, false, null, false);
        // Every item goes through PbxLogEntry, so entries are not filtered.
        return new PhoneNumberHistory(v.Objects("items").Select(static l => PbxLogEntry(l)).ToList(),
            v.Str("nextBefore"), v.Str("scope"), v.Bool("atCap") == true, v.TimeMs("at"),
            v.Bool("recordedPartial") == true);
    }

    /// <summary>Карточка номера: запись номерника, показываемое имя, право правки, карточка звонящего, история и возможности CRM.</summary>
    public static PhoneNumberCard NumberCard(JsonElement o) => new(
        NumberBook(o.Obj("book")),
        ShownName(o.Obj("shownName")),
        o.Bool("editable") == true,
        o.Obj("caller") is { } cd ? CallerCard(cd) : null,
        NumberHistory(o.Obj("history")),
        o.Bool("partial") == true,
        o.Obj("crm") is { } crm ? new PhoneCrmCaps(
            crm.Bool("create") == true, crm.Bool("link") == true, crm.Bool("kinds") == true) : null);

    /// <summary>
    /// Поиск в CRM: элемент без <c>id</c> пропускается; нет <c>total</c> — число найденных.
    /// </summary>
    public static PhoneCrmSearch CrmSearch(JsonElement o)
    {
        // Hits need id; name defaults to "", kind to "person" and roles to an empty array.
        var hits = o.Objects("items").Where(static h => h.Str("id") is not null).Select(static h => new PhoneCrmHit(
            h.Str("id"), h.Str("name") ?? "", h.Str("kind") ?? "person",
            h.Strings("roles") ?? Array.Empty<string>(),
            h.Bool("linked") == true)).ToList();
        // total falls back to the count of kept hits, after entries without id are removed.
        return new PhoneCrmSearch(hits, o.Int("total") ?? hits.Count);
    }

    /// <summary>
    /// Ответ сохранения записи номерника: операция (по умолчанию <c>update</c>), запись и показываемое имя.
    /// </summary>
    public static PhoneNumberSaveResult NumberSave(JsonElement o) =>
        new(o.Str("op") ?? "update", NumberBook(o.Obj("book")), ShownName(o.Obj("shownName")));

    /// <summary>
    /// Anchored at both ends, so the whole string must be 8 to 40 ASCII letters or digits:
    /// "abc12345" matches, "abc-1234" and "abc1234" do not.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9]{8,40}$")]
    private static partial Regex RingKeyRegex();

    /// <summary>Ключ звонка: 8–40 латинских букв и цифр.</summary>
    public static bool IsRingKey(string s) => s != null && RingKeyRegex().IsMatch(s);

    /// <summary>
    /// Блоки <c>ringing[]</c>: нет массива — <c>null</c>. Элемент без корректного <c>key</c> пропускается;
    /// без группы с <c>extension</c> блок остаётся без группы.
    /// </summary>
    public static IReadOnlyList<PhoneRingingBlock> RingingBlocks(JsonElement o)
    {
        // A missing or non-array ringing gives null, while an empty array gives an empty list.
        if (o.Prop("ringing") is not { ValueKind: JsonValueKind.Array } arr) return null;
        var res = new List<PhoneRingingBlock>();
        foreach (var v in arr.EnumerateArray())
        {
            if (v.ValueKind != JsonValueKind.Object) continue;
            // Blocks with a missing key, or one that fails IsRingKey, are skipped.
            if (v.Str("key") is not { } ringKey || !IsRingKey(ringKey)) continue;
            // A group needs extension; its name defaults to that extension, and queue is true only
            // on a literal true.
            var group = v.Obj("group") is { } g && g.Str("extension") is { } ext
                ? new PhoneRingGroup(ext, g.Str("name") ?? ext, g.Bool("queue") == true)
                : null;
            // Names are trimmed, blanks dropped and duplicates removed ordinally in first-seen
            // order: [" 101","101","",102] gives ["101"], since the number 102 is not a string.
            var ringing = v.Prop("ringing") is { ValueKind: JsonValueKind.Array } ria
                ? ria.EnumerateArray().Where(static e => e.ValueKind == JsonValueKind.String)
                    .Select(static e => e.GetString()?.Trim() ?? "").Where(static s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList()
                : new List<string>();
            // answered is true on a literal true or whenever answeredBy is present. waitSec and
            // queueWaitSec are kept only when zero or more, queuePosition only when positive.
            res.Add(new PhoneRingingBlock(ringKey, group,
                v.Str("startedAt"), ringing, v.Str("answeredBy"), v.Str("answeredAt"),
                v.Bool("answered") == true || v.Str("answeredBy") != null,
                v.Obj("plan") is { } pn ? RingingPlan(pn) : null,
                v.Int("waitSec") is >= 0 and var ws ? ws : null,
                v.Int("queuePosition") is > 0 and var qp ? qp : null,
                v.Int("queueWaitSec") is >= 0 and var qw ? qw : null,
                v.Str("handedTo"), v.Str("handedAt")));
        }
        return res;
    }

    /// <summary>Разбор плана вызова <c>ringing[].plan</c>: без <c>kind</c> или без строк — <c>null</c>.</summary>
    public static PhoneRingingPlan? RingingPlan(JsonElement p)
    {
        // A plan needs a kind.
        if (p.Str("kind") is not { } kind) return null;
        var rows = new List<PhoneRingingPlanRow>();
        // seen keeps the first row for each extension; later rows with the same extension are
        // ignored.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in p.Objects("rows"))
        {
            if (r.Str("extension") is not { } ext || !seen.Add(ext)) continue;
            var runs = new List<PhoneRingingRun>();
            // Only two-element arrays become runs, and only when start is zero or more and end
            // exceeds it: [3,3] and [5,2] are dropped, and ["a",4] too, because IntAt gives -1.
            if (r.Prop("runs") is { ValueKind: JsonValueKind.Array } ra)
                foreach (var run in ra.EnumerateArray())
                    if (run.ValueKind == JsonValueKind.Array && run.GetArrayLength() == 2)
                    {
                        var rs = IntAt(run, 0);
                        var re = IntAt(run, 1);
                        if (rs >= 0 && re > rs) runs.Add(new PhoneRingingRun(rs, re));
                    }
            rows.Add(new PhoneRingingPlanRow(ext, runs, r.Str("state") ?? "pending", r.Str("skipReason")));
        }
        // A plan with no valid rows is null.
        if (rows.Count == 0) return null;
        var fb = p.Obj("fallback");
        // A fallback needs both kind and atSec as an integer.
        var fallback = fb is { } f && f.Str("kind") is { } fk && f.Int("atSec") is { } fa
            ? new PhoneRingingPlanFallback(fk, fa, f.Str("extension")) : null;
        // slotSec and totalSec must be positive, shiftSec is clamped to at least 0, and atSec is
        // kept only when zero or more.
        return new PhoneRingingPlan(kind,
            p.Int("slotSec") is > 0 and var ss ? ss : null,
            p.Int("totalSec") is > 0 and var ts ? ts : null,
            p.Str("startedAt"),
            Math.Max(0, p.Int("shiftSec") ?? 0),
            p.Int("atSec") is >= 0 and var a ? a : null,
            rows, fallback);
    }

    /// <summary>
    /// Мои активные вызовы <c>myCalls[]</c>: нет массива — <c>null</c>. Элемент без корректного <c>key</c> пропускается.
    /// </summary>
    public static IReadOnlyList<PhoneMyCall>? MyCalls(JsonElement o)
    {
        // A missing or non-array myCalls gives null, an empty array an empty list.
        if (o.Prop("myCalls") is not { ValueKind: JsonValueKind.Array } arr) return null;
        var res = new List<PhoneMyCall>();
        foreach (var v in arr.EnumerateArray())
        {
            if (v.ValueKind != JsonValueKind.Object) continue;
            if (v.Str("key") is not { } callKey || !IsRingKey(callKey)) continue;
            // A secretary needs a stage listed in PhoneMySecretary.Stages; canReturn is honoured
            // only when that stage is "connected".
            PhoneMySecretary? sec = v.Obj("secretary") is { } s && s.Str("stage") is { } stage
                && PhoneMySecretary.Stages.Contains(stage)
                    ? new PhoneMySecretary(stage, stage == "connected" && s.Bool("canReturn") == true)
                    : null;
            // state defaults to "talking"; recording is true only on a literal true.
            res.Add(new PhoneMyCall(callKey, v.Str("state") ?? "talking", v.Str("since"),
                v.Str("direction"), v.Bool("recording") == true, sec));
        }
        return res;
    }

    /// <summary>
    /// Сообщение о входящих вызовах: версия <c>v</c> должна быть 1, нужны <c>loc</c> и массив <c>ringing</c>;
    /// иначе, как и при битом JSON, — <c>null</c>.
    /// </summary>
    public static PhonePbxRinging? PbxRinging(string body)
    {
        try
        {
            // The document is disposed when the method returns; the result is built from strings
            // and numbers read before that.
            using var doc = JsonDocument.Parse(body);
            var o = doc.RootElement;
            // Int also accepts the string "1", so that form passes the version check.
            if (o.ValueKind != JsonValueKind.Object || o.Int("v") != 1) return null;
            // An empty ringing array still counts, giving a message with no blocks.
            if (o.Str("loc") is not { } loc || RingingBlocks(o) is not { } ring) return null;
            return new PhonePbxRinging(loc, o.Long("rev"), o.TimeMs("at"), ring, AnsweredByDisplay(o));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Способ показа ответившего (<c>answeredByDisplay</c>): неизвестное значение — <c>null</c>.
    /// </summary>
    public static string AnsweredByDisplay(JsonElement o) =>
        o.Str("answeredByDisplay") is { } d && PhoneAnsweredByDisplay.All.Contains(d) ? d : null;

    /// <summary>
    /// Reads one end of a run; callers check first that the array has exactly two elements.
    /// </summary>
    private static int IntAt(JsonElement arr, int i)
    {
        var v = arr[i];
        // Returns -1 for a non-number or a value outside int range, which RingingPlan's start
        // check then rejects.
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var x) ? x : -1;
    }
}
