using VelreVan.Api;
using VelreVan.NumberCard;

namespace VelreVan.Calllog;

public static class LogFilters
{
    /// <summary>Номер другой стороны записи: у серверной — PeerNumber, иначе номер или добавочный стороны; у локальной — набранный номер.</summary>
    public static string? PeerNumber(LogItem item) => item switch {
        LogItem.Server { Entry: var e } => e.PeerNumber ?? Party(e).Number ?? Party(e).Extension,
        LogItem.Local { Call: var c } => c.Number,
        _ => null,
    };

    /// <summary>Другая сторона: для исходящего — <see cref="PhonePbxLogEntry.To" />, иначе <see cref="PhonePbxLogEntry.From" />.</summary>
    static PhonePbxParty Party(PhonePbxLogEntry e) => CallAttempts.Outbound(e) ? e.To : e.From;

    #region Обратные звонки и отбор по номеру

    /// <summary>Открытые обратные звонки, свежие первыми; каждому — первая ещё не занятая строка журнала с тем же номером, если есть.</summary>
    public static IReadOnlyList<CallbackRow> Callbacks(IEnumerable<PhoneCallback> open, IReadOnlyList<CallAttempts.Row> rows) {
        var used = new HashSet<string>(StringComparer.Ordinal);
        var rowsOut = new List<CallbackRow>();
        // Newest first, so when two callbacks share a number the more recent one claims the first
        // matching row.
        foreach (var cb in open.Where(c => c.Open).OrderByDescending(c => c.LastMissedAtMs ?? c.MissedAtMs)) {
            // Each row is claimed at most once; later callbacks with the same number take the next
            // free row or none.
            var row = rows.FirstOrDefault(r => !used.Contains(r.Key) && NumberCardHistory.SameNumber(PeerNumber(r.Latest), cb.Phone));
            if (row != null) used.Add(row.Key);
            // A callback with no matching row is still listed, with a null Row.
            rowsOut.Add(new CallbackRow(cb, row));
        }
        return rowsOut;
    }

    /// <summary>Строки журнала, в которых хоть одна запись с этим номером.</summary>
    public static IReadOnlyList<CallAttempts.Row> ByNumber(IEnumerable<CallAttempts.Row> rows, string number) =>
        rows.Where(r => r.All.Any(i => NumberCardHistory.SameNumber(PeerNumber(i), number))).ToList();

    #endregion

    public sealed record CallbackRow(PhoneCallback Callback, CallAttempts.Row? Row);
}

/// <summary>Звонок, набранный или принятый на самом телефоне; в журнале PBX его может не быть.</summary>
public sealed record LocalCall(string Id, bool Outgoing, string Number, string Name, long StartedAtMs, int DurationSec, bool Connected, string? PbxCallId = null, string? CallRef = null) {
    /// <summary>Входящий, на который здесь не ответили.</summary>
    public bool NotAnsweredHere => !Outgoing && !Connected;
    /// <summary>
    /// Multiplying by 1000L keeps the arithmetic in long, so large durations cannot overflow int.
    /// </summary>
    public long EndMs => StartedAtMs + DurationSec * 1000L;

    /// <summary>A call of the engine's recent list as the log keeps it; <paramref name="endedAtMs"/> is
    /// when it ended here, so a call that never connected has no duration.</summary>
    public static LocalCall Of(VelreVan.Calls.PhoneCallView c, long endedAtMs)
    {
        var connectedMs = c.ConnectedAt?.ToUnixTimeMilliseconds();
        var duration = connectedMs is { } at && endedAtMs > at ? (int)((endedAtMs - at) / 1000) : 0;
        return new LocalCall(c.Id, c.Outgoing, c.Number, c.Name ?? "", c.StartedAt.ToUnixTimeMilliseconds(),
            duration, connectedMs is not null, c.PbxCallId);
    }
}
