using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.UiModel;

namespace VelreVan.Calls;

/// <summary>Pure logic a caller's card needs, free of UI code: number origin, country names,
/// greeting hint and money rows. Stateless functions; only the symbol memo is locked.</summary>
public static class CallerExtras
{
    /// <summary>An E.164 number, '+', country code, 8 to 15 digits in all — the only shape worth parsing.</summary>
    private static readonly Regex E164 = new(@"^\+[1-9][0-9]{7,14}$", RegexOptions.CultureInvariant);

    /// <summary>Wire `nameSource` values meaning the server had no real name.</summary>
    public static readonly IReadOnlySet<string> UnknownSources = new HashSet<string>(StringComparer.Ordinal)
    {"number", "signaling"};

    /// <summary>The dialled number in E.164 digits without '+', or null when it is not one whole
    /// number. Spaces, dashes and parentheses are the only separators removed; anything else — an
    /// extension, a URI, letters — makes the answer null.</summary>
    public static string? E164Digits(string? raw)
    {
        if (raw == null) return null;
        var s = raw.Trim();
        // Only these four separators are removed. A dot, slash or letter stays in and then fails
        // the pattern. Example: "+44 (20) 7946-0000" becomes "+442079460000".
        foreach (var c in " -()") s = s.Replace(c.ToString(), "", StringComparison.Ordinal);
        // The '+' is dropped so the digits compare directly with the zone prefixes.
        return E164.IsMatch(s) ? s[1..] : null;
    }

