using System.Text.Json;
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.SelfServe;

namespace VelreVan.Tests.Pbx;

/// <summary>What the console offers for listening, whispering or barging into an operator's call, from the board as the cloud sends it.</summary>
public sealed class MonitorOfferTests
{
    static readonly MonitorTarget Me = new("own-1", "loc-1", "conn-1", "299");

    static BoardView View(string callState, string talkingWith)
    {
        // The triple-dollar raw string keeps JSON braces literal; only {{{...}}} is interpolated.
        using var doc = JsonDocument.Parse($$$"""
            {"isOwner":true,"rights":{"read":true,"write":true,"monitor":true},
             "modes":{"listen":{"allowed":true},"whisper":{"allowed":true},"barge":{"allowed":false,"reason":"policy"}},
             "snapshot":{"locationId":"loc-1","features":["monitor-target-connection"],
               "calls":[{"id":"c1","state":"{{{callState}}}","talkingWith":{{{talkingWith}}}}]}}
            """);
        var state = PhoneJson.BoardState(doc.RootElement);
        // Rights and modes come from the parsed board state, as they arrive from the cloud.
        return new BoardView("loc-1", 1, BoardStatus.Ready, state.Snapshot, null, state, state.Rights, Stale: false);
    }

    const string Talking = """{"channelId":"ch-7","kind":"external","state":"answered"}""";

    [Fact]
    public void ATalkingCallOffersTheModesThePolicyAllowsAndNoOther()
    {
        // The sixth argument is false here; a true value in the busy case below sets
        // `OwnCallBusy`.
        var offer = MonitorGate.Offer(View("talking", Talking), "c1", true, Me, true, false, null);

        Assert.True(offer.Visible && offer.Enabled);
        Assert.Null(offer.ReasonKey);
        var modes = offer.Modes.ToDictionary(m => m.Mode);
        Assert.True(modes[PhoneSsMonitorMode.Listen].Enabled);
        Assert.True(modes[PhoneSsMonitorMode.Whisper].Enabled);
        // Barge is refused by the policy in "modes", even though the rights include monitor.
        Assert.False(modes[PhoneSsMonitorMode.Barge].Enabled);
        Assert.Equal("brdMonPolicy", modes[PhoneSsMonitorMode.Barge].ReasonKey);
    }

    [Fact]
    public void NoOfferWhileTheOperatorIsNotTalkingTheSupervisorIsOnACallOrTheTargetIsElsewhere()
    {
        // A ringing call with no party yet is shown, but disabled with a reason.
        var ringing = MonitorGate.Offer(View("ringing", "null"), "c1", true, Me, true, false, null);
        Assert.True(ringing.Visible);
        Assert.False(ringing.Enabled);
        Assert.Equal("brdMonNeedsTalk", ringing.ReasonKey);

        var busy = MonitorGate.Offer(View("talking", Talking), "c1", true, Me, true, true, null);
        Assert.False(busy.Enabled);
        Assert.True(busy.OwnCallBusy);

        // A target in another location reads as offline.
        var elsewhere = MonitorGate.Offer(View("talking", Talking), "c1", true, Me with { LocationId = "loc-2" }, null, false, null);
        Assert.Equal("brdMonOffline", elsewhere.ReasonKey);
        // An unknown call id gives no visible offer at all.
        Assert.False(MonitorGate.Offer(View("talking", Talking), "c-unknown", true, Me, true, false, null).Visible);
    }

    [Fact]
    public void AMonitorCallTheSupervisorNeverAnswersStopsRingingAfterTheRingTime()
    {
        var start = View("talking", Talking);
        // The board shows the monitor leg for c1 still waiting, i.e. not answered.
        var view = start with { Snapshot = start.Snapshot! with { Monitors = [new BoardMonitor("m1", "c1", "listen", "299", "waiting", "", "conn-1")] } };
        var book = new MonitorSessionBook();
        // Begin and the accepted start share the key "k1", which ties the result to this session.
        book.Begin("c1", PhoneSsMonitorMode.Listen, Me, start, "k1", 0);
        book.StartResult(new MonitorStartResult.Accepted("cmd-1"), "k1", 0);
        // The ring time counts from this incoming call at 1000, not from Begin at 0.
        Assert.True(book.Incoming("sip-1", "Monitor listen", 1_000));
        // At 2000 the ring time has not run out, so nothing happens yet.
        Assert.Empty(book.Observe(view, 2_000));

        // Exactly RingMs after the call came in, the ringing leg is hung up and the session ends.
        var effects = book.Observe(view, 1_000 + MonitorSessionBook.RingMs);
        Assert.Contains(new MonitorEffect.HangUp("sip-1"), effects);
        Assert.Equal((MonitorPhase.Ended, "supervisor_no_answer"), (book.Session!.Phase, book.Session.ErrorCode));
    }
}
