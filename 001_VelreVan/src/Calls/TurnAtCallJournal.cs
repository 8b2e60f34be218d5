namespace VelreVan.Calls;

/// <summary>Журнал событий turn-at-call: FIFO, не более 200 записей, хранение 7 дней.
/// Считает записи за последние сутки (ровно 24 часа ещё входят) и из них сбои.
/// Потокобезопасен.</summary>
public sealed class TurnAtCallJournal(Func<string?> load, Action<string> save)
{
    private readonly Lock _lock = new();

    /// <summary>Окно суток, мс; запись ровно 24 часа назад ещё входит.</summary>
    public const Int64 DayMs = 86_400_000;
    /// <summary>TTL записи семь дней.</summary>
    public const Int64 KeepMs = 604_800_000;
    public const Int32 Max = 200;

    public void Record(Boolean recovered, Int64 nowMs)
    {
        lock (_lock)
        {
            // Entries older than seven days are dropped on each write; entries with future
            // timestamps are kept.
            Boolean K((Int64 At, Boolean Recovered) e) => e.At >= nowMs - KeepMs;
            var e = Load().Where(K).Append((nowMs, recovered));
            // Only the newest 200 entries survive, oldest dropped first, and each is saved as
            // invariant-culture milliseconds with 1 for recovered and 0 for not.
            save(String.Join(",", e.TakeLast(Max).Select(e => $"{e.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{(e.Item2 ? 1 : 0)}")));
        }
    }

    /// <summary>(за день, из них сбоев)</summary>
    public (Int32 Items, Int32 Failed) Day(Int64 nowMs)
    {
        lock (_lock)
        {
            Boolean K((Int64 At, Boolean Recovered) e)
            {
                Int64 d = nowMs - e.At;
                // Future entries are excluded; an entry exactly DayMs old still counts.
                return d >= 0 && d <= DayMs;
            }

            var entries = Load().Where(K).ToList();
            // Failed counts the entries that were not recovered.
            return (entries.Count, entries.Count(e => !e.Recovered));
        }
    }

    /// <summary>
    /// Pieces with an unparsable timestamp are skipped; a missing or non-"1" flag reads as not
    /// recovered.
    /// </summary>
    private List<(Int64 At, Boolean Recovered)> Load() =>
        (load() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Split(':'))
            .Where(p => Int64.TryParse(p[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out _))
            .Select(p => (Int64.Parse(p[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture), p.Length > 1 && p[1] == "1"))
            .ToList();
}
