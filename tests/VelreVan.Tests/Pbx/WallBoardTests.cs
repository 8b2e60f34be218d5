using System.Text.Json;
using VelreVan.Api;
using VelreVan.Board;

namespace VelreVan.Tests.Pbx;

/// <summary>The wall board's live header and operator states from the board snapshot as the cloud sends it.</summary>
public sealed class WallBoardTests
{
    static BoardSnapshot Snapshot()
    {
        using var doc = JsonDocument.Parse("""
            {"locationId":"loc-1","at":100000,
             "calls":[{"id":"c1","direction":"inbound","state":"ringing","startedAt":80000},
                      {"id":"c2","direction":"outbound","state":"ringing","startedAt":10000},
                      {"id":"c3","direction":"inbound","state":"talking","startedAt":1000}],
             "queues":[{"queue":"Sales 501","groupExtension":"501","waiting":2,"longestWaitSec":30,
                        "members":[{"extension":"201","paused":true,"reason":"lunch"},{"extension":"202","paused":false}]}],
             "extensions":[{"extension":"201","registered":true,"state":"idle"},
                           {"extension":"202","registered":true,"state":"idle"},
                           {"extension":"203","registered":true,"state":"talking"},
                           {"extension":"204","registered":false,"state":"idle"},
                           {"extension":"205","kind":"external","registered":true,"state":"idle"}]}
            """);
        return PhoneJson.BoardSnapshot(doc.RootElement);
    }

    [Fact]
    public void WaitingCountsQueuedAndInboundRingingCallsAgedByTheDataAgeAndReadyCountsIdleOperators()
    {
        var (live, queues) = WallModel.Live(Snapshot(), 100_000, driftSec: 5);

        Assert.Equal(new WallLive(3, 35, 1), live);
        Assert.Equal(35, Assert.Single(queues).LongestWaitSec);
        var ops = WallModel.ClassifyOperators(Snapshot(), 100_000).ToDictionary(o => o.Extension);
        Assert.Equal(["201", "202", "203", "204"], ops.Keys);
        Assert.Equal((WallOperatorStatus.Paused, "queue"), (ops["201"].Status, ops["201"].Reason));
        Assert.Equal(WallOperatorStatus.Idle, ops["202"].Status);
        Assert.Equal(WallOperatorStatus.Talking, ops["203"].Status);
        Assert.Equal(WallOperatorStatus.Offline, ops["204"].Status);
    }

    [Fact]
    public void AReadyBoardGoesStaleOnceItsDataIsOverAMinuteOldAndStaysStale()
    {
        var v = new BoardView("loc-1", 1, BoardStatus.Ready, Snapshot(), Stale: false, DataAgeMs: 50_000);

        Assert.False(WallModel.Aged(v, 5_000).Stale);
        var stale = WallModel.Aged(v, 20_000);
        Assert.True(stale.Stale);
        Assert.True(WallModel.Aged(stale with { DataAgeMs = 0 }, 1_000).Stale);
        Assert.True(WallModel.Aged(v with { DataAgeMs = null }, 1_000).Stale);
    }
}
