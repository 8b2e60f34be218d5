/*
 * Holds an epoch and seq cursor for each watched topic and turns frames, resync results and clock
 * ticks into Action lists for the caller. Ev chains each frame on its topic's held seq, and
 * RequestResync keeps at most one state.get outstanding per topic. StateGot or StateGetLost closes
 * that request, and a failure schedules a backoff retry that Tick later fires.
 */
using System.Text.Json.Nodes;

namespace Garvora.Voip;

/// <summary>One watched topic's cursor.</summary>
public sealed class PaTopicCursor
{
    public string? Epoch;
    public string? Seq;
    /// <summary>
    /// Set while a state.get is outstanding. It is cleared by StateGot, StateGetLost or
    /// ResetInFlight.
    /// </summary>
    public bool ResyncInFlight;
    /// <summary>
    /// Indexes PaWire.ResyncBackoffMs. It rises with each failed state.get and returns to zero on a
    /// snapshot.
    /// </summary>
    public int ResyncAttempt;
    public long? NextResyncAtMs;
}

/// <summary>Pure reducer over watched topic frames.</summary>
public sealed class PaReducer
{
    private readonly long _heartbeatMs;

    public long LastFrameAtMs { get; private set; }
    public System.Collections.Generic.OrderedDictionary<string, PaTopicCursor> Topics { get; } = new(StringComparer.Ordinal);

    public PaReducer(IEnumerable<string> watched, long atMs, long heartbeatMs = 30000)
    {
        _heartbeatMs = heartbeatMs;
        LastFrameAtMs = atMs;
        foreach (var t in watched) Topics.TryAdd(t, new());
    }

    public IReadOnlyList<string> Watched => [.. Topics.Keys];

    public void SetWatched(IEnumerable<string> set)
    {
        var want = set.ToList();
        // Removed topics lose their cursor, kept topics keep their epoch and seq, and new topics
        // start empty.
        foreach (var gone in Topics.Keys.Where(t => !want.Contains(t)).ToList()) Topics.Remove(gone);
        foreach (var t in want) Topics.TryAdd(t, new());
    }

    /// <summary>Reconnect: inFlight is meaningless across sockets; keep epoch/seq so a still-monotonic
    /// frame chains.</summary>
    public void ResetInFlight()
    {
        foreach (var c in Topics.Values) { c.ResyncInFlight = false; c.NextResyncAtMs = null; }
    }

    private void RequestResync(string topic, string why, List<Action> outList)
    {
        // Unwatched topics and topics already in flight add no action.
        if (!Topics.TryGetValue(topic, out var c) || c.ResyncInFlight) return;
        c.ResyncInFlight = true;
        c.NextResyncAtMs = null;
        outList.Add(new Action("state.get", topic, why));
    }

    /// <summary>Requests a resync for every topic that has no epoch yet.</summary>
    public List<Action> ResyncUnknown(string why)
    {
        var outList = new List<Action>();
        foreach (var (topic, c) in Topics.ToList())
            if (c.Epoch is null) RequestResync(topic, why, outList);
        return outList;
    }

    public List<Action> Tick(long atMs)
    {
        var outList = new List<Action>();

        foreach (var (topic, c) in Topics.ToList())
            if (!c.ResyncInFlight && c.NextResyncAtMs is { } due && atMs >= due) RequestResync(topic, "retry", outList);

        // With the default heartbeat of 30000 and frames last seen at 0, a silence round fires at
        // 40001 but not at 40000.
        if (atMs - LastFrameAtMs > _heartbeatMs + 10000)
        {
            foreach (var topic in Topics.Keys.ToList()) RequestResync(topic, "silence", outList);
            LastFrameAtMs = atMs; // one round per heartbeat window
        }
        return outList;
    }

    public long? NextDueMs()
    {
        if (Topics.Count == 0) return null;
        // This is the first ms at which Tick's strict silence check fires. Any earlier pending
        // retry replaces it, and in-flight topics are skipped because Tick would not retry them.
        long earliest = LastFrameAtMs + _heartbeatMs + 10000 + 1;
        foreach (var c in Topics.Values)
            if (!c.ResyncInFlight && c.NextResyncAtMs is { } d && d < earliest) earliest = d;
        return earliest;
    }

