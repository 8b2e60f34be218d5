using VelreVan.Coach;

namespace VelreVan.Tests.Intercom;

public class CoachFrameTests
{
    [Fact]
    public void ATranscriptLineIsReadAndCutToTheTextCap()
    {
        var text = new string('a', CoachFrame.TextMax + 500);
        var f = CoachFrame.Parse($$"""{"kind":"line","callId":"c1","seq":4,"speaker":"guest","text":"{{text}}","partial":true}""");

        var line = Assert.IsType<CoachFrame.Line>(f);
        Assert.Equal(("c1", 4, "guest", true), (line.CallId, line.Seq, line.Speaker, line.Partial));
        Assert.Equal(CoachFrame.TextMax, line.Text.Length);
    }

    [Fact]
    public void HintsKeepOnlyCardsWithAnIdAndSomethingToShow()
    {
        var f = CoachFrame.Parse("""
            {"kind":"hints","callId":"c1","seq":2,"retract":["old"],
             "cards":[{"id":"k1","title":"Delivery","answer":"Within an hour"},{"answer":"no id"},{"id":"k3"}],
             "meta":{"final":true,"collectionId":"menu"}}
            """);

        var hints = Assert.IsType<CoachFrame.Hints>(f);
        Assert.Equal("k1", Assert.Single(hints.Cards).Id);
        Assert.Equal(["old"], hints.RetractList);
        Assert.True(hints.MetaOrEmpty.Final);
        Assert.Equal("menu", hints.MetaOrEmpty.CollectionId);
    }

    [Fact]
    public void NudgeAlertsOfUnknownKindsAreDropped()
    {
        var f = CoachFrame.Parse("""
            {"kind":"nudges","callId":"c1","seq":1,"speaker":"guest","votes":{"order":0.8},"satisfied":["phone"],
             "alerts":[{"kind":"stoplist","text":"No salmon today"},{"kind":"weather","text":"Rain"}]}
            """);

        var n = Assert.IsType<CoachFrame.Nudges>(f);
        Assert.Equal(0.8, n.Votes["order"]);
        Assert.Equal("stoplist", Assert.Single(n.Alerts).Kind);
    }

    [Fact]
    public void BrokenOrIncompleteFramesAreDroppedAndUnknownKindsPassRaw()
    {
        Assert.Null(CoachFrame.Parse("{not json"));
        Assert.Null(CoachFrame.Parse("""{"kind":"line","callId":"c1","seq":1,"speaker":"guest"}"""));
        Assert.Null(CoachFrame.Parse("""{"kind":"paused","seq":1,"reason":"budget"}"""));
        Assert.IsType<CoachFrame.TaskSignal>(CoachFrame.Parse("""{"kind":"task.offer","callId":"c1"}"""));
        Assert.IsType<CoachFrame.TranslateSignal>(CoachFrame.Parse("""{"type":"translate.state","callRef":"x"}"""));
        Assert.IsType<CoachFrame.CallEnd>(CoachFrame.Parse("""{"kind":"call_end","callId":"c1"}"""));
    }
}
