using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Offline;

namespace VelreVan.Tests.Calllog;

/// <summary>Record a call: CallRecorder over PaRecordBackend and ApiRecordBackend as CallFeaturesHub joins them;
/// the call has no PA reference, so the commands go to the cloud API on a loopback server.</summary>
public sealed class CallRecorderTests : IDisposable
{
    private readonly LoopbackApi _cloud = new();
    private long _now = 10_000;
    private readonly CallRecorder _recorder;

    public CallRecorderTests()
    {
        var ops = new PaOpsEngine(() => "sub|line", new ApiPaCloud(_cloud.Api), new MemoryPaOpsStore(), () => _now);
        (string Owner, string Location)? scope = ("own-1", "loc-1");
        _recorder = new CallRecorder(new PaRecordBackend(new ApiRecordBackend(_cloud.Api, () => scope), ops, _ => null, () => _now),
            () => _now);
    }

    private const string Seen = """{"policy":{"available":true},"calls":[{"callId":"srv-1","peer":{"number":"+15550102030"},"onDemand":{"state":"off"}}]}""";

    [Fact]
    public async Task StartGoesToTheObservedServerCallAndTheNextReadingShowsItRecording()
    {
        var read = _cloud.Answer(200, Seen);
        await _recorder.TickAsync("c1", "5550102030", talking: true, localTalking: 1);
        Assert.StartsWith("GET /sip/my-record?", (await read).Line);
        Assert.True(_recorder.State("c1").CanStart);

        var post = _cloud.Answer(200, """{"callId":"srv-1","commandId":"cmd-1"}""");
        await _recorder.StartAsync("c1");
        var (line, body) = await post;
        Assert.Equal("POST /sip/my-record", line);
        Assert.Contains("\"action\":\"start\"", body);
        Assert.Contains("\"callId\":\"srv-1\"", body);
        Assert.Equal((RecordPhase.Starting, "cmd-1"), (_recorder.State("c1").Session.Phase, _recorder.State("c1").Session.CommandId));

        // Starting polls every 2 s; the reading follows the command and the changed on-demand state ends the start.
        _now += 2_000;
        read = _cloud.Answer(200, """{"command":{"id":"cmd-1","state":"done"},"calls":[{"callId":"srv-1","onDemand":{"state":"recording","since":11000}}]}""");
        await _recorder.TickAsync("c1", "5550102030", talking: true, localTalking: 1);
        Assert.Contains("commandId=cmd-1", (await read).Line);
        Assert.Equal(RecordPhase.Recording, _recorder.State("c1").Session.Phase);
        Assert.Equal(1, _recorder.Seconds("c1"));
    }

    [Fact]
    public async Task ARefusedStartFallsBackToIdleWithTheReasonsEvent()
    {
        var events = new List<RecordEvent>();
        _recorder.Event += (_, e) => events.Add(e);
        var read = _cloud.Answer(200, Seen);
        await _recorder.TickAsync("c1", "5550102030", talking: true, localTalking: 1);
        await read;

        var post = _cloud.Answer(409, """{"error":"record_unavailable","reason":"forbidden"}""");
        await _recorder.StartAsync("c1");
        await post;

        Assert.Equal(RecordPhase.Idle, _recorder.State("c1").Session.Phase);
        Assert.Equal([RecordEvent.NotAllowed], events);
    }

    public void Dispose() => _cloud.Dispose();

    /// <summary>The PA operations' cloud path as PhoneHost gives it (never reached here: the call has no PA reference).</summary>
    private sealed class ApiPaCloud(PhoneApi api) : IPaOpsCloud
    {
        public Task<PhonePaAnswer> SendAsync(PaCloudCall call, PhonePaArgs pa, CancellationToken ct) =>
            api.MyPaAsync(call.Path, "own-1", "loc-1", call.Body, pa, ct);
    }
}