    public List<Action> StateGetLost(long atMs, string topic)
    {
        if (!Topics.TryGetValue(topic, out var c)) return [];
        c.ResyncInFlight = false;
        var backoff = PaWire.ResyncBackoffMs;
        // The attempt count picks the delay, and the last entry repeats once the list runs out.
        // With three entries, the fourth and later failures all use the third.
        c.NextResyncAtMs = atMs + backoff[Math.Min(c.ResyncAttempt, backoff.Count - 1)];
        c.ResyncAttempt++;
        return [];
    }

    public List<Action> StateGot(long atMs, string topic, string? epoch, string? seq)
    {
        if (!Topics.TryGetValue(topic, out var c)) return [];
        c.Epoch = epoch;
        c.Seq = seq;
        c.ResyncInFlight = false;
        c.ResyncAttempt = 0;
        c.NextResyncAtMs = null;
        // A snapshot counts as a frame for the silence check.
        LastFrameAtMs = atMs;
        return [new Action("apply", topic, "snapshot")];
    }

    public List<Action> Ev(long atMs, string topic, string? epoch, string? seq, JsonObject? data)
    {
        var outList = new List<Action>();
        LastFrameAtMs = atMs;

        if (topic == "watch.heartbeat")
        {
            // Topics absent from cursors are left alone. A topic is resynced if its epoch differs,
            // its counters are missing or unreadable, or the tip is ahead of the held seq.
            var curs = data?["cursors"] as JsonObject;
            foreach (var t in Topics.Keys.ToList())
            {
                if (curs?[t] is not JsonObject cur) continue;
                var c = Topics[t];
                // decimal counter comparison: a tip that is not ahead of the held seq needs nothing
                var cTip = PaWire.CounterValue(PaWire.Str(cur["seq"]));
                var cSeq = PaWire.CounterValue(c.Seq);
                if (c.Epoch == PaWire.Str(cur["epoch"]) && cSeq is not null && cTip is not null && !(cTip > cSeq)) continue;
                // an epoch-only change MUST resync or static topics go silently stale
                RequestResync(t, "heartbeat", outList);
            }
            outList.Add(new Action("drop", topic, "heartbeat"));
            return outList;
        }

        if (topic == "state.reset")
        {
            // A topics array limits the reset to the watched names it lists, and without one every
            // watched topic is reset. With epoch cleared, later frames drop as no_base until the
            // snapshot arrives.
            var names = data?["topics"] is JsonArray arr
                ? arr.Select(PaWire.Str).OfType<string>().Where(Topics.ContainsKey).ToList()
                : Topics.Keys.ToList();
            foreach (var t in names) { var c = Topics[t]; c.Epoch = null; c.Seq = null; RequestResync(t, "reset", outList); }
            outList.Add(new Action("drop", topic, "reset"));
            return outList;
        }

        if (!Topics.TryGetValue(topic, out var tc)) { outList.Add(new Action("drop", topic, "not_watched")); return outList; }

        var frameCounter = PaWire.CounterValue(seq);
        var heldCounter = PaWire.CounterValue(tc.Seq);
        // A frame in the same epoch whose counter is not above the held one is a repeat: with 7
        // held, frames 7 and 5 both drop.
        if (tc.Epoch == epoch && heldCounter is not null && frameCounter is not null && frameCounter <= heldCounter)
        { outList.Add(new Action("drop", topic, "stale")); return outList; }

        if (PaWire.SnapshotTopics.Contains(topic))
        {
            tc.Epoch = epoch; tc.Seq = seq; // snapshot topics replace (idempotent)
            outList.Add(new Action("apply", topic));
            return outList;
        }

        // Without a matching epoch and a held counter there is nothing to chain on, so a snapshot
        // is requested. The reason is no_base when no epoch is held.
        if (tc.Epoch != epoch || heldCounter is null)
        {
            var why = tc.Epoch is null ? "no_base" : "epoch";
            RequestResync(topic, why, outList);
            outList.Add(new Action("drop", topic, why));
            return outList;
        }

        // Only the next counter chains: with 7 held, 8 applies and 9 means a frame was missed. A
        // null frame counter also lands here.
        if (frameCounter != heldCounter + 1)
        {
            RequestResync(topic, "gap", outList);
            outList.Add(new Action("drop", topic, "gap"));
            return outList;
        }

        tc.Seq = seq;
        outList.Add(new Action("apply", topic));
        return outList;
    }

    /// <summary>
    /// Act is apply, drop or state.get, and Why carries a reason such as stale, gap or retry.
    /// </summary>
    public sealed record Action(string Act, string Topic, string? Why = null);
}
