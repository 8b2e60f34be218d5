namespace VelreVan.Board;

/// <summary>
/// Receiver for the board topics of the PA data line.
/// </summary>
public interface IPaBoardSink
{
    /// <summary>
    /// One handler for each board topic on the PA data line.
    /// </summary>
    void OnSnapshot(PaBoardSnapshotFrame f);
    void OnToday(PaBoardTodayFrame f);
    void OnLocalState(PaBoardLocalState s);
    /// <summary>
    /// The local board feed was withdrawn for the given reason.
    /// </summary>
    void OnLocalRevoked(string reason);
}
