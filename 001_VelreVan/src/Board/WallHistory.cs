using System.Globalization;
using System.Text.RegularExpressions;
using VelreVan.Api;

namespace VelreVan.Board;

public static class WallHistory
{
    // ── Вікна ──

    /// <summary>Доступні вікна в днях.</summary>
    public static readonly IReadOnlyList<int> Windows = [7, 30, MaxDays];
    public const int DefaultWindow = 7;
    public const int MaxDays = 90;
    /// <summary>Скільки мілісекунд закешована історія вважається свіжою.</summary>
    public const long CacheMs = 60_000;

    /// <summary>
    /// Any value other than 7, 30 or MaxDays falls back to DefaultWindow, so 14 becomes 7.
    /// </summary>
    public static int WindowOf(int days) =>
        days is 7 or 30 or MaxDays ? days : DefaultWindow;

    // ── Метрика ──

    public static WallHistoryKind Kind(WallHistoryMetric m) => m switch
    {
        WallHistoryMetric.SlaPct => WallHistoryKind.Pct,
        WallHistoryMetric.AsaSec => WallHistoryKind.Sec,
        WallHistoryMetric.CsatAvg => WallHistoryKind.Score,
        _ => WallHistoryKind.Count,
    };

    /// <summary>Стабільний рядковий ідентифікатор метрики.</summary>
    public static string MetricId(WallHistoryMetric m) => m switch
    {
        WallHistoryMetric.Answered => "answered",
        WallHistoryMetric.Missed => "missed",
        WallHistoryMetric.Abandoned => "abandoned",
        WallHistoryMetric.SlaPct => "slaPct",
        WallHistoryMetric.AsaSec => "asaSec",
        _ => "csatAvg",
    };

    /// <summary>
    /// Tile ids are not the metric ids: "sl" maps to SlaPct, and MetricId returns "slaPct" for it.
    /// Unknown tiles give null.
    /// </summary>
    public static WallHistoryMetric? MetricOfTile(string tileId) => tileId switch
    {
        "answered" => WallHistoryMetric.Answered,
        "missed" => WallHistoryMetric.Missed,
        "abandoned" => WallHistoryMetric.Abandoned,
        "sl" => WallHistoryMetric.SlaPct,
        "asa" => WallHistoryMetric.AsaSec,
        "csat" => WallHistoryMetric.CsatAvg,
        _ => null,
    };

    /// <summary>Ключ мітки метрики для шапки тренду.</summary>
    public static string LabelKey(WallHistoryMetric m) => m switch
    {
        WallHistoryMetric.Answered => "brdAnswered",
        WallHistoryMetric.Missed => "brdMissedToday",
        WallHistoryMetric.Abandoned => "brdAbandoned",
        WallHistoryMetric.SlaPct => "brdSl",
        WallHistoryMetric.AsaSec => "brdAsa",
        _ => "brdCsat",
    };

    // ── Ціль і значення на день ──

    /// <summary>Чи має ціль таку метрику: для агента — лише з'єднані.</summary>
    public static bool Allowed(WallHistoryScope scope, WallHistoryMetric m) =>
        scope is not WallHistoryScope.Agent || m is WallHistoryMetric.Answered;

    /// <summary>Значення метрики цілі з набору дня чи періоду. Для агента — лише з'єднані;
    /// черга без даних дає порожні цифри.
    /// </summary>
    public static double? Value(IBoardHistorySet set, WallHistoryScope scope, WallHistoryMetric m)
    {
        // An agent has only an answered count. Every other metric gives null for an agent.
        if (scope is WallHistoryScope.Agent a)
            return m == WallHistoryMetric.Answered
                ? set.Agents.GetValueOrDefault(a.Extension)
                : null;
        // A queue missing from the set reads from BoardHistoryDigits.Empty, not null. Any scope
        // that is neither agent nor queue reads the totals.
        var d = scope is WallHistoryScope.Queue q
            ? set.Queues.GetValueOrDefault(q.GroupExtension) ?? BoardHistoryDigits.Empty
            : set.Total;
        return m switch
        {
            WallHistoryMetric.Answered => d.Answered,
            WallHistoryMetric.Missed => d.Missed,
            WallHistoryMetric.Abandoned => d.Abandoned,
            WallHistoryMetric.SlaPct => d.SlaPct,
            WallHistoryMetric.AsaSec => d.AsaSec,
            _ => d.CsatAvg,
        };
    }

