using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Voip;

namespace VelreVan.Ring;

// Presence views derived from UA SUBSCRIBE (target = dialed extension). Dialog = line occupancy
// (free/ringing/talking); presence = the target's own availability (open/closed).

/// <summary>Line presence as observed over the UA's subscriptions (see <see cref="SipLines"/>).</summary>
public sealed record SipLinePresence(
    string? Dialog = null,             // free | ringing | talking
    string? Direction = null,          // initiator | recipient (only while ringing)
    string? Presence = null,           // open | closed
    long? TalkingSinceMs = null,       // local clock: start of talking
    long? RingingSinceMs = null,       // local clock: start of current ringing
    string? Peer = null                // counterpart while ringing/talking
)
{
    /// <summary>
    /// These literals are the wire values compared against UA events, so renaming one silently
    /// breaks matching in SipLines, SipPresence and SipRing.
    /// </summary>
    public const string Free = "free", Ringing = "ringing", Talking = "talking", Open = "open", Closed = "closed";

    /// <summary>Presence actually answerable for: empty (subscription not established) means
    /// nothing is known — not "free".</summary>
    public bool Usable
        => Dialog is Talking or Ringing || Presence == Closed || (Dialog == Free && Presence == Open);
}

/// <summary>Per-extension SIP subscription state of the UA with a bounded watch set. Instance (not
/// static): the watch set tracks what its own UA can actually see.</summary>
public sealed class SipLines
{
    /// <summary>
    /// Holds only keys that are also in the watch set; Watch and Clear prune it, and Apply refuses
    /// unwatched targets.
    /// </summary>
    private readonly Dictionary<string, SipLinePresence> _lines = new(StringComparer.Ordinal);
    private HashSet<string> _watch = new(StringComparer.Ordinal);

    /// <summary>Current knowledge per watched dialed target (may be empty).</summary>
    public IReadOnlyDictionary<string, SipLinePresence> States => _lines;

    /// <summary>Any watched target currently has confirmed knowledge.</summary>
    public bool Live => _lines.Values.Any(l => l.Usable);

    /// <summary>Sync the watch set (unchanged = no-op). Lines that left the set drop their
    /// knowledge. Returns whether the set changed (the caller re-syncs the UA).</summary>
    public bool Watch(IEnumerable<string> targets)
    {
        // Bounded to 60 targets so the SUBSCRIBE count stays limited.
        var next = targets.Where(LineWatch.IsTarget).Take(60)
            .ToHashSet(StringComparer.Ordinal);
        // Compares as sets, so reordered or duplicated input with the same members reports no
        // change, and the UA is not re-synced.
        if (next.SetEquals(_watch)) return false;
        _watch = next;

        // Snapshotted with ToList because removing from the dictionary while enumerating its keys
        // would throw.
        foreach (var d in _lines.Keys.Where(k => !next.Contains(k)).ToList())
            _lines.Remove(d);
        return true;
    }

    /// <summary>The currently watched dialed targets.</summary>
    public IReadOnlyCollection<string> Watched => _watch;

    /// <summary>Drop watch set AND knowledge (logout etc.).</summary>
    public void Clear()
    {
        // Replaced rather than cleared, because Watched hands out the set itself.
        _watch = new HashSet<string>(StringComparer.Ordinal);
        _lines.Clear();
    }

    /// <summary>Apply a UA line event to the views. Returns whether a presentation-relevant
    /// bit changed — caller re-derives only then. <paramref name="nowMs"/> is the local clock for
    /// ringing and talking start.</summary>
    public bool Apply(SipUaEvent.LineState e, long nowMs)
    {
        // Only watched targets are tracked; anything else must not recreate knowledge for a line
        // that was dropped.
        if (!_watch.Contains(e.Target)) return false; // late callback after unwatch/clear

        // A first event for a target starts from an all-null record, which is not Usable.
        var cur = _lines.GetValueOrDefault(e.Target) ?? new SipLinePresence();
        // Storing null keeps an "unsupported" line at "nothing known", instead of treating it as a
        // state.
        var state = e.State == "unsupported" ? null : e.State; // unknown wire codes carry no value
        SipLinePresence next;

        switch (e.Event)
        {
            case "dialog":
            {
                // Start times survive repeated notifies of the same state. A first talking report
                // straight after subscribing (previous dialog null) leaves TalkingSinceMs null,
                // since the real start is unknown.
                next = cur with
                {
                    Dialog = state,
                    Direction = state == SipLinePresence.Ringing ? e.Direction : null,
                    RingingSinceMs = state == SipLinePresence.Ringing
                        ? (cur.Dialog == SipLinePresence.Ringing ? cur.RingingSinceMs : nowMs)
                        : null,
                    TalkingSinceMs = state == SipLinePresence.Talking
                        ? (cur.Dialog == SipLinePresence.Talking ? cur.TalkingSinceMs
                            : cur.Dialog != null ? nowMs
                            : null)
                        : null,
                    Peer = (state == SipLinePresence.Ringing || state == SipLinePresence.Talking)
                        ? e.Peer : null
                };
                break;
            }
            case "presence":
            {
                next = cur with { Presence = state };
                break;
            }
            default:
                return false;
        }

        // A first event that leaves the record empty is still stored and reported, so the target
        // appears in States.
        if (next == cur && _lines.ContainsKey(e.Target)) return false;
        _lines[e.Target] = next;
        return true;
    }
}
