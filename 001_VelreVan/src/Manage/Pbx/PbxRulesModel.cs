using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.SelfServe;

namespace VelreVan.Manage.Pbx;

/// <summary>One command centre for the firm's call rules. Pure model: no provider-domain
/// knowledge, no Avalonia. Reads the already-primed per-org canon, builds exact edit patches,
/// grey states and plain-words summaries. The UI layer owns loading, refresh, optimistic save.</summary>
public static class PbxRulesModel
{
    /// <summary>Fixed display order — small and daily first, translation and security later. The
    /// hours wizard always stays reachable (PBX301 law).</summary>
    public static readonly IReadOnlyList<PbxRuleCard> Cards =
    [
        PbxRuleCard.Translate,
        PbxRuleCard.Intercom,
        PbxRuleCard.Recording,
        PbxRuleCard.Presence,
        PbxRuleCard.Connection,
        PbxRuleCard.Security,
        PbxRuleCard.Hours,
    ];

    /// <summary>The host-side ask set.</summary>
    public static readonly string[] Notices = ["auto", "screen", "voice", "beep", "consent"];

    /// <summary>Stable ids for the filter box. These are deep-link ids, never translation keys.</summary>
    public static string RowId(PbxRuleCard c) => "pm_rules_" + c.ToString().ToLowerInvariant();

    /// <summary>Card title resource key.</summary>
    public static string TitleKey(PbxRuleCard c) => c switch
    {
        PbxRuleCard.Translate => "pmRuleTranslateTitle",
        PbxRuleCard.Intercom => "pmRuleIntercomTitle",
        PbxRuleCard.Recording => "pmRuleRecordingTitle",
        PbxRuleCard.Presence => "pmRulePresenceTitle",
        PbxRuleCard.Connection => "pmRuleConnectionTitle",
        PbxRuleCard.Security => "pmRuleSecurityTitle",
        _ => "pmRuleHoursTitle",
    };

    /// <summary>Right that gates editing.</summary>
    public static string Right(PbxRuleCard c) => c switch
    {
        PbxRuleCard.Translate => "policy.callTranslate",
        PbxRuleCard.Intercom => "policy.intercom",
        PbxRuleCard.Recording => "policy.recording",
        PbxRuleCard.Presence => "policy.presence",
        PbxRuleCard.Connection => "policy.connection",
        PbxRuleCard.Security => "security.view",
        _ => "wizard.hours",
    };

    /// <summary>Card id parsed back from a row id.</summary>
    public static PbxRuleCard? CardOf(string id) => Enum.TryParse<PbxRuleCard>(
        id?.StartsWith("pm_rules_", StringComparison.Ordinal) == true ? id["pm_rules_".Length..] : id,
        ignoreCase: true, out var c)
        && Enum.IsDefined(c) ? c : null;

    /// <summary>The translation card from a <c>translate.get</c> reply.</summary>
    public static PbxTranslateInfo Translate(JsonElement r)
    {
        var s = PhoneJson.Obj(r, "settings") ?? default;
        // Role array, legacy "people", missing field, empty role list, or any unknown value → "all",
        // so the editor never invents a stricter rule.
        var who = PhoneJson.Prop(s, "whoMay") is { } w
            ? w.ValueKind == JsonValueKind.Array
                ? (w.GetArrayLength() > 0 ? "roles" : "all")
                : w.ValueKind == JsonValueKind.String && w.GetString() == "people"
                    ? "people"
                    : "all"
            : "all";
        // Roles are read whatever Who is. TranslateBody sends them only when Who is "roles".
        var roles = PhoneJson.Strings(s, "whoMay") ?? Array.Empty<string>();
        var cap = PhoneJson.Double(s, "monthlyCapUsd");
        // A cap of zero, a negative cap or no cap reads as no cap. Otherwise it is rounded to
        // cents the same way TryCap rounds typed input, so an unchanged value does not count as
        // drift.
        var policy = new PbxTranslatePolicy(
            PhoneJson.Bool(s, "enabled") == true,
            who,
            roles,
            OneOf(PhoneJson.Str(s, "originalAudio"), "duck", "duck", "mute", "keep"),
            PhoneJson.Bool(s, "disclose") != false,
            cap is > 0 ? Math.Round((decimal)cap.Value, 2) : null,
            PhoneJson.Str(s, "preroll") == "on",
            PhoneJson.Bool(s, "allowRu") == true);
        var i = PhoneJson.Obj(s, "intercom");
        var intercom = i is { } iv ? Intercom(iv) : PbxIntercomPolicy.Default;
        var price = PhoneJson.Obj(r, "price");
        return new PbxTranslateInfo(
            policy, intercom,
            PhoneJson.Bool(r, "supported") != false,
            PhoneJson.Str(r, "reason"),
            PhoneJson.Str(r, "cloud"),
            PhoneJson.Bool(r, "dedicated") == true,
            PhoneJson.Bool(r, "featureSupported") != false,
            price is { } pv ? PhoneJson.Double(pv, "chargeUsdPerMinuteTwoWay") : null,
            PhoneJson.Obj(r, "month") is { } m ? PhoneJson.Double(m, "chargedUsd") : null,
            PhoneJson.Long(r, "rev"));
    }

