using VelreVan.Coach;

namespace VelreVan.Board;

/// <summary>
/// The supervisor's bounded copy of one call's coach transcript: the agent's
/// own <see cref="TranscriptState"/> event algebra without capture, history, or an
/// audio sink — folding is the same pure function as the agent windows, so <c>Trans</c>
/// snapshots and live deltas cannot drift. It only ever holds one call.
/// </summary>
public sealed record SupervisorCoachTranscript(
    string CallId,
    IReadOnlyList<SupervisorCoachTranscript.Line>? LineList = null,
    IReadOnlyList<CoachCard>? CardList = null,
    bool Ended = false)
{
    /// <summary>Bounded render window, newest kept: a backlog cannot grow this panel.</summary>
    public const int MaxLines = 200;

    /// <summary>Cards shown at once.</summary>
    public const int MaxCards = 6;

    public IReadOnlyList<Line> Lines => LineList ?? [];

    public IReadOnlyList<CoachCard> Cards => CardList ?? [];

    public SupervisorCoachTranscript Apply(CoachFrame frame)
    {
        // Frames for any other call are ignored, so this copy only ever holds one call.
        if (frame.CallId != CallId)
        {
            return this;
        }

        switch (frame)
        {
            case CoachFrame.Line l:
            {
                // Whitespace-only text is dropped without touching the list.
                var text = l.Text.Trim();
                if (text.Length == 0)
                {
                    return this;
                }

                var line = new Line(l.Seq, l.Speaker, text, l.Partial);
                var list = Lines.ToList();
                // A frame reusing a Seq replaces that line, so a partial is overwritten by its
                // update or final instead of duplicating.
                var merged = list.FindLastIndex(x => x.Seq == l.Seq);
                if (merged >= 0)
                {
                    list[merged] = line;
                }
                else
                {
                    list.Add(line);
                }

                // Keeps the newest MaxLines: with 205 lines, the first 5 are skipped.
                return this with { LineList = list.Skip(Math.Max(0, list.Count - MaxLines)).ToList() };
            }

            case CoachFrame.Hints h:
            {
                // New cards come first; old cards survive only if not retracted and not resent, so
                // a resent Id moves to the front once.
                var items = h.Cards.Concat(Cards.Where(c => !h.RetractList.Contains(c.Id)
                    && h.Cards.All(n => n.Id != c.Id)));
                // Overflow beyond MaxCards drops the oldest cards.
                return this with { CardList = items.Take(MaxCards).ToList() };
            }

            case CoachFrame.CallEnd:
                // Lines and cards stay visible after the call ends.
                return this with { Ended = true };

            default:
                return this;
        }
    }

    /// <summary>One transcript line (final or in-progress partial).</summary>
    public sealed record Line(int Seq, string Speaker, string Text, bool Partial);
}
