using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Calls;

/// <summary>A unit of work for the client to perform.</summary>
public abstract record MergeStep
{
    /// <summary>Refer each listed leg to the room.</summary>
    public sealed record Refer(IReadOnlyList<string> Legs) : MergeStep
    {
        /// <summary>
        /// Record equality would compare the list references; this compares the contents, so two
        /// Refers with the same legs in the same order are equal.
        /// </summary>
        public bool Equals(Refer other) => other is not null && Legs.SequenceEqual(other.Legs);

        /// <summary>
        /// Hashing only the count agrees with the sequence equality, because equal lists always
        /// have equal counts.
        /// </summary>
        public override int GetHashCode() => Legs.Count;
    }

    /// <summary>The host's call is gone; the merge has failed.</summary>
    public sealed record Failed() : MergeStep;

    /// <summary>The conference is established; the request is complete.</summary>
    public sealed record Finished(
        IReadOnlyList<string> Joined,
        IReadOnlyList<string> NotJoined,
        string Host,
        bool NewConference) : MergeStep
    {
        public bool Equals(Finished other) =>
            other is not null
            && Joined.SequenceEqual(other.Joined)
            && NotJoined.SequenceEqual(other.NotJoined)
            && Host == other.Host
            && NewConference == other.NewConference;

        /// <summary>
        /// Counts stand in for the lists so that equal Finished values always hash the same.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Joined.Count, NotJoined.Count, Host, NewConference);
    }
}

/// <summary>Where a merge is. The client keys its UI off this; it is not a concurrency token.</summary>
public enum MergePhase { Joining, Referring, Done, Failed }

/// <summary>Where one conference leg is, by the evidence observed so far.</summary>
public enum MergeLegState
{
    /// <summary>Not referred yet — the host is still calling the room.</summary>
    Waiting,
    /// <summary>The refer has been sent. Awaiting confirmation either way.</summary>
    Referred,
    /// <summary>Confirmed: the leg left the call list after its refer, or the UA reported the refer succeeded.</summary>
    Joined,
    /// <summary>The UA reported the refer failed.</summary>
    Failed,
}

/// <summary>One call offered to the merge, by the facts the call list exposes.</summary>
public readonly record struct MergeCall(string Id, bool Talking);

/// <summary>
/// The state machine behind conferencing a held call into an active one. Every input is passed in and
/// every decision returned, so the reconciliation logic is testable against recorded call lists rather
/// than a phone.
/// </summary>
/// <remarks>
/// Two shapes, decided by <see cref="IsNew"/>:
/// <list type="bullet">
/// <item><b>New room</b>: every leg is referred to the room once the HOST is talking in it.</item>
/// <item><b>Existing room</b>: the host is already there, so only the other leg moves.</item>
/// </list>
/// Confirmation is OBSERVED, never assumed: a referred leg is Joined once it has left the call list or
/// its transfer succeeded. Losing the host's call fails the merge.
/// </remarks>
public sealed class ConferenceMerge
{
    /// <summary>New room: the guest and the held call join the host's room.</summary>
    public ConferenceMerge(string room, (string Id, string Name) guest, (string Id, string Name) consult)
    {
        Room = room; IsNew = true; Phase = MergePhase.Joining;
        // The new-room case starts in Joining, because no leg may be referred until the host is
        // talking in the room.
        _legs = [new Leg(guest.Id, guest.Name, MergeLegState.Waiting),
                 new Leg(consult.Id, consult.Name, MergeLegState.Waiting)];
    }

    /// <summary>Existing room: the host is already in it; the other call moves to join.</summary>
    public ConferenceMerge(string room, string host, (string Id, string Name) consult)
    {
        // The host is already in the room, so there is nothing to wait for and referring can start
        // at once.
        Room = room; IsNew = false; Host = host; Phase = MergePhase.Referring;
        _legs = [new Leg(consult.Id, consult.Name, MergeLegState.Waiting)];
    }

    public string Room { get; }
    public string Host { get; private set; }
    public MergePhase Phase { get; private set; }
    public bool IsNew { get; }
    public IReadOnlyList<(string Id, string Name, MergeLegState State)> Legs =>
        _legs.Select(l => (l.Id, l.Name, l.State)).ToList();