    /// <summary>Standing interpreter. Missing fields keep the defaults: speech improvement
    /// Auto and cabin hearing Normal.</summary>
    private static PbxIntercomPolicy Intercom(JsonElement i)
    {
        // Unlike whoMay, whose fallback is "all", a missing, empty or unknown standRoles reads as
        // "none". Only the exact string "all" gives "all".
        var stand = PhoneJson.Prop(i, "standRoles") is { } v
            ? v.ValueKind == JsonValueKind.Array
                ? (v.GetArrayLength() > 0 ? "roles" : "none")
                : v.ValueKind == JsonValueKind.String && v.GetString() == "all" ? "all" : "none"
            : "none";
        var a = PhoneJson.Obj(i, "audio");
        var l = PhoneJson.Obj(i, "listen");
        return new PbxIntercomPolicy(
            PhoneJson.Bool(i, "enabled") == true,
            PhoneJson.Str(i, "defaultGuestLang"),
            PhoneJson.Bool(i, "journal") == true,
            stand,
            PhoneJson.Strings(i, "standRoles") ?? Array.Empty<string>(),
            OneOf(a is { } av ? PhoneJson.Str(av, "denoise") : null, "auto", "auto", "strong", "off"),
            a is not { } av2 || PhoneJson.Bool(av2, "autoVolume") != false,
            OneOf(l is { } lv ? PhoneJson.Str(lv, "mode") : null, "near", "all", "near", "touch"),
            OneOf(l is { } lv2 ? PhoneJson.Str(lv2, "zone") : null, "normal", "close", "normal", "wide"))
        {
            // Guest mode is on only with an explicit true inside a guest object.
            GuestEnabled = PhoneJson.Obj(i, "guest") is { } g && PhoneJson.Bool(g, "enabled") == true,
        };
    }

    /// <summary>Recordings card from canon.get. Missing field → the written defaults.</summary>
    public static PbxRecordingPolicy Recording(JsonElement canon)
        => PhoneJson.Obj(canon, "recording") is { } r
            ? new PbxRecordingPolicy(
                PhoneJson.Bool(r, "enabled") == true,
                OneOf(PhoneJson.Str(r, "scope"), "all", "all", "inbound", "operator"),
                Math.Max(0, PhoneJson.Int(r, "retentionDays") ?? 30))
            : PbxRecordingPolicy.Default;

