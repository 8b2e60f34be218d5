/*
 * Builds the call options offered before dialing an external number. Lines turns the user's lines,
 * or trunks, into pickable rows. Selected and ViaOf resolve a pick into the via value to send.
 * Plan combines that via with the connect offer into an App way and an optional Mobile way that
 * carry the same via. Plan calls Lines again itself, so it needs the same lines and number that
 * produced the picks.
 */
using System.Linq;
using VelreVan.Api;

namespace VelreVan.Calls;

public enum CallWayKind { App, Mobile }

// Способ звонка: App — всегда; Mobile — если сервер допускает звонок через свой номер.
public sealed record CallWay(CallWayKind Kind, PhoneText Title, PhoneText Hint, bool Enabled,
    string? TestId, string? Via = null);
public sealed record CallLinePick(PhoneLine Line, PhoneText Number, bool IsDefault, bool InboundOnly,
    bool Enabled, PhoneText Hint, bool Auto = false, bool ByTrunk = false)
{
    public string? Via => Line.Via;
    /// <summary>
    /// Auto rows get a fixed id, and every other row is keyed by its via.
    /// </summary>
    public string TestId => Auto ? "line_auto" : "line_" + Line.Via;
}

public static class CallWays
{
    public const string InboundOnlyMarkKey = "LwInboundOnly";
    public const string InboundOnlyHintKey = "LwInboundOnlyHint";

    // Хинт мобильного способа, когда выбранная линия для него пока недоступна.
    public const string LineChoicePendingKey = "LwConnectLineAfterUpdate";

    // Поиск по линиям показываем, когда линий больше этого числа.
    public const int SearchFrom = 8;

    // Линии для выбора при звонке на внешний номер; линия по умолчанию первой.
    public static System.Collections.Generic.IReadOnlyList<CallLinePick> Lines(
        PhoneMyLines? lines, string number)
    {
        if (lines == null || !CallVia.IsExternal(number)) return System.Array.Empty<CallLinePick>();
        // A choice needs at least two rows; one row or none yields no picks at all.
        if (lines.ChoiceRows.Count < 2) return System.Array.Empty<CallLinePick>();
        if (!lines.Choice && !lines.ChoicePending) return System.Array.Empty<CallLinePick>();
        // По транкам: первым идёт «Авто», затем транки.
        if (lines.ByTrunk)
        {
            // While choice is only pending, the Auto row is built disabled, since Enabled is
            // lines.Choice, and it carries the update hint.
            PhoneText? routeHint = lines.Choice ? null : PhoneText.Of("LineAfterPbxUpdate");
            var trunkPicks = new System.Collections.Generic.List<CallLinePick>
            {
                new(new PhoneLine("", "auto", "", null, false, false, null), null, false, false, lines.Choice, routeHint, true, true),
            };
            trunkPicks.AddRange(lines.TrunkList.Select(t =>
            {
                // A trunk row is never inbound-only, and a row that is not selectable carries the
                // update hint.
                bool st = lines.Selectable(t);
                return new CallLinePick(t, t.Number is { } tn
                    ? PhoneText.Of("WaysLineHint", ("number", tn))
                    : PhoneText.Of("LineNumberByProvider"),
                    lines.IsDefaultRow(t), false, st,
                    st ? null : PhoneText.Of("LineAfterPbxUpdate"), false, true);
            }));
            return trunkPicks;
        }
        var def = lines.DefaultLine;
        // Rows whose via equals the default's come first and are all marked IsDefault; with no
        // default line, rows with a null via match instead.
        return lines.LineList
            .Where(l => l.Via == def?.Via).Concat(lines.LineList.Where(l => l.Via != def?.Via))
            .Select(l =>
            {
                bool st = lines.Selectable(l);
            PhoneText hint = l.Number is { } num
                ? PhoneText.Of("WaysLineHint", ("number", num))
                : PhoneText.Of("LineNumberByProvider");
            // The not-selectable hint outranks the inbound-only hint.
            PhoneText? routeHint = !st ? PhoneText.Of("LineAfterPbxUpdate")
                : l.InboundOnly ? PhoneText.Of(InboundOnlyHintKey) : null;
            return new CallLinePick(l, hint, l.Via == def?.Via, l.InboundOnly, st, routeHint);
        }).ToList();
    }
    // Выбранная линия по via; иначе «Авто», иначе линия по умолчанию.
    public static CallLinePick? Selected(System.Collections.Generic.IReadOnlyList<CallLinePick> picks, string? via)
        => picks.FirstOrDefault(p => !p.Auto && p.Via == via && p.Enabled)
           ?? picks.FirstOrDefault(p => p.Auto) ?? picks.FirstOrDefault(p => p.IsDefault);

