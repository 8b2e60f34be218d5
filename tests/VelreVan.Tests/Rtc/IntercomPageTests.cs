using System.Text.Json.Nodes;
using Garvora.Voip;
using Garvora.Voip.Intercom;
using Garvora.Voip.Rtc;
using VelreVan.Intercom;
using static VelreVan.Tests.Rtc.PageWait;

namespace VelreVan.Tests.Rtc;

/// <summary>The intercom page bundle (stubs/voip-intercom) in two pages of headless Chromium; the test
/// carries each side's signals to the other, as the voice socket would.</summary>
public class IntercomPageTests
{
    [ChromiumFact]
    public async Task PointAndStaffConnectAndHearEachOther()
    {
        await using var browser = await Chromium.StartAsync();
        var pointPage = await OpenAsync(browser);
        var staffPage = await OpenAsync(browser);
        var pointUp = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var staffUp = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult is used because the log line may appear more than once.
        using var point = new IcomMedia(pointPage, s => { if (s.Contains("P2P connected")) pointUp.TrySetResult(); });
        using var staff = new IcomMedia(staffPage, s => { if (s.Contains("P2P connected")) staffUp.TrySetResult(); });
        // Signals are crossed directly between the two sides, in place of the voice socket.
        point.SignalOut += (epoch, signal, sdp, candidate) => staff.Signal(new IcomSignal(epoch, signal, sdp, candidate));
        staff.SignalOut += (epoch, signal, sdp, candidate) => point.Signal(new IcomSignal(epoch, signal, sdp, candidate));

        Assert.True(await Wait(point.StartAsync(IcomRole.Point, "de", "s1")));
        Assert.True(await Wait(staff.StartAsync(IcomRole.Staff, "en", "s2")));
        point.Peer(true, 1, []);
        staff.Peer(true, 1, []);
        staff.Talk(true);
        await Wait(pointUp.Task);
        await Wait(staffUp.Task);

        // Audio arriving shows up as inbound audio bytesReceived above zero on the "icom"
        // connection.
        await Until(async () => Audio(await StatsAsync(staffPage, "icom"), "inbound-rtp", "bytesReceived") > 0, "the staff receiving the point's audio");
        await Until(async () => Audio(await StatsAsync(pointPage, "icom"), "inbound-rtp", "bytesReceived") > 0, "the point receiving the staff's audio");
    }

    [ChromiumFact]
    public async Task PushToTalkSwitchesWhetherTheWalkieTalkieMicrophoneIsSent()
    {
        await using var browser = await Chromium.StartAsync();
        var pageA = await OpenAsync(browser);
        var pageB = await OpenAsync(browser);
        using var a = new TalkMedia(pageA);
        using var b = new TalkMedia(pageB);
        var openA = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var openB = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        a.Channel += (id, open) => { if (id == "m2" && open) openA.TrySetResult(); };
        b.Channel += (id, open) => { if (id == "m1" && open) openB.TrySetResult(); };
        // Each signal is relabelled with the sender's id, so B sees A's signals as coming from m1.
        a.SignalOut += s => b.Signal(s with { Peer = "m1" });
        b.SignalOut += s => a.Signal(s with { Peer = "m2" });

        Assert.True(await Wait(a.StartAsync("m1", "en", false, "s1", null, null)));
        Assert.True(await Wait(b.StartAsync("m2", "de", false, "s2", null, null)));
        a.Peers(1, [], [("m2", true)]);
        b.Peers(1, [], [("m1", false)]);
        await Wait(openA.Task);
        await Wait(openB.Task);

        // m2 answered m1's offer; it holds the floor, and its key decides whether its microphone goes out.
        b.Floor("m2");
        // Before the key is pressed, m2's connection to m1 must have sent no audio packets at all.
        Assert.Equal(0, Audio(await Wait(StatsAsync(pageB, "icomTk:m1")), "outbound-rtp", "packetsSent"));
        b.Ptt(true);
        await Until(async () => Audio(await StatsAsync(pageA, "icomTk:m2"), "inbound-rtp", "packetsReceived") > 0, "m1 receiving m2's microphone while m2 talks");
        b.Ptt(false);
        // Packets already in flight at release may still be counted. So stopping is shown by
        // packetsSent staying the same over 500 ms, retried until it holds.
        await Until(async () =>
        {
            double sent = Audio(await StatsAsync(pageB, "icomTk:m1"), "outbound-rtp", "packetsSent");
            await Task.Delay(500);
            return Audio(await StatsAsync(pageB, "icomTk:m1"), "outbound-rtp", "packetsSent") == sent;
        }, "m2's microphone no longer sent after the key is released");
    }

    private static async Task<RtcMediaFactory> OpenAsync(Chromium browser)
    {
        var host = await browser.OpenPageAsync();
        var media = new RtcMediaFactory(host);
        await host.NavigateAsync();
        await Wait(media.Ready);
        return media;
    }

    /// <summary>The page's stats of one of its peer connections, read through the page's own stats operation.</summary>
    private static async Task<List<StatEntry>> StatsAsync(RtcMediaFactory page, string session)
        => StatsSummary.FromJson((await page.InvokeAsync(new JsonObject { ["op"] = "stats", ["s"] = session })).GetProperty("entries"));

    /// <summary>
    /// Sums the field over every audio entry of that type. No matching entry, or no entry with the
    /// field, gives 0.
    /// </summary>
    private static double Audio(List<StatEntry> stats, string type, string field)
        => stats.Where(e => e.Type == type && e.Attrs.TryGetValue("kind", out var k) && k.GetString() == "audio" && e.Attrs.ContainsKey(field))
            .Sum(e => e.Attrs[field].GetDouble());
}
