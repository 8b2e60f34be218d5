using Garvora.Voip;
using VelreVan.Ring.Signals;

namespace VelreVan.Tests.Lines;

/// <summary>The ring signal chosen for an incoming call (RingPick.Choose, as RingSignals.Select calls it with its states
/// and its file cache).</summary>
public sealed class RingChoiceTests
{
    private static readonly RingAssetsState Mine = new("conn-1", Assets:
    [
        new RingAsset("ring-bell", "catalog", "https://x/1", "h-bell", 10, "ring-soft", null),
        new RingAsset("ring-soft", "catalog", "https://x/2", "h-soft", 10, null, null),
    ]);
    private static readonly RingAssetsState Other = new("conn-2", Assets: [new RingAsset("ring-bell", "catalog", "https://y/1", "h-other", 10, null, null)]);

    private static RingSelection Choose(bool enabled, string signal, params string[] cached) =>
        RingPick.Choose(enabled, new PbxRing("direct", signal), Mine, [Other, Mine],
            sha => cached.Contains(sha) ? "/rings/" + sha : null, "C:/Windows/Media/Ring01.wav");

    /// <summary>The current account's own file wins; without it its fallback plays; switched off, Windows rings.</summary>
    [Fact]
    public void TheCurrentAccountsSignalThenItsFallbackThenWindows()
    {
        Assert.Equal(new RingSelection("/rings/h-bell", RingSelection.Pbx, "ring-bell", "ring-bell"), Choose(true, "ring-bell", "h-bell", "h-other", "h-soft"));
        Assert.Equal(new RingSelection("/rings/h-soft", RingSelection.Fallback, "ring-soft", "ring-bell"), Choose(true, "ring-bell", "h-other", "h-soft"));
        Assert.Equal(new RingSelection("C:/Windows/Media/Ring01.wav", RingSelection.System), Choose(false, "ring-bell", "h-bell"));
    }

    /// <summary>A missing file keeps the wanted signal (RingSignals then refreshes); a malformed signal wants nothing.</summary>
    [Fact]
    public void AMissingFileIsWantedAndAMalformedSignalIsNot()
    {
        Assert.Equal(("ring-bell", RingSelection.System), (Choose(true, "ring-bell").Wanted, Choose(true, "ring-bell").Kind));
        Assert.Null(Choose(true, "Bell!", "h-bell").Wanted);
    }
}
