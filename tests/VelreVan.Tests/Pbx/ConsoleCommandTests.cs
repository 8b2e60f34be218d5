using VelreVan.Api;
using VelreVan.Board;

namespace VelreVan.Tests.Pbx;

/// <summary>The dispatch console sends an operator action only on a live board of its own location and only where the rights allow it.</summary>
public sealed class ConsoleCommandTests
{
    /// <summary>
    /// Same location as the board views below.
    /// </summary>
    static readonly ConsolePlace Place = new("own-1", "loc-1");

    static BoardView View(BoardRights rights, bool stale = false) =>
        new("loc-1", 1, BoardStatus.Ready, null, null, null, rights, Stale: stale);

    [Fact]
    public async Task StaffMayPauseThemselvesButNotOthersAndCoachingNeedsTheCoachRight()
    {
        var sent = new List<ConsoleCommand>();
        var center = new ConsoleCommandCenter((cmd, _) => { sent.Add(cmd); return Task.FromResult(new ConsoleCommandOutcome(true)); }, () => 1_000);
        center.Observe(View(new BoardRights(Read: true, Write: false, Monitor: false, Coach: false, Ack: false)));

        // With only Read, a pause of one's own extension still goes out.
        await center.PerformAsync(new ConsoleCommand.Pause("201", true, "lunch", IsOwn: true), Place);
        Assert.False(await center.PerformAsync(new ConsoleCommand.Pause("202", true, null, IsOwn: false), Place));
        Assert.False(await center.PerformAsync(new ConsoleCommand.Coach("c1", true), Place));
        // A reserve is refused under these rights and sends nothing.
        Assert.False(await center.PerformAsync(new ConsoleCommand.Reserve("501"), Place));

        // The command key is the verb plus the extension, e.g. "pause:201".
        Assert.Equal("pause:201", Assert.Single(sent).Key);
    }

    [Fact]
    public async Task AStaleBoardOrAnotherLocationSendsNothing()
    {
        var sent = new List<ConsoleCommand>();
        var center = new ConsoleCommandCenter((cmd, _) => { sent.Add(cmd); return Task.FromResult(new ConsoleCommandOutcome(true)); }, () => 1_000);
        var all = new BoardRights(true, true, true, true, true);

        // A stale board blocks commands even when every right is granted.
        center.Observe(View(all, stale: true));
        Assert.False(await center.PerformAsync(new ConsoleCommand.Dnd("202", true, false), Place));
        center.Observe(View(all));
        // The board is live and has all rights, but it belongs to loc-1, not to the place.
        Assert.False(await center.PerformAsync(new ConsoleCommand.Dnd("202", true, false), Place with { LocationId = "loc-2" }));

        Assert.Empty(sent);
    }
}
