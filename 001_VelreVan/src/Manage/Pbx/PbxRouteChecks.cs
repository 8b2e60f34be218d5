/*
 * Explains how a call on one line is routed right now. From the server's routingNow answer it
 * takes the closed state, the skipped rules with their reasons, and the matched rule, then looks
 * rule ids up in the route list for names and answering text. Zone, Hours, TimezoneId and
 * ClosedText all read the routingNow object that Check first gets through RoutingNow.
 */
using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>経路の確認の結果 — 閉じの文、飛ばした経路の理由、当たった経路、受け方の文、
/// 掛け手次第か、誰も鳴らないか。</summary>
public sealed record PbxRouteCheck(string? Closed, IReadOnlyList<string> Skipped,
    string? Matched, string Result, bool DependsOnCaller, bool Nobody);

/// <summary>経路の確認の組み立て(サーバの今の経路の返事＋経路の台帳から、回線の着信が最初に当たる経路と理由をつなげる)。</summary>
public static class PbxRouteChecks
{
    public static JsonElement? RoutingNow(JsonElement obs) => PhoneJson.Obj(obs, "routingNow");

    /// <summary>回線の時計(routingNow.timezone)。返事に無い・未知なら端末の時刻。</summary>
    public static TimeZoneInfo Zone(JsonElement? rn)
    {
        var id = rn is { } e ? PhoneJson.Str(e, "timezone") : null;
        if (id != null)
        {
            // An unknown or invalid id falls back to the device's zone; any other exception still
            // propagates.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        }
        return TimeZoneInfo.Local;
    }

    public static IReadOnlyList<PbxHoursWindow> Hours(JsonElement? rn)
        => PbxRoutes.Windows(rn is { } e ? PhoneJson.Obj(e, "workingHours") : null);

    /// <summary>回線の時計(routingNow.timezone 無しはnull)。</summary>
    public static string? TimezoneId(JsonElement? rn)
        => rn is { } e ? PhoneJson.Str(e, "timezone") : null;

    /// <summary>閉じを文にする(何時まで/電話で閉じた/休み)。閉じていなければnull。</summary>
    public static string? ClosedText(JsonElement? rn, PbxText t)
    {
        ValueTuple<string, string?> c;
        // No closed state means the line is open, so there is no text. An "until" with a time
        // shows that time in the line's zone, while an "until" without a time falls through to the
        // holiday text.
        if (PbxHubModel.ClosedOf(rn) is ValueTuple<string, string?> t1) c = t1; else return null;
        return c.Item1 switch
        {
            "until" when c.Item2 != null => t("pmInboundClosedUntil", ("time", PbxHubModel.Clock(c.Item2, Zone(rn)))),
            "phone" => t("pmInboundClosedPhone", ("code", "*28")),
            _ => t("pmInboundClosedHoliday"),
        };
    }

    /// <summary>確認の返事 → 閉じ・飛ばした経路の理由・当たった経路と受け方(返事に今の経路かその回線が無ければnull)。
    /// 当たった経路の名前と受け方は返事の ruleId から台帳で引く。</summary>
    public static PbxRouteCheck? Check(JsonElement obs, PbxRouteCanon c, string lineId, PbxText t)
    {
        if (RoutingNow(obs) is { } rn) { }
        else return null;
        var line = PhoneJson.Objects(rn, "lines").FirstOrDefault(x => PhoneJson.Str(x, "lineId") == lineId);
        // When no line matches, FirstOrDefault returns the default element, whose kind is
        // Undefined, so Check returns null.
        if (line.ValueKind != JsonValueKind.Object) return null;
        var closed = ClosedText(rn, t);
        // Grouping first keeps only the first rule for each id, so duplicate ids do not make
        // ToDictionary throw.
        var byId = c.Rules.GroupBy(r => r.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var skipped = new List<string>();
        foreach (var sk in PhoneJson.Objects(line, "skipped"))
        {
            var why = PhoneJson.Str(sk, "why") ?? "";
            var nm = RuleName(PhoneJson.Str(sk, "ruleId"));
            // Other reasons that begin with "dead" share one text, and unrecognized reasons are
            // dropped instead of shown.
            var why2 = why switch
            {
                "time" => t("pmRchSkipTime", ("name", nm)),
                "closed" => t("pmRchSkipClosed", ("name", nm)),
                "prefix" or "customer" => t("pmRchSkipCaller", ("name", nm)),
                "dead:disabled" or "target" => null,                            // 外した行・誰でもないものは理由を並べない
                _ when why.StartsWith("dead", StringComparison.Ordinal) => t("pmRchSkipDead", ("name", nm)),
                _ => null,
            };
            if (why2 != null) skipped.Add(why2);
        }
        string? matched = null;
        string result;
        bool nobody;
        // A missing rulesExecuted flag counts as executed; only an explicit false means the rules
        // did not run.
        var executed = PhoneJson.Bool(rn, "rulesExecuted") != false;
        // A ruleId that is absent or not in the route list goes to the default branch, as if no
        // rule matched.
        if (executed && PhoneJson.Str(line, "ruleId") is { } rid && byId.TryGetValue(rid, out var m))
        {
            matched = t("pmRchMatched", ("name", m.Name ?? rid));
            result = PbxRoutes.Retell(m, c, t);
            nobody = m.Action == "hangup";
        }
        else
        {
            // 経路に当たらなければ既定の受け方 — 経路が動いていない時は誰も鳴らないとは言わない
            result = t(executed ? "pmRchDefault" : "pmRchNotExecuted");
            var mode = PhoneJson.Obj(rn, "defaultAnswer") is { } d ? PhoneJson.Str(d, "answerMode") : null;
            // When rules ran, an answerMode that is missing or "hangup" counts as nobody ringing.
            nobody = executed && (mode is null or "hangup");
        }
        // A switched-off line puts that note in front of any closed text, joined with " · ";
        // OfType drops a null closed text, which leaves only the note.
        if (PhoneJson.Bool(line, "enabled") == false)
            closed = string.Join(" · ", new[] { t("pmTrkSwitchedOff"), closed }.OfType<string>());
        return new PbxRouteCheck(closed, skipped, matched,
            result, PhoneJson.Bool(line, "dependsOnCaller") ?? false, nobody);

        // 台帳から名前を拾い、名前が無ければ受け方の一文
        string RuleName(string? id) => id != null && byId.TryGetValue(id, out var r) ? (r.Name ?? PbxRoutes.Retell(r, c, t)) : (id ?? "?");
    }
}