    /// <summary>Operator-facing recording settings, the world-law floor and the effective ask
    /// from the per-org endpoint.</summary>
    public static PbxRecordButtonInfo RecordButton(JsonElement r)
    {
        var s = PhoneJson.Obj(r, "settings") ?? default;
        // Operator ids are sorted and de-duplicated here so that RecordButtonBody's SequenceEqual
        // ignores order. The edited list must be built the same way, or a reorder counts as a
        // change.
        var policy = new PbxRecordButton(
            PhoneJson.Bool(s, "enabled") == true,
            OneOf(PhoneJson.Str(s, "access"), "all", "all", "list"),
            Sorted(PhoneJson.Strings(s, "operatorIds")),
            OneOf(PhoneJson.Str(s, "notice"), "auto", Notices));
        var law = PhoneJson.Obj(r, "law");
        // A top-level country wins over the one inside the law object.
        return new PbxRecordButtonInfo(
            policy,
            PhoneJson.Str(r, "country") ?? (law is { } l ? PhoneJson.Str(l, "country") : null),
            law is { } lv ? PhoneJson.Str(lv, "verdict") : null,
            law is { } lv2 && PhoneJson.Bool(lv2, "known") == true,
            law is { } lv3 ? PhoneJson.Str(lv3, "noticeMinimum") : null,
            PhoneJson.Bool(r, "dedicated") == true,
            PhoneJson.Bool(r, "featureSupported") != false,
            PhoneJson.Long(r, "rev"))
        {
            // The effective notice has its own fallback, "voice", and does not allow "auto". An
            // absent or "auto" value therefore shows as "voice", not as the setting's "auto"
            // default.
            EffectiveNotice = OneOf(PhoneJson.Str(r, "effectiveNotice"), "voice", "screen", "voice", "beep", "consent"),
            BeepSec = Math.Max(0, PhoneJson.Int(s, "beepSec") ?? 0),
            LawAsOf = law is { } lv4 ? PhoneJson.Str(lv4, "asOf") : null,
        };
    }

    /// <summary>Presence card. A missing button reads as open to all — see
    /// <c>PbxPresenceButton.Same</c> for the write-back comparison.</summary>
    public static PbxPresencePolicy Presence(JsonElement r)
    {
        // A missing policy leaves all three buttons open to all.
        var p = PhoneJson.Obj(r, "policy") ?? default;
        PbxPresenceButton B(string key)
        {
            if (PhoneJson.Obj(p, key) is not { } b) return PbxPresenceButton.All;
            return new PbxPresenceButton(
                OneOf(PhoneJson.Str(b, "access"), "all", "all", "list", "none"),
                Sorted(PhoneJson.Strings(b, "operatorIds")));
        }
        // Sorting by extension length and then ordinally gives numeric order for digit-only
        // extensions ("9", "10", "20", "101"). An empty extension sorts first. Entries without an
        // id are dropped.
        var ops = PhoneJson.Objects(r, "operators")
            .Select(o =>
            {
                if (PhoneJson.Str(o, "id") is not { } id) return null;
                return new PbxRuleOperator(
                    id,
                    PhoneJson.Str(o, "extension") ?? "",
                    PhoneJson.Str(o, "displayName") ?? PhoneJson.Str(o, "extension") ?? id,
                    PhoneJson.Bool(o, "enabled") != false);
            })
            .OfType<PbxRuleOperator>()
            .OrderBy(o => o.Extension.Length)
            .ThenBy(o => o.Extension, StringComparer.Ordinal)
            .ToList();
        return new PbxPresencePolicy(B("onSite"), B("dnd"), B("autoAnswer"), ops, PhoneJson.Long(r, "rev"));
    }

    /// <summary>Auto-answer watchdog card from aa.watch.get. Default ON.</summary>
    public static PbxAaWatch AaWatch(JsonElement r)
    {
        // Enabled defaults to on, but featureSupported needs an explicit true here, while the
        // other cards treat a missing featureSupported as supported.
        var w = new PbxAaWatch(
            PhoneJson.Obj(r, "settings") is not { } e || PhoneJson.Bool(e, "enabled") != false,
            PhoneJson.Bool(r, "dedicated") == true,
            PhoneJson.Bool(r, "featureSupported") == true,
            PhoneJson.Long(r, "rev"));
        // A missing windowSec reads as 5 and the value is clamped to 3..8, so 10 becomes 8 and 1
        // becomes 3.
        return w with { WindowSec = Math.Clamp(PhoneJson.Obj(r, "settings") is { } s ? PhoneJson.Int(s, "windowSec") ?? 5 : 5, 3, 8) };
    }

