namespace Garvora.Peer;

/// <summary>
/// Реплей-кэш в ПАМЯТИ: на каждого отправителя — id сообщений с датой истечения.
/// Ключ — hex отправителя.
/// </summary>
public sealed class ReplayCache(int cap = ReplayCache.DefaultCap)
{
    /// <summary>
    /// The cap applies per sender.
    /// </summary>
    public const int DefaultCap = 256;

    /// <summary>Значения — ДАТЫ ИСТЕЧЕНИЯ (unix s), не «первый id».</summary>
    private readonly Dictionary<string, Dictionary<string, long>> _bySender = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();

    public int Cap { get; } = cap;

    /// <summary>Дубликат = id уже в кэше И НЕ ИСТЁК;
    /// просроченное — удалится на ближайшей записи этого отправителя и не считается дуплём.</summary>
    public bool Seen(byte[] sender, byte[] msgId, long now)
    {
        using var _ = _lock.EnterScope();
        // An entry counts only while its expiry has not passed. Stale entries stay until that
        // sender's next Record.
        return _bySender.TryGetValue(P2pBytes.Hex(sender), out var per) &&
               per.TryGetValue(P2pBytes.Hex(msgId), out var exp) && exp >= now;
    }

    /// <summary>"ok" | "dup".</summary>
    public string Record(byte[] sender, byte[] msgId, long ts, int ttl, long now)
        => Record(P2pBytes.Hex(sender), P2pBytes.Hex(msgId), ts, ttl, now);

    public string Record(string sender, string msgId, long ts, int ttl, long now)
    {
        using var _ = _lock.EnterScope();
        if (!_bySender.TryGetValue(sender, out var per))
            _bySender[sender] = per = new Dictionary<string, long>(StringComparer.Ordinal);
        // Stale entries are purged before the duplicate check, so an expired id is accepted again.
        foreach (var stale in per.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList()) per.Remove(stale);
        if (per.ContainsKey(msgId)) return "dup";
        // cap: вытесняется запись с самым ранним истечением.
        if (per.Count >= Cap) per.Remove(per.MinBy(kv => kv.Value).Key);
        // This is the same bound as the last second TimeVerdict accepts, so once an entry lapses
        // the envelope itself is rejected as expired.
        per[msgId] = ts + ttl + Envelope.SkewSec;
        return "ok";
    }

    /// <summary>Восстановить запись с готовым истечением (unix s), без проверки cap.</summary>
    public void Put(string senderHex, string msgIdHex, long until)
    {
        using var _ = _lock.EnterScope();
        if (!_bySender.TryGetValue(senderHex, out var per)) _bySender[senderHex] = per = new(StringComparer.Ordinal);
        // Overwrites any existing expiry and can push a sender above Cap.
        per[msgIdHex] = until;
    }

    public string Export()
    {
        using var _ = _lock.EnterScope();
        // One line per sender: the sender hex, then id:expiry pairs separated by spaces.
        return string.Join("\n", _bySender.Select(kv => kv.Key + " " + string.Join(" ",
            kv.Value.Select(e => $"{e.Key}:{e.Value}"))));
    }

    public void Import(string text)
    {
        using var _ = _lock.EnterScope();
        // Replaces the whole cache. Senders with no entries and entries lacking a colon or number
        // are skipped, and a repeated sender line replaces the earlier one.
        _bySender.Clear();
        foreach (var line in text.Split('\n'))
        {
            var p = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 2) continue;
            var per = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var e in p.Skip(1))
            {
                int c = e.IndexOf(':');
                if (c > 0 && long.TryParse(e[(c + 1)..], out var exp))
                    per[e[..c]] = exp;
            }
            _bySender[p[0]] = per;
        }
    }
}