    /// <summary>The zone table: country-code prefixes and the country owning each. Longest prefix
    /// wins — a bare "1" prefixes every NANP number and "1242" the Bahamas.</summary>
    public static readonly IReadOnlyList<(string Cc, string Country)> Zones = "26270935:YT|26270936:YT|26270937:YT|2125288:EH|2125289:EH|2622689:YT|3906698:VA|4474576:IM|4477003:JE|4477007:JE|4477008:JE|4479111:GG|4479117:GG|6189162:CC|6189164:CX|262269:YT|262639:YT|441481:GG|441534:JE|441624:IM|447509:JE|447524:IM|447624:IM|447781:GG|447797:JE|447829:JE|447839:GG|447924:IM|447937:JE|35818:AX|1204:CA|1226:CA|1236:CA|1242:BS|1246:BB|1249:CA|1250:CA|1257:CA|1263:CA|1264:AI|1268:AG|1284:VG|1289:CA|1306:CA|1340:VI|1343:CA|1345:KY|1354:CA|1365:CA|1367:CA|1368:CA|1382:CA|1403:CA|1416:CA|1418:CA|1428:CA|1431:CA|1437:CA|1438:CA|1441:BM|1450:CA|1460:CA|1468:CA|1473:GD|1474:CA|1506:CA|1514:CA|1519:CA|1548:CA|1579:CA|1581:CA|1584:CA|1587:CA|1600:CA|1604:CA|1613:CA|1622:CA|1639:CA|1647:CA|1649:TC|1658:JM|1664:MS|1670:MP|1671:GU|1672:CA|1683:CA|1684:AS|1705:CA|1709:CA|1721:SX|1742:CA|1753:CA|1758:LC|1767:DM|1778:CA|1780:CA|1782:CA|1784:VC|1787:PR|1807:CA|1809:DO|1819:CA|1825:CA|1829:DO|1849:DO|1867:CA|1868:TT|1869:KN|1873:CA|1876:JM|1879:CA|1902:CA|1905:CA|1939:PR|1942:CA|4779:SJ|5993:BQ|5994:BQ|5997:BQ|211:SS|212:MA|213:DZ|216:TN|218:LY|220:GM|221:SN|222:MR|223:ML|224:GN|225:CI|226:BF|227:NE|228:TG|229:BJ|230:MU|231:LR|232:SL|233:GH|234:NG|235:TD|236:CF|237:CM|238:CV|239:ST|240:GQ|241:GA|242:CG|243:CD|244:AO|245:GW|246:IO|248:SC|249:SD|250:RW|251:ET|252:SO|253:DJ|254:KE|255:TZ|256:UG|257:BI|258:MZ|260:ZM|261:MG|262:RE|263:ZW|264:NA|265:MW|266:LS|267:BW|268:SZ|269:KM|290:SH|291:ER|297:AW|298:FO|299:GL|350:GI|351:PT|352:LU|353:IE|354:IS|355:AL|356:MT|357:CY|358:FI|359:BG|370:LT|371:LV|372:EE|373:MD|374:AM|375:BY|376:AD|377:MC|378:SM|380:UA|381:RS|382:ME|383:XK|385:HR|386:SI|387:BA|389:MK|420:CZ|421:SK|423:LI|500:FK|501:BZ|502:GT|503:SV|504:HN|505:NI|506:CR|507:PA|508:PM|509:HT|590:GP|591:BO|592:GY|593:EC|594:GF|595:PY|596:MQ|597:SR|598:UY|599:CW|670:TL|672:NF|673:BN|674:NR|675:PG|676:TO|677:SB|678:VU|679:FJ|680:PW|681:WF|682:CK|683:NU|685:WS|686:KI|687:NC|688:TV|689:PF|690:TK|691:FM|692:MH|850:KP|852:HK|853:MO|855:KH|856:LA|880:BD|886:TW|960:MV|961:LB|962:JO|963:SY|964:IQ|965:KW|966:SA|967:YE|968:OM|970:PS|971:AE|972:IL|973:BH|974:QA|975:BT|976:MN|977:NP|992:TJ|993:TM|994:AZ|995:GE|996:KG|998:UZ|20:EG|27:ZA|30:GR|31:NL|32:BE|33:FR|34:ES|36:HU|39:IT|40:RO|41:CH|43:AT|44:GB|45:DK|46:SE|47:NO|48:PL|49:DE|51:PE|52:MX|53:CU|54:AR|55:BR|56:CL|57:CO|58:VE|60:MY|61:AU|62:ID|63:PH|64:NZ|65:SG|66:TH|76:KZ|77:KZ|81:JP|82:KR|84:VN|86:CN|90:TR|91:IN|92:PK|93:AF|94:LK|95:MM|98:IR|1:US|7:RU"
        .Split('|', StringSplitOptions.RemoveEmptyEntries)
        .Select(z => z.Split(':', StringSplitOptions.None))
        .Where(p => p.Length == 2 && p[0].Length > 0 && p[1].Length == 2)
        .Select(p => (p[0], p[1]))
        .ToList();

    /// <summary>
    /// Each country may appear only once in Kinds. A duplicate makes ToDictionary throw in the type
    /// initializer, and the whole class becomes unusable.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PhoneNumberKinds> KindsByCountry =
        PhoneNumberOriginGen.Kinds.ToDictionary(k => k.Country, StringComparer.Ordinal);