    /// <summary>Connection card from canon.get. Self-service toggles read true when absent, up to
    /// 5 devices by default; external asking is on only for a key or any-key mode.</summary>
    public static PbxConnectionRules Connection(JsonElement canon)
    {
        var p = PhoneJson.Obj(canon, "connectionPolicy") ?? default;
        var ss = PhoneJson.Obj(p, "selfService");
        var external = PhoneJson.Obj(p, "confirm") is { } cf ? PhoneJson.Obj(cf, "external") : null;
        var asking = external is { } ev ? PhoneJson.Str(ev, "mode") : null;
        // Only mode "key" or "any" counts as asking. Any other mode, or a missing one, reads as
        // off, and turning it on always writes mode "key".
        var pressAsk = asking is "key" or "any";
        var devices = ss is not { } s || PhoneJson.Bool(s, "devices") != false;
        // A missing maxDevices reads as 5 and the value is clamped to 1..10. ConnectionPatch
        // clamps the same range on write.
        var maxDevices = Math.Clamp(ss is { } s2 ? PhoneJson.Int(s2, "maxDevices") ?? 5 : 5, 1, 10);
        var outboundDefault = ss is not { } s3 || PhoneJson.Bool(s3, "outboundDefault") != false;
        var ownSchedule = ss is not { } s4 || PhoneJson.Bool(s4, "schedule") != false;
        // Clone keeps the external object usable after the reply's JsonDocument is disposed,
        // because ConnectionPatch reads its key and timeout later.
        return new PbxConnectionRules(devices, maxDevices, outboundDefault, ownSchedule, pressAsk,
            external?.Clone());
    }

    /// <summary>Security card from canon.get (PBX196): persistent trusted prefixes and the unblock log.</summary>
    public static PbxSecurity Security(JsonElement canon)
    {
        var s = PhoneJson.Obj(canon, "security") ?? default;
        var trusted = PhoneJson.Strings(s, "trustedIps") ?? Array.Empty<string>();
        // Newest first.
        var log = PhoneJson.Objects(s, "unblock")
            .Select(u => PhoneJson.Str(u, "address") is not { } a
                ? null
                : new PbxUnblocked(a, PhoneJson.Str(u, "at")))
            .OfType<PbxUnblocked>()
            .OrderByDescending(u => u.At, StringComparer.Ordinal)
            .ToList();
        return new PbxSecurity(trusted, log);
    }

    /// <summary>Host-synchronized operator list for staff pickers.</summary>
    public static IReadOnlyList<PbxRuleOperator> Operators(JsonElement canon)
        => PhoneJson.Objects(canon, "operators")
            .Select(o =>
            {
                // Same mapping and order as the operator list built in Presence, so both pickers
                // show the same order.
                if (PhoneJson.Str(o, "id") is not { } id) return null;
                return new PbxRuleOperator(
                    id,
                    PhoneJson.Str(o, "extension") ?? "",
                    PhoneJson.Str(o, "displayName") ?? PhoneJson.Str(o, "extension") ?? id,
                    PhoneJson.Bool(o, "enabled") != false);
            })
            .OfType<PbxRuleOperator>()
            .OrderBy(o => o.Extension.Length)
            .ThenBy(o => o.Extension, StringComparer.Ordinal)
            .ToList();

    /// <summary>The operator id of a staff member. Bridge rules save only when the person has one.</summary>
    public static string? OperatorOfPerson(JsonElement canon, string staffSub)
        => PhoneJson.Objects(canon, "operators")
            .FirstOrDefault(o => PhoneJson.Str(o, "staffSub") == staffSub) is { ValueKind: JsonValueKind.Object } op
            ? PhoneJson.Str(op, "id")
            : null;

    /// <summary>The revision a mutating reply carries — the optimistic-save roots.</summary>
    public static long? RevOf(JsonElement response) => PhoneJson.Long(response, "rev");

    /// <summary>Exact, card-scoped translation patch. Only drifted fields are sent, so two
    /// windows can never stomp each other's unrelated answer. Turning AllowRu ON also sends
    /// <c>ruConsent</c>.</summary>
    public static JsonObject? TranslateBody(PbxTranslatePolicy was, PbxTranslatePolicy now,
        bool ruConsent = false)
    {
        var p = new JsonObject();
        if (now.Enabled != was.Enabled) p["enabled"] = now.Enabled;
        // A change to the roles list alone also rewrites whoMay. The list is sent only when Who is
        // "roles"; otherwise the plain string is sent.
        if (now.Who != was.Who || !now.Roles.SequenceEqual(was.Roles))
            p["whoMay"] = now.Who == "roles"
                ? new JsonArray(now.Roles.Select(x => (JsonNode?)x).ToArray())
                : (JsonNode)now.Who;
        if (now.OriginalAudio != was.OriginalAudio) p["originalAudio"] = now.OriginalAudio;
        if (now.Disclose != was.Disclose) p["disclose"] = now.Disclose;
        // Clearing the cap sends an explicit JSON null, not an omitted key.
        if (now.MonthlyCapUsd != was.MonthlyCapUsd) p["monthlyCapUsd"] = now.MonthlyCapUsd;
        if (now.Preroll != was.Preroll) p["preroll"] = now.Preroll ? "on" : "off";
        if (now.AllowRu != was.AllowRu)
        {
            p["allowRu"] = now.AllowRu;
            // ruConsent goes out only when the switch is being turned on. Turning it off sends
            // allowRu false alone.
            if (now.AllowRu) p["ruConsent"] = ruConsent;
        }
        // Null means nothing drifted and no request should be sent.
        return p.Count == 0 ? null : new JsonObject { ["callTranslate"] = p };
    }

