using VelreVan.Api;
using VelreVan.Calls;

namespace VelreVan.Calllog;

// Слияние «локальных интентов с сервером»: чистая функция без состояния.
// Сопоставление идёт в два шага:
//  1) прямой — по идентификатору звонка АТС (CallId или TransferOf) либо по CallRef;
//  2) фолбэк для интентов без идентификаторов — направление звонка, хвост
//     номера собеседника и окно WindowMs по ближайшему из StartedAtMs/EndedAtMs.
public static class LocalLogMerge
{
    public const long WindowMs = 20_000;

    // Интенты, не сопоставленные ни с одной записью АТС.
    // При неполном листинге (complete=false) интенты старше самой ранней записи
    // сервера более чем на WindowMs в результат не попадают: их страница ещё
    // не загружена. complete=true это окно отключает.
    public static IReadOnlyList<LocalCall> Unmatched(
        IReadOnlyList<LocalCall> local,
        IReadOnlyList<PhonePbxLogEntry> server,
        bool complete)
    {
        // Min over an all-null sequence of long? yields null, which disables the age window below.
        var oldest = server.Select(e => e.StartedAtMs).Where(t => t != null).Min();
        var live = local.Where(l =>
            complete || oldest == null || l.StartedAtMs >= oldest - WindowMs).ToList();

        var serverCallIds = new HashSet<string>(StringComparer.Ordinal);
        var serverCallRefs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in server)
        {
            serverCallIds.Add(e.CallId);
            // A local call that holds the id of the transferred leg still counts as matched to the
            // follow-up record.
            if (!string.IsNullOrWhiteSpace(e.TransferOf)) serverCallIds.Add(e.TransferOf!);
            if (!string.IsNullOrWhiteSpace(e.CallRef)) serverCallRefs.Add(e.CallRef!);
        }

        var claimed = new HashSet<string>(StringComparer.Ordinal); // свои записи АТС
        var sent = new List<LocalCall>();
        var pending = new List<LocalCall>();
        foreach (var l in live)
        {
            if (!string.IsNullOrWhiteSpace(l.PbxCallId) && serverCallIds.Contains(l.PbxCallId!))
            {
                // Every record sharing that id or transfer id is claimed, so a transfer chain
                // hides all its legs from fallback matching.
                foreach (var e in server.Where(e =>
                             e.CallId == l.PbxCallId || e.TransferOf == l.PbxCallId))
                    claimed.Add(e.CallId);
                continue;
            }
            if (!string.IsNullOrWhiteSpace(l.CallRef) && serverCallRefs.Contains(l.CallRef!))
            {
                var hit = server.FirstOrDefault(e => e.CallRef == l.CallRef);
                // Only the first record with this CallRef is claimed; further records with the
                // same ref stay open to fallback.
                if (hit != null) claimed.Add(hit.CallId);
                continue;
            }
            // Only calls with neither id go to the fallback; a call that has an id which is absent
            // on the server is kept unmatched as is.
            if (string.IsNullOrWhiteSpace(l.PbxCallId) && string.IsNullOrWhiteSpace(l.CallRef))
                pending.Add(l); // недошедший исходящий
            else
                sent.Add(l);    // дошедший, но записи АТС нет
        }

        // Фолбэк: пары упорядочены по дистанции, ближайшие сопоставляются первыми;
        // каждый интент и каждая запись АТС участвуют не более чем в одной паре.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        // The sort over all candidate pairs is what makes the matching greedy by distance, not by
        // local list order.
        foreach (var (l, e, _) in pending
                     .SelectMany(l => server.Where(e => !claimed.Contains(e.CallId) && SameCall(l, e))
                         .Select(e => (l, e, Distance(l, e))))
                     .OrderBy(p => p.Item3))
        {
            // Claimed is checked again because earlier pairs in this loop may have taken this
            // record.
            if (taken.Contains(l.Id) || claimed.Contains(e.CallId)) continue;
            taken.Add(l.Id);
            claimed.Add(e.CallId);
        }
        // Не сопоставленные фолбэком интенты остаются в результате.
        sent.AddRange(pending.Where(l => !taken.Contains(l.Id)));
        // Calls that matched by id or ref come first, fallback leftovers after; Merge re-sorts, so
        // this order only shows to direct callers.
        return sent;
    }

    // Полное слияние сервер+интенты, от новых позиций к старым.
    public static IReadOnlyList<LogItem> Merge(
        IReadOnlyList<LocalCall> local,
        IReadOnlyList<PhonePbxLogEntry> server,
        bool complete)
    {
        var unmatched = Unmatched(local, server, complete);
        // Equal AtMs values keep this order, because OrderByDescending is stable: server records
        // ahead of local calls.
        return server.Select(e => (LogItem)new LogItem.Server(e))
            .Concat(unmatched.Select(l => (LogItem)new LogItem.Local(l)))
            .OrderByDescending(i => i.AtMs)
            .ToList();
    }

    // Направление записи берётся из ролей (caller), без ролей — из Direction;
    // если оно неизвестно, направление не проверяется.
    static bool SameCall(LocalCall l, PhonePbxLogEntry e)
    {
        // Any non-empty role list decides the direction, even one that lacks "caller", which then
        // reads as inbound.
        var caller = e.Roles.Count > 0 ? e.Roles.Contains("caller")
            : e.Direction switch { "outbound" => true, "inbound" => false, _ => (bool?)null };
        if (caller.HasValue && caller.Value != l.Outgoing) return false;
        var peer = PeerKey(l.Number);
        if (peer == null || peer != PeerKey(e.PeerNumber)) return false;
        return Distance(l, e) <= WindowMs;
    }

    // Ключ собеседника — не более 8 последних цифр пользовательской части адреса.
    public static string? PeerKey(string? s)
    {
        if (s == null) return null;
        // A bare number gets a sip: prefix so UserOf parses it the same way as a full address.
        var d = new string(PbxIdentity.UserOf(s.Contains(':') || s.Contains('@') ? s : $"sip:{s}")
            .Where(char.IsAsciiDigit).ToArray());
        // For "+7 912 345-67-89" the digits are 79123456789 and the key is 23456789; no digits
        // gives null, which never matches.
        return d.Length == 0 ? null : d.Length > 8 ? d[^8..] : d;
    }

    static long Distance(LocalCall l, PhonePbxLogEntry e) =>
        new long?[] { e.StartedAtMs, e.EndedAtMs }.Where(t => t != null)
            .Select(t => Math.Abs(t!.Value - l.StartedAtMs)).DefaultIfEmpty(long.MaxValue).Min();
}
