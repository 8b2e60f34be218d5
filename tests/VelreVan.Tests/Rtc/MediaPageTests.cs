using Garvora.Voip;
using Garvora.Voip.Rtc;
using static VelreVan.Tests.Rtc.PageWait;

namespace VelreVan.Tests.Rtc;

/// <summary>The embedded media page in Debian's headless Chromium (/usr/bin/chromium), driven over
/// the DevTools protocol the way WebView2RtcHost drives it on Windows.</summary>
public class MediaPageTests
{
    [ChromiumFact]
    public async Task TwoSessionsOfThePageConnectToEachOtherOnLoopback()
    {
        await using var browser = await Chromium.StartAsync();
        var hostA = await browser.OpenPageAsync();
        var hostB = await browser.OpenPageAsync();
        var a = new RtcMediaFactory(hostA);
        var b = new RtcMediaFactory(hostB);
        await hostA.NavigateAsync();
        await hostB.NavigateAsync();
        await Wait(a.Ready);
        await Wait(b.Ready);

        var connectedA = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var connectedB = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var sa = (RtcMediaSession)a.Create([], false, false, new MediaCallbacks(s => { if (s == "connected") connectedA.TrySetResult(); }, _ => { }));
        var sb = (RtcMediaSession)b.Create([], false, false, new MediaCallbacks(s => { if (s == "connected") connectedB.TrySetResult(); }, _ => { }));

        string offer = await Wait(sa.CreateOfferAsync(false, false));
        Assert.Contains("m=audio", offer);
        Assert.Contains("a=candidate:", offer);
        string answer = await Wait(sb.CreateAnswerAsync(offer, false));
        await Wait(sa.SetRemoteAnswerAsync(answer, false));
        await Wait(connectedA.Task);
        await Wait(connectedB.Task);

        // The pair can still be settling right after both report connected: read the stats until it has sent.
        await Until(async () => (await sa.RawStatsAsync()).Any(e => e.Type == "candidate-pair" && e.Attrs["state"].GetString() == "succeeded" && e.Attrs["bytesSent"].GetDouble() > 0),
            "a succeeded candidate pair with bytes sent");
        sa.Close();
        sb.Close();
    }
}
