using VelreVan.Api;
using VelreVan.Ring;

namespace VelreVan.Tests.Ring;

public class RingBoardTests
{
    private long _now = 1_765_000_000_000;
    private static readonly PhoneDirectoryEntry Me = new("101", "person", "Me", "free", Me: true);
    private static readonly PhoneDirectoryEntry Anna = new("102", "person", "Anna", "free");

    private PhoneDirectory Dir(PhoneRingingBlock block, string? answeredByDisplay = null) =>
        new([Me, Anna], At: _now, Live: true, Ringing: [block], AnsweredByDisplay: answeredByDisplay);

    [Fact]
    public void AnEndedRingShowsTheColleagueWhoTookItUnlessTheOfficeHidesAnswerers()
    {
        foreach (var (display, expected) in new[]
                 {
                     ((string?)null, new RingOutcome(RingOutcomeKind.Colleague, "Anna", false)),
                     ("hidden", new RingOutcome(RingOutcomeKind.Colleague, null, true)),
                 })
        {
            var board = new RingBoard(() => _now);
            board.Apply(Dir(new PhoneRingingBlock("K", Ringing: ["101", "102"])));
            var watch = board.BeginOutcome("c1", "K", declinedByMe: false, endedElsewhere: false)!;
            _now += 500;
            board.Apply(Dir(new PhoneRingingBlock("K", AnsweredBy: "102", Answered: true), display));

            var outcome = watch.Evaluate().Outcome;
            Assert.Equal(expected, outcome);
            Assert.False(outcome!.WaitsName);
        }
    }

    [Fact]
    public void ASipRingTheBoardSawTakenElsewhereIsReportedStaleOnlyAfterTheGrace()
    {
        var board = new RingBoard(() => _now);
        var ringingSince = _now - 2_000;
        var answeredAt = DateTimeOffset.FromUnixTimeMilliseconds(_now - 1_000).ToString("o");
        board.Apply(Dir(new PhoneRingingBlock("K", AnsweredBy: "102", AnsweredAt: answeredAt)));
        var watch = new StaleRingWatch(3_000);
        var ringing = new[] { ("c1", "K", ringingSince) };

        Assert.Empty(watch.Step(ringing, board));
        _now += 2_999;
        Assert.Empty(watch.Step(ringing, board));
        _now += 1;
        var stale = Assert.Single(watch.Step(ringing, board));
        Assert.Equal(("c1", "board: answered elsewhere"), (stale.CallId, stale.Reason));
    }
}
