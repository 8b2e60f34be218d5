using System.Globalization;
using VelreVan.Api;
using VelreVan.Calllog;

namespace VelreVan.Tests.Calllog;

/// <summary>Call details: CallDetailModel over PhoneApi on a loopback cloud API loads the row's recording and its
/// transcript; TranscriptLogic finds the typed words in it, as the detail view's search does.</summary>
public sealed class CallDetailTests : IDisposable
{
    private readonly LoopbackApi _cloud = new();

    private CallDetailModel Model() => new(_cloud.Api,
        new PhonePbxLogEntry("call-1", 1_000, "inbound", "answered", new PhonePbxParty("external", "+15550102030"),
            new PhonePbxParty("ext", Extension: "101"), PeerNumber: "+15550102030", RecId: "rec-1"),
        "own-1", "loc-1", isOwner: true, now: () => 5_000);

    [Fact]
    public async Task TheRecordingsTranscriptLoadsAndTheSearchFindsEveryLineAndPlaceWithTheWord()
    {
        // The search below is case-insensitive, so it runs under the invariant culture and gives
        // the same hits on every machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var model = Model();
        // The fake cloud answers two requests in order: the recording lookup, then the fetch of
        // its finished transcript "t1".
        var server = Task.Run(async () => (
            await _cloud.Answer(200, """{"recording":{"recId":"rec-1","texts":{"t1":{"kind":"transcript","status":"done"}}}}"""),
            await _cloud.Answer(200, """{"text":{"textId":"t1","recId":"rec-1","segments":[{"speaker":"caller","text":"About the Invoice"},{"speaker":"agent","text":"Sure"},{"text":"invoice sent, INVOICE paid"}]}}""")));

        await model.LoadAsync();
        var (get, texts) = await server;

        Assert.Contains("\"action\":\"get\"", get.Body);
        Assert.Contains("\"textId\":\"t1\"", texts.Body);
        Assert.Equal(RecState.Ready, model.State.RecState);
        var segments = Assert.IsType<TextLoad.Loaded>(model.State.TranscriptBody).Text.SegmentList;
        // The padded query is trimmed and its case ignored; the "Sure" segment has no match and
        // drops out.
        var found = TranscriptLogic.Matching(segments, " invoice ");
        Assert.Equal(["About the Invoice", "invoice sent, INVOICE paid"], found.Select(s => s.Text));
        // Hits are (start, length): "invoice" starts at 0, and "INVOICE" starts at 14, after
        // "invoice sent, ".
        Assert.Equal([(0, 7), (14, 7)], TranscriptLogic.Hits(found[1].Text, "Invoice"));
        // A blank query returns the same list instance, unfiltered.
        Assert.Same(segments, TranscriptLogic.Matching(segments, "  "));
    }

    [Fact]
    public async Task AMissingRecordingIsUnavailableWithNoTextFetchAndForgetTakesTheServersAnswer()
    {
        var model = Model();
        Assert.True(model.State.CanForget);
        // Only one answer is queued, so a 404 must end the load with no transcript fetch.
        var server = _cloud.Answer(404, """{"error":"not_found"}""");
        await model.LoadAsync();
        await server;
        Assert.Equal(RecState.Unavailable, model.State.RecState);
        Assert.Null(model.State.TranscriptBody);

        server = _cloud.Answer(200, """{"known":false}""");
        await model.ForgetAsync();
        var (line, body) = await server;
        // Forget posts the row's peer number; the server's "known":false means the model does not
        // report it as forgotten, and reports no failure either.
        Assert.Equal("POST /sip/familiar/forget", line);
        Assert.Contains("5550102030", body);
        Assert.False(model.State.Forgot);
        Assert.Null(model.State.ForgetFailed);
    }

    public void Dispose() => _cloud.Dispose();
}
