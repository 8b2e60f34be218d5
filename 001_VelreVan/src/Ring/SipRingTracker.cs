namespace VelreVan.Ring;

using VelreVan.Calls;

/// <summary>
/// Вызов, который у нас ещё гудит, хотя на доске он уже взят или завершён: причина и пояснение.
/// </summary>
public sealed record StaleRing(string CallId, string Reason, string Why);

/// <summary>
/// Следит, чтобы гудок не висел дольше grace, когда доска уже считает вызов взятым или завершённым.
/// </summary>
public sealed class StaleRingWatch
{
    private const long DefaultGraceMs = 3000;
    public const long GraceMs = DefaultGraceMs;

    public StaleRingWatch(long graceMs = DefaultGraceMs)
    {
        _grace = graceMs;
        _tracks = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Если на доске терминальное держится не меньше grace, а ringing по callId всё ещё есть — выдаёт причину и забывает.
    /// </summary>
    /// <param name="ringing">Что сейчас на SipWatcher'е: callId, ключ и время начала ringing.</param>
    /// <param name="board">Сверяется этот кадр.</param>
	public IReadOnlyList<StaleRing> Step(IReadOnlyList<(string CallId, string Key, long RingingSinceMs)> ringing, RingBoard board)
    {
        // Elapsed grace is measured on the board's clock, so StaleSince and the grace check stay
        // in one time base.
        var now = board.Now;

        // Ушло из ringing — забываем его, вернулось позже с нуля
        foreach (var id in _tracks.Keys.Where(id => ringing.All(r => r.CallId != id)).ToList())
        {
            _tracks.Remove(id);
        }

        var source = board.RingingSource;
        var blocks = board.Ringing;
        // Only "pbx" and "cloud" sources with a blocks list are judged; otherwise every ringing
        // call gets no verdict and its StaleSince is cleared.
        var canJudge = (source == "pbx" || source == "cloud") && blocks != null;
        var stale = new List<StaleRing>();

        foreach (var (callId, fromKey, since) in ringing)
        {
            if (!_tracks.TryGetValue(callId, out var track))
            {
                _tracks[callId] = track = new Track();
            }

            // The key is resolved once and kept, so a call keeps matching its card even if later
            // frames stop mapping it.
            track.Key ??= board.KeyOf(callId, fromKey);
            (string Reason, string Why)? verdict = null;
            if (canJudge)
            {
                if (track.Key is { } key && blocks!.FirstOrDefault(b => b.Key == key) is { } block)
                {
                    // На этом источнике карточка возвращалась. Времена с обеих сторон — окно, где мне звонили, пока ловил гудок.
                    track.SeenSource = source;
                    track.SeenAt = board.ReceivedAt;

                    // The ringing start is shifted by SkewMs into the server clock, so an answer
                    // stamped before our ringing began is not counted.
                    if (TakenAfter(block, since + board.SkewMs, board.MyExtensions))
                    {
                        verdict = ("board: answered elsewhere", "взят");
                    }
                }
                else if (track.SeenSource == source && track.SeenAt is { } at && board.ReceivedAt is { } receivedAt && receivedAt > at)
                {
                    verdict = ("board: ended", "вызова на доске больше нет");
                }
            }

            // With no verdict the grace timer restarts, so a verdict has to hold for a full grace
            // without a break.
            if (verdict is not var (reason, why))
            {
                track.StaleSince = null;

                continue;
            }

            track.StaleSince ??= now;
            // Example: verdict first seen at now=10000 with grace 3000 is reported at now>=13000,
            // once, because the track is then dropped.
            if (now - track.StaleSince.Value >= _grace)
            {
                stale.Add(new(callId, reason, why));
                // If the same callId is still ringing next step, a fresh Track starts and the
                // grace has to elapse again.
                _tracks.Remove(callId);
            }
        }

        return stale;
    }

    private sealed class Track
    {
        public string? Key;

        public string? SeenSource;

        public long? SeenAt;

        public long? StaleSince;
    }

    private long _grace;

    private readonly Dictionary<string, Track> _tracks;

    private static bool TakenAfter(
		VelreVan.Api.PhoneRingingBlock b,
		long ringingSinceServer,
		IReadOnlySet<string> mine)
    {
        if (!RingWho.Taken(b))
        {
            return false;
        }

        // A hand-off to one of my own extensions is not "taken elsewhere".
        if (b.HandedTo is { } t && mine.Contains(t))
        {
            return false;
        }

        // A missing or unparseable AnsweredAt counts as not taken.
        return RingTime.ParseIso(b.AnsweredAt) is { } at && at >= ringingSinceServer;
    }
}

/// <summary>
/// Что мои трубки показывают по входящим вызовам, с трёх сторон: calls (какие вызовы гудят, кто ответил), SipWatcher (какие линии гудят/говорят по тем же звонкам) и доска (карточка, ставшая чьей). Без интерфейса и без IO.
/// </summary>
public sealed class SipRingTracker
{
    private const int MaxTracked = 16;

