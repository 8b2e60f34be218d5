using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Coach;

/// <summary>
/// Call Coach panel state. <c>Preliminary</c> marks cards from a band that
/// may still be replaced; <c>LastGuest</c> is the guest's latest line.
/// </summary>
public sealed record CoachUi(
    bool Connected = false,
    IReadOnlyList<CoachCard>? Cards = null,
    bool Preliminary = false,
    string? LastGuest = null,
    string? CallId = null,
    int? Seq = null,
    int? GuestSeq = null)
{
    /// <summary>
    /// Null cards read as an empty list so equality and the reducer never have to test for null.
    /// </summary>
    public IReadOnlyList<CoachCard> CardList => Cards ?? [];

    // Records compare IReadOnlyList<CoachCard> by reference; equality lets the
    // view skip redundant dispatcher hops and layout passes.
    public bool Equals(CoachUi? o) => o is not null
        && Connected == o.Connected
        && CardList.SequenceEqual(o.CardList)
        && Preliminary == o.Preliminary && LastGuest == o.LastGuest
        && CallId == o.CallId && Seq == o.Seq && GuestSeq == o.GuestSeq;

    /// <summary>
    /// Hashes only fields compared by value; card contents are left out because equal lists may be
    /// distinct instances, so equal states still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Connected, CardList.Count, CallId, Seq);
}

/// <summary>
/// Frames → <see cref="CoachUi"/> transitions.
/// </summary>
public static class CoachReducer
{
    /// <summary>Cards shown at once.</summary>
    public const int MaxCards = 3;

    /// <summary>
    /// A call start resets the panel to a fresh state, dropping cards and guest line from the
    /// previous call; a call end keeps them but marks the panel disconnected.
    /// </summary>
    public static CoachUi Reduce(CoachUi cur, CoachFrame frame) => frame switch
    {
        CoachFrame.CallStart c => new CoachUi(Connected: true, CallId: c.CallId),
        CoachFrame.CallEnd => cur with { Connected = false },
        CoachFrame.Line ln when ln.Speaker == "guest" && ln.Text.Trim().Length > 0
            => cur with { LastGuest = ln.Text, GuestSeq = ln.Seq, CallId = ln.CallId },
        CoachFrame.Line ln => cur with { CallId = ln.CallId },
        CoachFrame.Hints h =>
            cur with
            {
                // New cards come first, followed by the earlier ones.
                Cards = h.Cards.Concat(
                        // Retracted ids leave; so does an earlier card whose
                        // id arrives again in the new band.
                        cur.CardList.Where(c => !h.RetractList.Contains(c.Id)
                            && !h.Cards.Any(n => n.Id == c.Id)))
                    .Take(MaxCards).ToList(),
                Preliminary = h.Preliminary,
                CallId = h.CallId,
                Seq = h.Seq,
            },
        _ => cur,
    };
}