    /// <summary>Exact “Interpreter for staff” patch.</summary>
    public static JsonObject? IntercomBody(PbxIntercomPolicy was, PbxIntercomPolicy now)
    {
        var p = new JsonObject();
        if (now.Enabled != was.Enabled) p["enabled"] = now.Enabled;
        if (now.DefaultGuestLang != was.DefaultGuestLang) p["defaultGuestLang"] = now.DefaultGuestLang;
        if (now.Journal != was.Journal) p["journal"] = now.Journal;
        // Stand "none" writes JSON null, and the reader maps null or a missing field back to
        // "none". A "roles" stand with an empty list reads back as "none".
        if (now.Stand != was.Stand || !now.StandRoles.SequenceEqual(was.StandRoles))
            p["standRoles"] = now.Stand switch
            {
                "all" => "all",
                "roles" => new JsonArray(now.StandRoles.Select(x => (JsonNode?)x).ToArray()),
                _ => null,
            };
        // The audio and listen sub-objects carry only drifted fields and are attached only when
        // non-empty.
        var a = new JsonObject();
        if (now.Denoise != was.Denoise) a["denoise"] = now.Denoise;
        if (now.AutoVolume != was.AutoVolume) a["autoVolume"] = now.AutoVolume;
        if (a.Count > 0) p["audio"] = a;
        var l = new JsonObject();
        if (now.Listen != was.Listen) l["mode"] = now.Listen;
        if (now.Zone != was.Zone) l["zone"] = now.Zone;
        if (l.Count > 0) p["listen"] = l;
        if (now.GuestEnabled != was.GuestEnabled) p["guest"] = new JsonObject { ["enabled"] = now.GuestEnabled };
        // Nested under callTranslate.intercom, the same top key TranslateBody uses.
        return p.Count == 0 ? null : new JsonObject { ["callTranslate"] = new JsonObject { ["intercom"] = p } };
    }

    /// <summary>Exact recordings.set body: a changed card sends the whole (small) policy object.</summary>
    public static JsonObject? RecordingBody(PbxRecordingPolicy was, PbxRecordingPolicy now)
        => now == was ? null : new JsonObject
        {
            ["enabled"] = now.Enabled,
            ["scope"] = now.Scope,
            ["retentionDays"] = Math.Max(0, now.RetentionDays),
        };

    /// <summary>Exact recordOnDemand body: only drifted sub-fields, wrapped in the canon
    /// patch.</summary>
    public static JsonObject? RecordButtonBody(PbxRecordButton was, PbxRecordButton now)
    {
        var p = new JsonObject();
        if (now.Enabled != was.Enabled) p["enabled"] = now.Enabled;
        if (now.Access != was.Access) p["access"] = now.Access;
        if (!now.OperatorIds.SequenceEqual(was.OperatorIds))
            p["operatorIds"] = new JsonArray(now.OperatorIds.Select(x => (JsonNode?)x).ToArray());
        if (now.Notice != was.Notice) p["notice"] = now.Notice;
        return p.Count == 0 ? null : new JsonObject { ["recordOnDemand"] = p };
    }

