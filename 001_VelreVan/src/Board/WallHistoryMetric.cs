/*
 * Lists the history metrics shown in wall cells, from answered to CSAT.
 */
namespace VelreVan.Board;

public enum WallHistoryMetric
{
    Answered,
    Missed,
    Abandoned,
    SlaPct,
    AsaSec,
    CsatAvg,
}