    // ── Ряд з історії ──

    /// <summary>
    /// Ряд точок для цілі: останні <paramref name="window"/> днів історії; для незнятого дня
    /// значення немає.
    /// </summary>
    public static IReadOnlyList<WallHistoryPoint> Series(
        BoardHistory h, WallHistoryTarget t, int window) =>
        h.Days
            .Skip(Math.Max(0, h.Days.Count - window))
            .Select(d => new WallHistoryPoint(
                d.Day,
                d.Known,
                d.Known ? Value(d, t.Scope, t.Metric) : null))
            .ToList();

    /// <summary>
    /// Зведене значення цілі за вікно та кількість знятих днів. Значення null, якщо знятих днів
    /// немає; весь результат null — вікна немає в історії.
    /// </summary>
    public static (double? Value, int KnownDays)? PeriodValue(
        BoardHistory h, WallHistoryTarget t, int window) =>
        !h.Periods.TryGetValue(window, out var p)
            ? null
            : (p.KnownDays <= 0 ? null : Value(p, t.Scope, t.Metric), p.KnownDays);

    /// <summary>
    /// Погляд на тренд цілі: ряд днів, значення за вікно, середнє на знятий день (лише для
    /// кількостей), кількість знятих днів, верх шкали і перший знятий день.
    /// </summary>
    public static WallHistoryView View(BoardHistory h, WallHistoryTarget t, int window)
    {
        var days = Series(h, t, window);
        var period = PeriodValue(h, t, window);
        var kind = Kind(t.Metric);
        var isCount = kind == WallHistoryKind.Count;
        // The period's known-day count wins. Only when the window has no period does it count
        // known points in the series.
        var knownDays = period?.KnownDays ?? days.Count(x => x.Known);
        // The average is rounded to one decimal, halves away from zero. For example, 45 over 7
        // days gives 6.43, times 10 is 64.3, rounded to 64, so the result is 6.4.
        var perDay = isCount && period?.Value is { } s && knownDays > 0
            ? Math.Round(s / knownDays * 10, MidpointRounding.AwayFromZero) / 10
            : (double?)null;
        // Points without a value count as 0. An empty series gives 0, which the scale top below
        // turns into 1, so bar fractions never divide by zero.
        var max = days.Select(x => x.Value ?? 0).DefaultIfEmpty(0).Max();
        return new WallHistoryView(
            days,
            period?.Value,
            perDay,
            knownDays,
            kind switch
            {
                // Відсоток і оцінка мають фіксований верх шкали; інші — максимум ряду.
                WallHistoryKind.Pct => 100d,
                WallHistoryKind.Score => 5d,
                _ => max > 0 ? max : 1,
            },
            isCount,
            days.FirstOrDefault(x => x.Known)?.Day);
    }

    /// <summary>Частка висоти полоси дня 0…1 відносно верху шкали.</summary>
    public static double BarFraction(WallHistoryPoint pt, double max)
    {
        var v = pt.Value ?? 0;
        // A value above the scale top, such as a percentage over 100, is capped at a full bar. A
        // non-positive top gives an empty bar.
        return max > 0 ? Math.Clamp(v / max, 0, 1) : 0;
    }

    // ── Числа ──

    /// <summary>
    /// Значення дня чи періоду за родом метрики: ціле число; відсоток без дробу ("78%");
    /// секунди за шаблонами <see cref="WallHistoryStrings"/>; оцінка з однією десятою.
    /// null → "—".
    /// </summary>
    public static string Format(
        WallHistoryMetric m, double? v, WallHistoryStrings s, CultureInfo? culture = null)
    {
        // A null value shows as "—" whatever the metric kind.
        if (v is not { } value) return "—";
        // With no culture given, invariant formatting is used, so the decimal separator is always
        // ".".
        var ci = culture ?? CultureInfo.InvariantCulture;
        switch (Kind(m))
        {
            case WallHistoryKind.Pct:
                return Math.Round(value, MidpointRounding.AwayFromZero)
                    .ToString("0", ci) + "%";
            case WallHistoryKind.Sec:
                // Negative seconds show as 0. For example, 125 seconds becomes minutes 2 and
                // seconds "05".
                var sec = (int)Math.Max(0, Math.Round(value, MidpointRounding.AwayFromZero));
                return sec < 60
                    ? WallHistoryStrings.Fill(s.Sec, ("n", sec.ToString(ci)))
                    : WallHistoryStrings.Fill(s.MinSec,
                        ("m", (sec / 60).ToString(ci)), ("s", (sec % 60).ToString("00", ci)));
            case WallHistoryKind.Score:
                // A score keeps one decimal through the "0.0" format rather than the
                // away-from-zero rounding used for the other kinds.
                return value.ToString("0.0", ci);
            default:
                return Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", ci);
        }
    }