    // via для звонка: нет для «Авто» и для линии по умолчанию (кроме транков).
    public static string? ViaOf(CallLinePick? selected)
        => selected == null || selected.Auto ? null
         : selected.ByTrunk ? selected.Via
         : selected.IsDefault ? null : selected.Via;

    /// <summary>
    /// The Auto row is not counted, so Auto plus 9 trunks is searchable and Auto plus 8 is not.
    /// </summary>
    public static bool Searchable(System.Collections.Generic.IReadOnlyList<CallLinePick> picks)
        => picks.Count(p => !p.Auto) > SearchFrom;
    public static System.Collections.Generic.IReadOnlyList<CallLinePick> Filter(
        System.Collections.Generic.IReadOnlyList<CallLinePick> picks, string? query)
    {
        string q = (query ?? "").Trim();
        if (q.Length == 0) return picks;
        // A row matches on its label ignoring case, or on digits: query "+7 (912)" gives "7912",
        // which matches a number whose digits contain 7912. An empty query returns the picks
        // unchanged, Auto included, while a non-empty query always drops Auto.
        string digits = new string(q.Where(char.IsAsciiDigit).ToArray());
        return picks.Where(p => !p.Auto
            && (p.Line.Label.Contains(q, System.StringComparison.CurrentCultureIgnoreCase)
                || digits.Length > 0 && new string((p.Line.Number ?? "").Where(char.IsAsciiDigit).ToArray())
                    .Contains(digits, System.StringComparison.Ordinal))).ToList();
    }

    // Способы звонка на номер; selected == null или «Авто» — линия по умолчанию.
    public static System.Collections.Generic.IReadOnlyList<CallWay> Plan(
        PhoneMyLines? lines, PhoneClickLine? connect, string number, bool connectBusy,
        CallLinePick? selected = null)
    {
        bool choose = Lines(lines, number).Count > 0;
        bool mobile = ConnectFlow.Offered(connect, number);
        if (!choose && !mobile) return System.Array.Empty<CallWay>();
        string? forced = ViaOf(selected);
        // An Auto pick leaves keyLine null, so the App way gets the generic hint; with no pick,
        // the default line is used.
        PhoneLine? keyLine = selected is { Auto: true } ? null : selected?.Line ?? lines?.DefaultLine;
        var ways = new System.Collections.Generic.List<CallWay>
        {
            new(CallWayKind.App, PhoneText.Of("WaysApp"),
                keyLine != null && (lines?.Choice == true || forced != null)
                    ? PhoneText.Of("WaysAppLineHint", ("line", keyLine.Label)) : PhoneText.Of("WaysAppHint"),
                true, "way_app", forced),
        };
        if (!mobile || connect == null) return ways;
        var c = connect;
        // A forced via that the connect flow cannot choose disables Mobile; a pending offer's hint
        // takes precedence over the lock hint.
        bool lockedByPick = forced != null && !c.LineChoice;
        ways.Add(new(CallWayKind.Mobile, ConnectFlow.OfferLabel(c),
            ConnectFlow.OfferPending(c) ? PhoneText.Of("LineAfterPbxUpdate")
            : lockedByPick ? PhoneText.Of(LineChoicePendingKey) : PhoneText.Of("WaysMobileHint"),
            c.CanOrder && !connectBusy && !lockedByPick, "dial.connectViaMyNumber", forced));
        return ways;
    }

    // Последние 4 цифры единственного номера; иначе пусто.
    public static string SingleLast4(PhoneClickLine? line)
        => line?.Numbers is { Count: 1 } ? line.Numbers[0].Last4 : "";
    /// <summary>
    /// A blank label becomes null and is dropped by OfType, so "Work" with 1234 gives "Work ·
    /// …1234" and no label gives "…1234".
    /// </summary>
    public static string NumberLabel(PhoneMyNumber n)
        => string.Join(" · ", new[] { string.IsNullOrWhiteSpace(n.Label) ? null : n.Label, "…" + n.Last4 }.OfType<string>());
}
