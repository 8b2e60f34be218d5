namespace VelreVan.Board;

/// <summary>
/// Does this manager get assist on this call right now? The transcript
/// panel stays greyed out unless the board is Ready, the row still exists, the
/// manager holds <c>board.coach</c> at THIS (already folded) location, and the
/// console offer is enabled. This only decides whether the client asks at all.
/// </summary>
public static class SupervisorCoachGate
{
    public static bool Allowed(BoardView v, string locationId, string callId, long nowMs)
    {
        // A view for another location, a board that is not Ready, or no coach right rejects before
        // the screen is built.
        if (v.LocationId != locationId || v.Status != BoardStatus.Ready || !v.Rights.Coach)
        {
            return false;
        }

        // Reuses the console's own screen so the gate and the rendered row agree; a missing row or
        // missing Transcript action both yield false.
        var screen = ConsoleModel.Screen(v, nowMs, null);
        return screen.Calls?.FirstOrDefault(c => c.Id == callId)?.Action(ConsoleCallActionKind.Transcript) is not null;
    }
}