    private readonly List<Leg> _legs;

    /// <summary>The host's dial is in flight; record its id so the call list can be attributed.</summary>
    public void HostStarted(string id) => Host = id;

    /// <summary>True when this merge claims the call — the host or one of its legs.</summary>
    public bool Owns(string id) => Host == id || _legs.Any(l => l.Id == id);

    /// <summary>Every leg still waiting, as one Refer; those legs are marked Referred together.</summary>
    public MergeStep PendingRefers()
    {
        // Outside Referring this returns null, so a caller may poll it freely without sending
        // refers early.
        if (Phase != MergePhase.Referring) return null;
        var waiting = _legs.Where(l => l.State == MergeLegState.Waiting).Select(l => l.Id).ToList();
        if (waiting.Count == 0) return null;
        // Legs are marked Referred only after the id list is taken, so the Refer names exactly the
        // legs it moves, and a second call finds none waiting.
        for (var i = 0; i < _legs.Count; i++)
            if (_legs[i].State == MergeLegState.Waiting) _legs[i] = _legs[i] with { State = MergeLegState.Referred };
        return new MergeStep.Refer(waiting);
    }

    /// <summary>Called whenever a fresher call list lands. A missing host fails the merge; a referred leg
    /// that has left the list counts as joined.</summary>
    public MergeStep Update(IReadOnlyList<MergeCall> calls)
    {
        // Duplicate ids in the call list are collapsed, keeping the first, so ToDictionary cannot
        // throw.
        var byId = calls.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
        switch (Phase)
        {
            case MergePhase.Joining:
                // Until HostStarted supplies an id, the list cannot be attributed, so nothing is
                // decided yet.
                if (Host == null) return null;
                if (!byId.TryGetValue(Host, out var h)) { Phase = MergePhase.Failed; return new MergeStep.Failed(); }
                // A host that is present but not yet talking is still connecting; wait for a later
                // list.
                if (!h.Talking) return null;
                Phase = MergePhase.Referring;
                return PendingRefers();

            case MergePhase.Referring:
                // The host is the only authority left here. Another leg being absent is NOT failure:
                // a referred leg that has left the list has moved to the room.
                if (Host != null && !byId.ContainsKey(Host)) { Phase = MergePhase.Failed; return new MergeStep.Failed(); }
                for (var i = 0; i < _legs.Count; i++)
                    if (_legs[i].State == MergeLegState.Referred && _legs[i].Id != Host && !byId.ContainsKey(_legs[i].Id))
                        _legs[i] = _legs[i] with { State = MergeLegState.Joined };
                return FinishIfResolved();

            default:
                return null;
        }
    }

    /// <summary>The UA's verdict on a leg's refer: a success marks the leg
    /// <see cref="MergeLegState.Joined"/>, a failure marks it <see cref="MergeLegState.Failed"/>.</summary>
    public MergeStep TransferResult(string leg, bool succeeded)
    {
        var i = _legs.FindIndex(l => l.Id == leg);
        // A verdict for an unknown leg, one not yet referred, one already decided, or one arriving
        // after the merge ended is ignored.
        if (Phase != MergePhase.Referring || i < 0 || _legs[i].State != MergeLegState.Referred) return null;
        _legs[i] = _legs[i] with { State = succeeded ? MergeLegState.Joined : MergeLegState.Failed };
        return FinishIfResolved();
    }

    private MergeStep FinishIfResolved()
    {
        // Finish only when no leg is still Waiting or Referred; one Failed leg does not stop the
        // others from finishing.
        if (!_legs.All(l => l.State is MergeLegState.Joined or MergeLegState.Failed)) return null;
        Phase = MergePhase.Done;
        return new MergeStep.Finished(
            Joined: _legs.Where(l => l.State == MergeLegState.Joined).Select(l => l.Name).ToList(),
            NotJoined: _legs.Where(l => l.State == MergeLegState.Failed).Select(l => l.Name).ToList(),
            Host: Host, NewConference: IsNew);
    }

    private sealed record Leg(string Id, string Name, MergeLegState State);
}
