/*
 * Picks the locally logged calls that the server call log does not yet cover and merges them with
 * the server entries, newest first. Local calls are matched by call id, then by call ref. Those
 * with neither are paired with unclaimed server entries by direction, peer and time. Whatever
 * stays unmatched is shown as a local call.
 */
using VelreVan.Api;
using VelreVan.Calls;

namespace VelreVan.Calllog;

/// <summary>Слить наш журнал с серверным: вызовы без call-id сопоставляем по времени и собеседнику.</summary>
public static class LocalLogMerge
{
	/// <summary>
	/// Largest start or end gap allowed for a pairing; also how far before the oldest server entry
	/// local calls are still considered.
	/// </summary>
	public const long WindowMs = 20000;

	public static IReadOnlyList<LocalCall> Unmatched(IReadOnlyList<LocalCall> local, IReadOnlyList<PhonePbxLogEntry> server, bool complete)
	{
		// Null when no server entry has a start time, and then no local call is cut off. With
		// oldest 100000, local calls from 80000 on are kept.
		var oldest = server.Select(e => e.StartedAtMs).Where(t => t is not null).Min();
		var window = local.Where(l => complete || oldest is not { } o || l.StartedAtMs >= o - WindowMs).ToList();
		var knownIds = new HashSet<string>(StringComparer.Ordinal);
		var knownRefs = new HashSet<string>(StringComparer.Ordinal);
		foreach (var e in server)
		{
			knownIds.Add(e.CallId);
			if (!string.IsNullOrWhiteSpace(e.TransferOf)) knownIds.Add(e.TransferOf);
			if (!string.IsNullOrWhiteSpace(e.CallRef)) knownRefs.Add(e.CallRef);
		}
		var claimed = new HashSet<string>(StringComparer.Ordinal);
		var kept = new List<LocalCall>();
		var unbound = new List<LocalCall>();
		// Calls matched by id or ref are dropped. Those whose id or ref the server lacks are kept
		// to await their entry.
		foreach (var l in window)
			if (!string.IsNullOrWhiteSpace(l.PbxCallId) && knownIds.Contains(l.PbxCallId))
			{
				foreach (var e in server.Where(e => e.CallId == l.PbxCallId || e.TransferOf == l.PbxCallId)) claimed.Add(e.CallId);
			}
			else if (!string.IsNullOrWhiteSpace(l.CallRef) && knownRefs.Contains(l.CallRef))
				{
					var e = server.FirstOrDefault(e => e.CallRef == l.CallRef);
					if (e is not null) claimed.Add(e.CallId);
				}
				else if (string.IsNullOrWhiteSpace(l.PbxCallId) && string.IsNullOrWhiteSpace(l.CallRef))
					unbound.Add(l); // без call-id и вилки сверять некуда: лишнее по посторонним признакам снимем ниже парой
				else
					kept.Add(l); // ждем запись на сервере
		// Closest pairs come first and are taken greedily, so each local call and each server
		// entry is used at most once. Claims made in the loop are rechecked there.
		var pairs = (from l in unbound
					 from e in server
					 where !claimed.Contains(e.CallId) && SameCall(l, e)
					 select (l, e, Distance: Distance(l, e))).OrderBy(p => p.Distance);
		var taken = new HashSet<string>(StringComparer.Ordinal);
		foreach (var (l, e, _) in pairs)
			if (!taken.Contains(l.Id) && !claimed.Contains(e.CallId)) { taken.Add(l.Id); claimed.Add(e.CallId); }
		kept.AddRange(unbound.Where(l => !taken.Contains(l.Id)));
		return kept;
	}

	public static IReadOnlyList<LogItem> Merge(IReadOnlyList<LocalCall> local, IReadOnlyList<PhonePbxLogEntry> server, bool complete)
	{
		return server.Select<PhonePbxLogEntry, LogItem>(e => new LogItem.Server(e))
			.Concat(Unmatched(local, server, complete).Select<LocalCall, LogItem>(l => new LogItem.Local(l)))
			.OrderByDescending(i => i.AtMs).ToList();
	}

	/// <summary>Для лога и истории: голый и авторизованный номер собеседника - один человек, ключ по последним 8 цифрам.</summary>
	public static string? PeerKey(string? s)
	{
		if (s is null) return null;
		var d = new string(PbxIdentity.UserOf(s.Contains(':') || s.Contains('@') ? s : "sip:" + s).Where(char.IsAsciiDigit).ToArray());
		// For digits 79123456789 the key is 23456789; fewer than 8 digits are used whole, and no
		// digits gives null.
		return d.Length == 0 ? null : d.Length <= 8 ? d : d[^8..];
	}

	static bool SameCall(LocalCall l, PhonePbxLogEntry e)
	{
		// Roles decide the direction when present, else Direction. An unknown direction skips the
		// direction check rather than failing it.
		var outgoing = e.Roles is { Count: > 0 } r ? r.Contains("caller") : (bool?)(e.Direction is "outbound" ? true : e.Direction is "inbound" ? false : null);
		if (outgoing is { } o && o != l.Outgoing) return false;
		var peer = PeerKey(l.Number);
		if (peer is null || peer != PeerKey(e.PeerNumber)) return false;
		// Время сверяем и по началу, и по концу серверной записи.
		return Distance(l, e) <= WindowMs;
	}

	/// <summary>
	/// With both server times null the distance is long.MaxValue, so SameCall never matches.
	/// </summary>
	static long Distance(LocalCall l, PhonePbxLogEntry e) =>
		new long?[] { e.StartedAtMs, e.EndedAtMs }.Where(t => t is not null).Select(t => Math.Abs(t!.Value - l.StartedAtMs)).DefaultIfEmpty(long.MaxValue).Min();
}