    /// <summary>Exact presence body: only the button objects that drifted.</summary>
    public static JsonObject? PresenceBody(PbxPresencePolicy was, PbxPresencePolicy now)
    {
        var o = new JsonObject();
        void B(string key, PbxPresenceButton a, PbxPresenceButton b)
        {
            // Same alone decides whether this button is written. The field checks below only pick
            // which fields go out.
            if (a.Same(b)) return;
            var jo = new JsonObject();
            if (a.Access != b.Access) jo["access"] = b.Access;
            if (!a.OperatorIds.SequenceEqual(b.OperatorIds))
                jo["operatorIds"] = new JsonArray(b.OperatorIds.Select(i => (JsonNode?)i).ToArray());
            o[key] = jo;
        }
        B("onSite", was.OnSite, now.OnSite);
        B("dnd", was.Dnd, now.Dnd);
        B("autoAnswer", was.AutoAnswer, now.AutoAnswer);
        return o.Count == 0 ? null : new JsonObject { ["policy"] = o };
    }

    /// <summary>aa.watch.set body: only an actual toggle change.</summary>
    public static JsonObject? AaWatchBody(bool was, bool now)
        => was == now ? null : new JsonObject { ["aaWatch"] = new JsonObject { ["enabled"] = now } };

    /// <summary>Exact canon patch for the card's own policy subtree. A card with nothing
    /// changed never sends at all.</summary>
    public static JsonObject? ConnectionPatch(PbxConnectionRules was, PbxConnectionRules now)
    {
        var p = new JsonObject();
        var ss = new JsonObject();
        if (now.SelfDevices != was.SelfDevices) ss["devices"] = now.SelfDevices;
        if (now.MaxDevices != was.MaxDevices) ss["maxDevices"] = Math.Clamp(now.MaxDevices, 1, 10);
        if (now.PickLine != was.PickLine) ss["outboundDefault"] = now.PickLine;
        if (now.OwnSchedule != was.OwnSchedule) ss["schedule"] = now.OwnSchedule;
        if (ss.Count > 0) p["selfService"] = ss;
        if (now.Press1 != was.Press1)
        {
            // Turning confirmation on keeps the previous key only when it is a single character
            // from 0-9, * or #, and otherwise sends "1". The previous timeout is kept only within
            // 3..10 s and otherwise sends 5. Examples: key "12" becomes "1", timeoutSec 15 becomes
            // 5.
            var ext = now.Press1
                ? new JsonObject
                {
                    ["mode"] = "key",
                    ["key"] = was.ConfirmExternal is { } ke && PhoneJson.Str(ke, "key") is { Length: 1 } k
                              && "0123456789*#".Contains(k[0])
                        ? k
                        : "1",
                    ["timeoutSec"] = was.ConfirmExternal is { } kt
                                     && PhoneJson.Int(kt, "timeoutSec") is >= 3 and <= 10
                        ? PhoneJson.Int(kt, "timeoutSec")!.Value
                        : 5,
                }
                : new JsonObject { ["mode"] = "disabled" };
            p["confirm"] = new JsonObject { ["external"] = ext };
        }
        // Null when neither self-service nor confirmation changed, so an untouched card never
        // writes.
        return p.Count == 0 ? null : new JsonObject { ["patch"] = p };
    }

    /// <summary>security.unblock body (PBX196): the lockout escape. Invalid values (a syntactically
    /// broken literal, an unspecified address) are rejected here and still by the host.
    /// Trust sends the same single literal — never a computed network range.</summary>
    public static JsonObject? UnblockBody(string? address, bool trust = false)
    {
        var a = address?.Trim() ?? "";
        if (a.Length is > 45 or 0 || !IPAddress.TryParse(a, out var ip) || ip.Equals(IPAddress.Any)
            || ip.Equals(IPAddress.IPv6Any))
            return null;
        var body = new JsonObject { ["address"] = a };
        if (trust) body["trust"] = true;
        return body;
    }

