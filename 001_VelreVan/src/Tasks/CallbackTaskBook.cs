/*
 * Keeps the callback task offers currently held for this user, merging push signals (Offer,
 * Withdraw) with full list snapshots (Reconcile), and turns newly seen offers into a display and
 * sound plan (Plan). Offers live in a dictionary keyed by task id, with a list keeping first-added
 * order; Put and Remove keep the two in step. A bounded set of "taskId:round" keys decides whether
 * a signal is fresh. Fresh tasks queue in a pending list that each Plan call drains.
 */
using VelreVan.Api;

namespace VelreVan.Tasks;

public sealed class CallbackTaskBook
{
    public const long BatchMs = 1500;
    public const int SeenCap = 500;

    readonly Dictionary<string, HeldOffer> _offers = new(StringComparer.Ordinal);
    readonly List<string> _order = [];
    readonly LinkedList<string> _seenOrder = [];
    readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    readonly List<string> _pendingNew = [];
    /// <summary>
    /// Starts far in the past so the first Plan can sound; halving keeps nowMs minus it from
    /// overflowing.
    /// </summary>
    long _lastSoundAtMs = long.MinValue / 2;

    /// <summary>
    /// Builds a new list on each read, in the order offers were first added.
    /// </summary>
    public IReadOnlyList<HeldOffer> Held => _order.Select(id => _offers[id]).ToList();

    public HeldOffer? Get(string taskId) => _offers.GetValueOrDefault(taskId);

    public bool Offer(CallbackTaskSignal s, long nowMs)
    {
        var prev = _offers.GetValueOrDefault(s.TaskId);
        // A round of 0 or less is never rejected as stale; e.g. with round 3 held, round 2 is
        // rejected but round 0 is accepted.
        if (prev != null && s.Round >= 1 && s.Round < prev.Round) return false;
        var fresh = See($"{s.TaskId}:{s.Round}");
        // Merges with the held entry: the round never goes down, a missing location or deadline
        // falls back to the held one, first-seen time is kept, and Waiting resets to false.
        var h = new HeldOffer(s.TaskId, Math.Max(s.Round, prev?.Round ?? 0),
            s.LocationId ?? prev?.LocationId,
            prev?.FirstAtMs ?? nowMs,
            s.DeadlineAtMs ?? prev?.DeadlineAtMs, false);
        Put(h);
        // A fresh key for an already held task queues only when it carries a real round, so an
        // unnumbered repeat never re-sounds.
        if (fresh && (s.Round > 0 || prev == null) && !_pendingNew.Contains(s.TaskId)) _pendingNew.Add(s.TaskId);
        // HeldOffer compares by value, so a merge that changes nothing, with an already seen key,
        // reports no change.
        return h != prev || fresh;
    }

    public bool Withdraw(CallbackTaskSignal s)
    {
        var prev = _offers.GetValueOrDefault(s.TaskId);
        if (prev == null) return false;
        if (s.Round >= 1 && s.Round < prev.Round) return false;
        if (s.KeepsOffer) return false;
        // A state signal only matters when it says the task keeps waiting; then the entry is
        // marked Waiting instead of removed.
        if (s.Kind == CallbackTaskSignal.SignalKind.State && !s.KeepsWaiting) return false;
        if (s.KeepsWaiting)
        {
            if (prev.Waiting) return false;
            Put(prev with { Waiting = true });
            return true;
        }
        return Remove(s.TaskId);
    }

    public bool Drop(string taskId) => Remove(taskId);

    public bool Reconcile(IEnumerable<PhoneCallback> items, string? me, string? locationId, long nowMs)
    {
        var all = items.ToList();
        bool changed = false;
        var byId = new Dictionary<string, PhoneCallback>(StringComparer.Ordinal);
        foreach (var c in all) byId[c.Id] = c;

        // Iterates a copy because Remove edits _order.
        foreach (var id in _order.ToList())
        {
            var h = _offers[id];
            if (locationId != null && h.LocationId != null && h.LocationId != locationId) continue;
            var c = byId.GetValueOrDefault(id);
            // A task absent from the snapshot is removed only when no location is given, since
            // other locations were skipped above; a present one stays while it is searching and
            // not snoozed for me.
            if (c == null
                    ? !(locationId != null && (h.LocationId == null || h.LocationId == locationId))
                    : !(CallbackTaskRules.Searching(c) && !(me != null && CallbackTaskRules.SnoozedFor(c, me, nowMs))))
            {
                Remove(id);
                changed = true;
            }
        }
        foreach (var c in all)
        {
            if (_offers.ContainsKey(c.Id)) continue;
            if (!CallbackTaskRules.OfferedTo(c, me, nowMs)) continue;
            var round = c.Offer?.Round ?? 0;
            Put(new HeldOffer(c.Id, round, c.LocationId ?? locationId, nowMs, null, false));
            // Marks the round as seen without queueing it, so a later Offer for that round does
            // not count as fresh.
            See($"{c.Id}:{round}");
            changed = true;
        }
        return changed;
    }

    public OfferPlan Plan(bool busy, PhoneTaskPolicy policy, long nowMs)
    {
        var view = Held;
        if (busy)
        {
            // While busy, pending tasks are discarded rather than deferred, so they never sound
            // later.
            _pendingNew.Clear();
            return new OfferPlan(Array.Empty<HeldOffer>(), null, new HashSet<string>(), view.Count);
        }
        var fresh = _pendingNew.Where(_offers.ContainsKey).ToList();
        _pendingNew.Clear();
        // SoundGapMin is in minutes; e.g. 2 gives 120000 ms, and the wait is never shorter than
        // BatchMs.
        var gap = Math.Max(0, policy.SoundGapMin) * 60_000L;
        string? point = null;
        if (fresh.Count > 0 && policy.Sound && nowMs - _lastSoundAtMs >= Math.Max(gap, BatchMs))
        {
            // Only the first pending task sounds; all pending ones are still returned as fresh.
            point = fresh[0];
            _lastSoundAtMs = nowMs;
        }
        return new OfferPlan(view, point, new HashSet<string>(fresh, StringComparer.Ordinal), view.Count);
    }

    /// <summary>
    /// The seen keys are kept, so rounds seen before Clear stay non-fresh.
    /// </summary>
    public void Clear()
    {
        _offers.Clear();
        _order.Clear();
        _pendingNew.Clear();
    }

    void Put(HeldOffer o)
    {
        if (!_offers.ContainsKey(o.TaskId)) _order.Add(o.TaskId);
        _offers[o.TaskId] = o;
    }

    bool Remove(string taskId)
    {
        _pendingNew.Remove(taskId);
        if (!_offers.Remove(taskId)) return false;
        _order.Remove(taskId);
        return true;
    }

    bool See(string key)
    {
        if (!_seen.Add(key)) return false;
        _seenOrder.AddLast(key);
        // Evicts the oldest keys once over SeenCap; an evicted key can count as fresh again.
        while (_seen.Count > SeenCap)
        {
            _seen.Remove(_seenOrder.First!.Value);
            _seenOrder.RemoveFirst();
        }
        return true;
    }
}