    /// <summary>Текст точки: незнятий день, день без значення або відформатоване значення.</summary>
    public static string PointText(
        WallHistoryMetric m, WallHistoryPoint p, WallHistoryStrings s, CultureInfo? culture = null)
    {
        if (!p.Known) return s.NoData;
        // A known day without a value is shown as NoBase, which differs from an unknown day's
        // NoData.
        return p.Value is { } v ? Format(m, v, s, culture) : s.NoBase;
    }

    // ── Осі і фокус ──

    private static readonly Regex YearPart =
        new(@"[\s./\-]*y+[\s./\-]*|[\s./\-]*y+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Підпис дня (yyyy-MM-dd) коротким форматом дати культури без року, за бажанням із
    /// скороченою назвою дня тижня. Нерозібраний день повертається як є.
    /// </summary>
    public static string DayLabel(string day, CultureInfo culture, bool withWeekday)
    {
        if (!DateTime.TryParseExact(
                day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return day;
        // This removes the year run together with its neighbouring separators, then trims leftover
        // separators. For example, "dd.MM.yyyy" becomes "dd.MM", and "M/d/yyyy" becomes "M/d".
        var pattern = YearPart.Replace(culture.DateTimeFormat.ShortDatePattern, "")
            .Trim([ '.', '/', '-', ' ' ]);
        // A pattern with no day or no month part falls back to "dd.MM".
        if (pattern.Length == 0 || !pattern.Contains('d') || !pattern.Contains('M'))
            pattern = "dd.MM";
        // День і місяць — завжди двозначні.
        pattern = Regex.Replace(Regex.Replace(pattern, "d+", "dd"), "M+", "MM");
        var text = date.ToString(pattern, culture);
        return withWeekday
            ? culture.DateTimeFormat.GetAbbreviatedDayName(date.DayOfWeek) + " " + text
            : text;
    }

    // ── Клавіатура ──

    /// <summary>
    /// Крок фокусу полос клавішами: Right/Left — сусідня, Home/End — перша/остання; rtl міняє
    /// напрям стрілок. null — полос немає або клавіша не керує фокусом.
    /// </summary>
    public static int? Step(int? current, int count, string key, bool rtl)
    {
        if (count <= 0) return null;
        // With no current focus, the last bar is the start, so Left lands on count - 2.
        var i = current ?? count - 1;
        var delta = key switch { "Right" => 1, "Left" => -1, _ => 0 };
        // Home and End ignore rtl and always mean index 0 and count - 1.
        if (key == "Home") return 0;
        if (key == "End") return count - 1;
        if (delta == 0) return null;
        // Steps stop at the ends instead of wrapping around.
        return Math.Clamp(i + (rtl ? -delta : delta), 0, count - 1);
    }

    /// <summary>
    /// Поріг SL у секундах і цільовий відсоток із сьогоднішнього знімка: для черги цілі, інакше
    /// загальні. null — якщо їх немає або відсоток поза 1–100.
    /// </summary>
    public static (int SlaSec, int TargetPct)? SlOf(BoardToday? today, WallHistoryScope scope)
    {
        if (today is null) return null;
        var qs = scope as WallHistoryScope.Queue;
        // A queue without GroupExtension is matched by the extension derived from its queue.
        var m = qs is not null
            ? today.Queues.FirstOrDefault(x =>
                (x.GroupExtension ?? WallModel.GroupExtOfQueue(x.Queue)) == qs.GroupExtension)?.Metrics
            : null;
        // The threshold and the target each fall back to the totals on their own, so the pair can
        // mix queue and total values.
        var sla = m?.SlaSec ?? today.Total?.SlaSec;
        var target = m?.TargetPct ?? today.Total?.TargetPct;
        // A target of 0, or one above 100, gives null even when a threshold exists.
        return sla is { } s0 && target is { } t0 && t0 is > 0 and <= 100 ? (s0, t0) : null;
    }
}