    /// <summary>One plain line per card. Never a raw error: failed reads map to one neutral
    /// key and every grey state keeps its stable <c>why</c>.</summary>
    public static PbxRuleSummary Summary(PbxRuleCard card, PbxRulesData d, PhoneSsContext? ctx, PbxOverview o, PbxText t)
    {
        PbxRuleSummary Ok(string text, string? why = null) => new(card, text, why);
        // A read that has not failed yields a null text, so the card shows no line instead of an
        // error.
        PbxRuleSummary Unknown(bool failed) => Ok(failed ? t("pmWhyUnknown") : null!);
        switch (card)
        {
            case PbxRuleCard.Translate:
            {
                if (d.Translate is not { } tr) return Unknown(d.TranslateFailed);
                if (TranslateWhy(tr) is { } why) return Ok(t(why), why);
                if (!tr.Policy.Enabled) return Ok(t("pmRuleSumOff"));
                var who = tr.Policy.Who switch
                {
                    "roles" => "pmTrWhoRoles",
                    "people" => "pmTrWhoMarked",
                    _ => "pmTrWhoAll",
                };
                var text = t("pmRuleSumOn", ("who", t(who)));
                // The count is added only when the people list is loaded, and counts only those
                // set to "allow".
                if (tr.Policy.Who == "people" && d.People is { } people)
                    text += " · " + t("pmPeopleCount", ("n", people.Count(p => p.CallTranslate == "allow")));
                return Ok(text);
            }
            case PbxRuleCard.Intercom:
            {
                if (d.Translate is not { } tr) return Unknown(d.TranslateFailed);
                var i = tr.Intercom;
                // In this summary any stand other than "all" or "roles", including "none", shows
                // the marked-people wording.
                return Ok(i.Enabled
                    ? t("pmRuleSumOn", ("who", t(i.Stand switch
                    {
                        "all" => "pmTrWhoAll",
                        "roles" => "pmTrWhoRoles",
                        _ => "pmTrWhoMarked",
                    })))
                    : t("pmRuleSumOff"));
            }
            case PbxRuleCard.Recording:
            {
                if (d.Recording is not { } rec) return Unknown(d.CanonFailed);
                // The law floor outranks record.set.
                if (d.RecordButton?.Forbidden == true) return Ok(t("pmWhyLaw"), "pmWhyLaw");
                return Ok(rec.Enabled
                    ? t(rec.Scope switch
                    {
                        "inbound" => "pmRecInbound",
                        "operator" => "pmRecOperator",
                        _ => "pmRecAll",
                    })
                    : t("pmRuleSumOff"));
            }
            case PbxRuleCard.Presence:
            {
                if (d.Presence is not { } p) return Unknown(d.PresenceFailed);
                var parts = new List<string>();
                var buttons = new[]
                {
                    (p.OnSite, key: "pmPrHere"),
                    (p.Dnd, "pmPrDnd"),
                    (p.AutoAnswer, "pmPrAutoAnswer"),
                };
                foreach (var (b, key) in buttons)
                    if (b.Access != "none") parts.Add(t(key));
                return Ok(parts.Count == 0 ? t("pmPrNobody") : string.Join(", ", parts));
            }
            case PbxRuleCard.Connection:
            {
                // A missing connection always counts as failed. This card has no separate loading
                // state.
                if (d.Connection is not { } c) return Unknown(true);
                return Ok(c.SelfDevices
                    ? t("pmConSelf") + " · " + c.MaxDevices.ToString(CultureInfo.InvariantCulture)
                    : t("pmRuleSumOff"));
            }
            case PbxRuleCard.Security:
            {
                // Security never summarises its settings. It shows only a grey reason from the
                // view right.
                var st = PbxHubModel.State("security.view", ctx, o);
                if (!st.IsEnabled && st.Why is { } why) return Ok(t(why), why);
                return Ok(null!);
            }
            default:
            {
                var st = PbxHubModel.State("wizard.hours", ctx, o);
                if (!st.IsEnabled && st.Why is { } why) return Ok(t(why), why);
                return Ok(null!);
            }
        }
    }

    /// <summary>Editability of any card: rights, then the busy lock. Security is gated by the
    /// unblock right on top of that.</summary>
    public static PbxElementState Edit(PbxRuleCard card, PhoneSsContext? ctx, PbxOverview o, PbxRulesData d, bool busy)
    {
        if (ctx is null) return PbxElementState.Hidden;
        // A host-synchronized law floor hides even the Keep value, not just the relaxation.
        var lawBlocks = card == PbxRuleCard.Recording && d.RecordButton?.Forbidden == true
            ? new HashSet<string>(StringComparer.Ordinal) { "recording" }
            : null;
        var rights = PbxHubModel.RightsCtx(o, ctx) with { LawBlocks = lawBlocks };
        // Security is a local action (trust/unblock) on top of the card's host right.
        var r = card == PbxRuleCard.Security ? "security.unblock" : Right(card);
        var st = PbxManageRights.State(r, PbxCaps.From(ctx), rights);
        if (!st.IsEnabled) return st;
        // One in-card transaction at a time: every grey state already returned above.
        return busy ? PbxElementState.Off("pmWhyBusy") : st;
    }