    private readonly List<Tracked> _calls = [];

    public bool Any => _calls.Count > 0;

    public void Clear() => _calls.Clear();

    public void Step(
		IReadOnlyList<PhoneCallView> calls,
		Func<string, PhoneCallView> ended,
		IReadOnlyDictionary<string, SipLinePresence> lines,
		string? me,
		long now,
		Func<PhoneCallView, VelreVan.Api.PhoneRingGroup?>? groupOf = null)
    {
        if (me != null)
        {
            // Without me no new calls are added, but the ones already tracked are still aged and
            // released below.
            foreach (var c in calls
				.Where(c => !c.Outgoing && c.IsRinging))
            {
                var n = _calls.FindIndex(t => t.CallId == c.Id);

                var t = n < 0 ? new(c.Id, SipRing.Key(c.RingKey, c.Id), c.Number, groupOf?.Invoke(c), now, new HashSet<string>(StringComparer.Ordinal)) : _calls[n];

                // Peers are unioned rather than replaced, so a line that stopped ringing before
                // the answer can still be matched as the one that answered.
                var rang = new HashSet<string>(t.Rang, StringComparer.Ordinal);
                rang.UnionWith(SipRing.RingingPeers(lines, me, t.Caller));

                t = t with { Rang = rang };
                if (n >= 0)
                {
                    _calls[n] = t;
                }
                else
                {
                    _calls.Add(t);
                }
            }
        }

        // Iterates backwards so RemoveAt does not shift entries not yet visited.
        for (var i = _calls.Count - 1; i >= 0; i--)
        {
            var t = _calls[i];
            var c = calls.FirstOrDefault(c => c.Id == t.CallId);
            if (c != null && c.IsRinging)
            {
                continue;
            }

            // Answered on my own line: nothing to show others, drop at once.
            if (c != null && c.IsTalking)
            {
                _calls.RemoveAt(i);
                continue;
            }

            // A call still listed but no longer active supplies its own outcome; otherwise the
            // ended lookup is asked.
            var f = c != null && !c.IsActive ? c : ended(t.CallId);

            // Гудок кончился: помнить дальше, что на самом деле ушло на другую линию.
            if (t.EndedAt == null)
            {
                t = t with { EndedAt = now, Elsewhere = f?.AnsweredElsewhere == true };
            }
            else if (!t.Elsewhere && f?.AnsweredElsewhere == true)
            {
                t = t with { Elsewhere = true };
            }

            // Кто именно взял — среди линий, у которых звонило, и с какого момента там разговор.
            if (t.Elsewhere && t.AnsweredBy == null && SipRing.AnsweredBy(t.Rang, lines, t.EndedAt!.Value, t.Caller) is { } by)
            {
                t = t with { AnsweredBy = by, AnsweredAt = lines.GetValueOrDefault(by)?.TalkingSinceMs ?? now };
            }
            // С какого-то момента им вообще не занимаются — отпускаем.
            if (now - t.EndedAt!.Value > 10000)
            {
                _calls.RemoveAt(i);
            }
            else
            {
                _calls[i] = t;
            }
        }

        // Drops the oldest entries first, since new calls are appended at the end.
        if (_calls.Count > MaxTracked)
        {
            _calls.RemoveRange(0, _calls.Count - MaxTracked);
        }
    }

    public IReadOnlyList<VelreVan.Api.PhoneRingingBlock> Blocks(
		IReadOnlyDictionary<string, SipLinePresence> lines,
		string? me,
		IReadOnlyCollection<string> people,
		long now)
    {
        if (me == null || _calls.Count == 0)
        {
            return Array.Empty<VelreVan.Api.PhoneRingingBlock>();
        }

        // With full coverage a ringing block is published even when no peer rings, so others can
        // see an empty ringing state.
        var covered = lines.Count > 0 && SipRing.Covers(lines, people);
        var blocks = new List<VelreVan.Api.PhoneRingingBlock>();
        foreach (var t in _calls)
        {
            if (t.EndedAt == null)
            {
                var peers = SipRing.RingingPeers(lines, me, t.Caller);
                if (peers.Count > 0 || covered)
                {
                    blocks.Add(SipRing.RingingBlock(t.Key, t.Group, t.StartedAt, me, peers));
                }
            }
            else if (t.Elsewhere && now - t.EndedAt.Value <= SipRing.AnswerKeepMs)
            {
                // Falls back to the ring end time when the answering line had no talking
                // timestamp.
                blocks.Add(SipRing.AnsweredBlock(t.Key, t.Group, t.StartedAt, t.AnsweredBy, t.AnsweredAt ?? t.EndedAt.Value));
            }
        }

        return blocks;
    }

    private sealed record Tracked(
		string CallId,
		string Key,
		string Caller,
		VelreVan.Api.PhoneRingGroup? Group,
		long StartedAt,
		IReadOnlySet<string> Rang,
		long? EndedAt = null,
		bool Elsewhere = false,
		string? AnsweredBy = null,
		long? AnsweredAt = null);
}