    private static readonly Regex Currency = new(@"^[A-Z]{3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Memo for Symbol, keyed by currency and two-letter language. It is a plain Dictionary, so it
    /// is read and written only under its own lock.
    /// </summary>
    private static readonly Dictionary<(string Currency, string Lang), string> Symbols = new();

    /// <summary>The country that owns the zone of <paramref name="digits"/>, or null when no zone
    /// matches.</summary>
    public static string? CountryOf(string? digits)
    {
        if (string.IsNullOrEmpty(digits)) return null;
        (string Cc, string Country)? best = null;
        // A full scan, so the table's order does not decide the match. Among equal lengths the
        // first entry is kept, since the comparison is strict. Example: "12425550100" matches "1"
        // and "1242", and the longer one gives BS.
        foreach (var z in Zones)
            if (digits.StartsWith(z.Cc, StringComparison.Ordinal)
                && (best == null || z.Cc.Length > best.Value.Cc.Length))
                best = z;
        return best?.Country;
    }

    /// <summary>The kind of number inside <paramref name="country"/> — "mobile" or "landline" by
    /// the longest matching prefix; null when nothing matches, the longest match is "other", or the
    /// digits are not that country's.</summary>
    public static string? KindOf(string country, string? digits)
    {
        // A country absent from the kinds table, or digits outside its country code, yields no
        // kind.
        if (!KindsByCountry.TryGetValue(country, out var kinds) || !digits!.StartsWith(kinds.Cc, StringComparison.Ordinal))
            return null;
        var national = digits[kinds.Cc.Length..];
        (string Prefix, string Kind)? best = null;
        // Mobile is listed first, so when two lists hold a prefix of equal length, mobile wins.
        foreach (var (kind, prefixes) in new[]{
            ("mobile", kinds.Mobile), ("landline", kinds.Landline), ("other", kinds.Other)})
            foreach (var p in prefixes)
                if (national.StartsWith(p, StringComparison.Ordinal)
                    && (best == null || p.Length > best.Value.Prefix.Length))
                    best = (p, kind);
        // A longer "other" prefix hides a shorter mobile or landline match and gives null, not the
        // shorter kind.
        return best?.Kind is { } k && k != "other" ? k : null;
    }

    /// <summary>Where the caller's number comes from, inferred from its zone and prefix.
    /// <para>Shown only when the parties are not locked and the server had no real name for the
    /// caller. A number in the same country as the line gets the kind's "local" text (nothing
    /// without a kind); any other number gets the country's name, followed by " · " and the kind
    /// when known. Null when the country or its name is unknown.</para></summary>
    public static NumberOriginResult? NumberOrigin(string? number, string? lineNumber, string? nameSource,
        bool locked, PhoneTexts t, Func<string, string?> countryName)
    {
        if (locked) return null;
        // A missing name source counts as "number", so the origin is still worked out.
        var source = nameSource ?? "number";
        if (!UnknownSources.Contains(source)) return null;
        var digits = E164Digits(number);
        var country = CountryOf(digits);
        if (country == null) return null;
        var kind = KindOf(country, digits);
        // When the line's own number is not E.164, home stays null and every caller is treated as
        // foreign.
        var home = CountryOf(E164Digits(lineNumber));
        string text;
        if (home != null && home == country)
        {
            // Without a kind there is nothing to say.
            if (kind == null) return null;
            // Here kind is only "mobile" or "landline", the keys HomeKeys is indexed by.
            text = t.Get(PhoneNumberOriginGen.HomeKeys[kind]);
        }
        else
        {
            // A missing country name, or one that is just the ISO code, is unusable.
            var region = countryName(country)?.Trim();
            if (string.IsNullOrEmpty(region) || region == country) return null;
            text = kind == null ? region : region + " · " + t.Get(PhoneNumberOriginGen.KindKeys[kind]);
        }
        return new NumberOriginResult(country, kind, home, text);
    }

    /// <summary>The name of region <paramref name="iso"/> in the language of the UI culture
    /// <paramref name="uiTag"/> (the current UI culture when empty), or null when the code is not
    /// two upper-case letters, the culture is unknown or has no two-letter language, or no name can
    /// be read safely.</summary>
    public static string? CountryName(string iso, string? uiTag)
    {
        if (iso.Length != 2 || !iso.All(char.IsAsciiLetterUpper)) return null;
        CultureInfo ui;
        // An empty or blank tag means the current UI culture. An unknown name returns null instead
        // of throwing.
        try { ui = CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(uiTag) ? CultureInfo.CurrentUICulture.Name : uiTag); }
        catch (CultureNotFoundException) { return null; }
        var lang = ui.TwoLetterISOLanguageName;
        // Languages that have only a three-letter code are rejected here.
        if (lang.Length != 2) return null;
        // .NET composes "<language> (<region>)" in the current UI culture's notation, so the
        // language's own name is subtracted rather than hard-coded; CurrentUICulture is pinned
        // around the lookup and restored afterwards.
        var saved = CultureInfo.CurrentUICulture;
        try
        {
            // DisplayName is rendered in CurrentUICulture, so it is switched to the target culture
            // first. The finally restores it even when a constructor throws.
            CultureInfo.CurrentUICulture = ui;
            var language = new CultureInfo(lang, false).DisplayName;
            // Example: "English (Canada)" minus "English" leaves "(Canada)", and the parentheses
            // are then stripped.
            return RegionPart(new CultureInfo(lang + "-" + iso, false).DisplayName, language, iso);
        }
        catch (ArgumentException) { return null; }
        finally { CultureInfo.CurrentUICulture = saved; }
    }