    /// <summary>The AllowRu toggle's gate: its own right, grey while a write is in flight.</summary>
    public static PbxElementState AllowRu(PhoneSsContext? ctx, PbxOverview o, bool busy)
    {
        var st = PbxHubModel.State("policy.allowRu", ctx, o);
        // Busy greys the toggle only when it is otherwise enabled, so a rights reason still shows.
        return st.IsEnabled && busy ? PbxElementState.Off("pmWhyBusy") : st;
    }

    /// <summary>Watchdog toggle editability: the card's edit state plus the dedicated-box and
    /// firmware-support floors.</summary>
    public static PbxElementState Watchdog(PbxElementState edit, PbxAaWatch? w)
    {
        // Order matters: unknown data, then box type, then firmware, and only then the card's own
        // edit state.
        if (w is null) return PbxElementState.Off("pmWhyUnknown");
        if (!w.Dedicated) return PbxElementState.Off("pmWhyNotDedicated");
        if (!w.FeatureSupported) return PbxElementState.Off("pmWhyFirmware");
        return edit;
    }

    /// <summary>A profile can't translate → show the normalized daemon reason, never a raw
    /// route error.</summary>
    public static string? TranslateWhy(PbxTranslateInfo? t)
        => t is null || t.Supported ? null : PbxStaffModel.WhyKey(t.Reason ?? "unknown");

    /// <summary>A typed failure → the neutral translated key. A canon reload beats the generic key
    /// with the human "changed elsewhere" copy.</summary>
    public static string FailureKey(PbxManageException e) => e.Code switch
    {
        "recording_forbidden" or "notice_below_minimum" => "pmWhyLaw",
        "recording_requires_update" or "firmware_update_required" => "pmWhyFirmware",
        "security_requires_dedicated" => "pmWhyNotDedicated",
        "owner_only" => "pmWhyOwnerOnly",
        "invalid_address" => "pmSecBadAddress",
        "prompt_missing" => "pmWhyWebOnly",
        _ when e.Action == PbxErrorAction.ReloadCanon => "pmErrChangedElsewhere",
        _ => e.Key,
    };

    /// <summary>USD with a period decimal separator and no locale grouping. Adaptive precision so a
    /// sub-cent per-minute rate keeps its digits.</summary>
    public static string Usd(double v) => "$" + v.ToString(v < 1 ? "0.00##" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>Monthly-cap text parse: empty or zero clears, a value outside [0..100000] USD is
    /// rejected, the rest is rounded to cents.</summary>
    public static bool TryCap(string? text, out decimal? cap)
    {
        cap = null;
        // Every leading "$" is stripped and commas become periods, so "1,5" reads as 1.5, while
        // "1,000" becomes "1.000" and reads as 1, not one thousand.
        var s = (text ?? "").Trim().TrimStart('$').Replace(',', '.');
        if (s.Length == 0) return true;
        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            || v < 0 || v > 100000) return false;
        // Zero clears the cap just like empty text. Math.Round on decimal rounds half to even, so
        // "12.345" gives 12.34 and "12.355" gives 12.36.
        cap = v == 0 ? null : Math.Round(v, 2);
        return true;
    }

    /// <summary>Retention days text → [0..3650] integer.</summary>
    public static bool TryDays(string? text, out int days)
    {
        days = 0;
        // NumberStyles.None rejects signs, decimals and group separators, so "+30" and "1,000"
        // fail. days is 0 on failure.
        return int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out days)
               && days is >= 0 and <= 3650;
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Duck" falls back. The fallback need not be the
    /// first allowed value: listen mode falls back to "near" although "all" is listed first.
    /// </summary>
    private static string OneOf(string? v, string fallback, params string[] allowed)
        => v != null && allowed.Contains(v) ? v : fallback;

    /// <summary>Ordinal-sorted, de-duplicated copy, so an order-insensitive list compares equal.</summary>
    private static IReadOnlyList<string> Sorted(IReadOnlyList<string>? ids)
        => ids == null ? new List<string>() : ids.Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
}