    /// <summary>Whatever <paramref name="full"/> adds to <paramref name="langName"/>: a parenthesised
    /// tail (ASCII or full-width parentheses) that does not repeat the ISO region code.
    /// Null on a missing prefix, empty remainder, no parentheses or a repeated code.</summary>
    internal static string? RegionPart(string full, string langName, string iso)
    {
        if (langName.Length == 0 || !full.StartsWith(langName, StringComparison.Ordinal)) return null;
        var rest = full[langName.Length..].Trim();
        // Fewer than three characters cannot hold both parentheses and a name.
        if (rest.Length < 3 || (rest[0] != '(' || rest[^1] != ')') && (rest[0] != '（' || rest[^1] != '）')) return null;   // ASCII parens AND CJK （… ）
        rest = rest[1..^1].Trim();
        // A tail that only repeats the ISO code is not a real name.
        return rest.Length == 0 || rest.Equals(iso, StringComparison.OrdinalIgnoreCase) ? null : rest;
    }

    /// <summary>The greeting hint of the line in force, or null when there is none.
    /// The line id comes from the header first, then from the push; an unknown line id, no
    /// matching hint or an empty hint returns null. The hint is trimmed.</summary>
    public static string? GreetingHint(IReadOnlyList<PhoneLineHint>? hints, string? lineIdHeader, string? lidPush)
    {
        // The header wins over the push. The push is read only when the header gives no id.
        var lineId = CallLine.ParseId(lineIdHeader) ?? CallLine.ParseId(lidPush);
        if (lineId == null || hints == null) return null;
        // When several hints share one line, only the first counts. A blank hint becomes "" and
        // then null.
        var text = hints.FirstOrDefault(h => h.LineId == lineId)?.GreetingHint.Trim() ?? "";
        if (text.Length == 0) return null;
        return text;
    }

    /// <summary>Wire name of the line id header.</summary>
    public const string GreetingHintHeader = "X-Garvora-Line-Id";

    /// <summary>Length cap for a greeting hint.</summary>
    public const int GreetingHintMaxChars = 80;

    /// <summary>0 for whole money, 2 otherwise — a 1e-6 near-integer rule.</summary>
    public static int FractionDigits(double v) => Math.Abs(v * 100 - Math.Round(v) * 100) < 1e-6 ? 0 : 2;

    /// <summary>Balance → money rows. Null when there is no money to show — limited, no balance,
    /// no finite positive debt, or a currency that is not a three-letter code. An overdue row
    /// follows only for a finite positive overdue amount; an "other currencies" row is added when
    /// the balance says so.</summary>
    public static IReadOnlyList<MoneyRow>? Money(PhoneCallerBalance? balance, bool limited)
    {
        // A null debt gives null, and so do NaN, the infinities, zero and any negative debt.
        if (limited || balance == null
            || balance.Debt is not { } debt || !double.IsFinite(debt) || debt <= 0)
            return null;
        var currency = balance.Currency;
        // Only three upper-case ASCII letters pass, so "eur" is rejected. Symbol relies on this
        // when it takes the first two letters.
        if (currency == null || !Currency.IsMatch(currency))
            return null;
        // The debt row always comes first and is not accented. Only the overdue row is accented.
        var rows = new List<MoneyRow>
        {
            new("incMoneyDebt", debt, currency, FractionDigits(debt), Accent: false),
        };
        if (balance.Overdue is { } overdue && double.IsFinite(overdue) && overdue > 0)
            rows.Add(new MoneyRow("incMoneyOverdue", overdue, currency, FractionDigits(overdue), Accent: true));
        // A null flag counts as false. This row has no amount, so MoneyText shows its resx text
        // unfilled.
        if (balance.OtherCurrencies == true)
            rows.Add(new MoneyRow("incMoneyOther"));
        return rows;
    }

    /// <summary>The row's text: with amount and currency the resx template gets {amount} filled
    /// with the formatted money; otherwise the resx text is shown as it is.</summary>
    public static string MoneyText(MoneyRow row, PhoneTexts t, System.Globalization.CultureInfo ui)
        => row.Amount is not { } a || row.Currency is not { } cur
            ? t.Get(DossierBar.ResxKey(row.Key))
            : PhoneTexts.FillTemplate(t.Get(DossierBar.ResxKey(row.Key)),
                ("amount", FormatMoney(a, cur, row.Fraction ?? FractionDigits(a), ui)));

    /// <summary>The amount in the UI culture's currency format, with the currency's symbol and
    /// the given number of fraction digits.</summary>
    public static string FormatMoney(double amount, string currency, int fraction, System.Globalization.CultureInfo ui)
    {
        // A culture's NumberFormat may be read-only. The clone is writable and leaves the
        // culture's own format untouched.
        var n = (System.Globalization.NumberFormatInfo)ui.NumberFormat.Clone();
        n.CurrencySymbol = Symbol(currency, ui);
        // Example: 1250.5 gets 2 digits and prints its cents. 1250.0 gets 0 from FractionDigits,
        // so no fraction part is shown.
        n.CurrencyDecimalDigits = fraction;
        return ((decimal)amount).ToString("C", n);
    }

    /// <summary>The symbol a culture using the currency writes for it: best a culture of the
    /// currency's own territory in the UI language, then the territory, then the language; the ISO
    /// code as last resort. Memoised per currency and language; the lock only guards the memo.</summary>
    public static string Symbol(string currency, System.Globalization.CultureInfo ui)
    {
        var lang = ui.TwoLetterISOLanguageName;
        lock (Symbols)
        {
            // The memo is keyed by language only, so en-US and en-GB share one symbol per
            // currency.
            if (Symbols.TryGetValue((currency, lang), out var memo)) return memo;
            // ISO 4217 codes start with the issuing territory's ISO region code, e.g. "CAD" gives
            // "CA".
            var territory = currency[..2];
            string? best = null;
            int rank = int.MaxValue;
            foreach (var c in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures))
            {
                System.Globalization.RegionInfo r;
                // A culture whose name RegionInfo rejects is skipped.
                try { r = new(c.Name); } catch (ArgumentException) { continue; }
                if (r.ISOCurrencySymbol != currency || string.IsNullOrWhiteSpace(c.NumberFormat.CurrencySymbol)) continue;
                int lr = c.TwoLetterISOLanguageName == lang ? 0 : 1;
                int tr = r.TwoLetterISORegionName == territory ? 0 : 2;
                // Rank 0 means territory and language both match, 1 territory only, 2 language
                // only, 3 neither, so territory outweighs language. Example: for "CAD" under a
                // French UI, fr-CA scores 0 and en-CA scores 1.
                int s = lr + tr;
                // Ties keep the first culture found. Rank 0 cannot be beaten, so the scan stops
                // there.
                if (s < rank) { rank = s; best = c.NumberFormat.CurrencySymbol; if (s == 0) break; }
            }
            // A currency that no culture uses falls back to its own code, and that fallback is
            // memoised too.
            return Symbols[(currency, lang)] = best ?? currency;
        }
    }
}
