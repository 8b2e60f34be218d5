using VelreVan.Api;
using VelreVan.CallTranslate;
using VelreVan.UiModel;

namespace VelreVan.Tests.Intercom;

public class CallTranslateSessionTests
{
    private sealed class Memory : ITranslateMemory
    {
        public string? MyLang { get; set; } = "en";
        public IReadOnlyList<string> Recent { get; set; } = [];
    }

    private sealed class Backend : ITranslateBackend
    {
        public TranslateStatus Polled = new(Available: true, CallRef: "xlate-1");
        public Func<TranslateStatus>? Answer;
        public readonly List<(bool On, string? Staff, string? Guest)> Sets = [];

        public Task<TranslateStatus> GetAsync(string callRef, string uiTag, CancellationToken ct) => Task.FromResult(Polled);

        public Task<TranslateStatus> SetAsync(string callRef, bool on, string staffLang, string guestLang, string uiTag,
            CancellationToken ct)
        {
            Sets.Add((on, staffLang, guestLang));
            return Task.FromResult(Answer!());
        }
    }

    private static TranslateFrame.StateChanged State(string callRef, string status) =>
        new(callRef, null, status, null, null);

    [Fact]
    public async Task TurningOnPostsThePairAndTheStateFramesBringTheCallLive()
    {
        var api = new Backend { Answer = () => new TranslateStatus(Available: true, CallRef: "xlate-1", State: PhoneTranslateState.Starting) };
        var s = new CallTranslateSession("c1", api, new Memory(), () => "en");
        await s.PollAsync(() => null);
        Assert.True(s.Ui.CanToggle);

        await s.SetOnAsync(true);
        Assert.Equal((true, "en", "auto"), Assert.Single(api.Sets));
        Assert.Equal(PhoneTranslateState.Starting, s.Ui.State);
        Assert.False(s.Ui.Busy);

        Assert.False(s.OnFrame(State("xlate-other", "live")));
        Assert.Equal(PhoneTranslateState.Starting, s.Ui.State);
        Assert.True(s.OnFrame(State("xlate-1", "live")));
        Assert.Equal(PhoneTranslateState.Live, s.Ui.State);
    }

    [Fact]
    public async Task AStartThatOutrunsTwentySecondsIsStuckUntilItLeavesTheTransition()
    {
        long now = 0;
        var api = new Backend { Answer = () => new TranslateStatus(Available: true, CallRef: "xlate-1", State: PhoneTranslateState.Starting) };
        var s = new CallTranslateSession("c1", api, new Memory(), () => "en", () => now);
        await s.PollAsync(() => null);
        await s.SetOnAsync(true);

        s.Tick();
        now = 20_000;
        s.Tick();
        Assert.False(s.Ui.Stuck);
        now = 20_001;
        s.Tick();
        Assert.True(s.Ui.Stuck);

        s.OnFrame(State("xlate-1", "live"));
        s.Tick();
        Assert.False(s.Ui.Stuck);
    }

    [Fact]
    public async Task ARefusedStartLeavesTheButtonFailedWithTheServersReason()
    {
        var api = new Backend { Answer = () => throw new PhoneApiException(403, "forbidden", "no") };
        var s = new CallTranslateSession("c1", api, new Memory(), () => "en");
        await s.PollAsync(() => null);

        await s.SetOnAsync(true);

        Assert.True(s.Ui.Failed);
        Assert.False(s.Ui.Busy);
        Assert.False(s.Ui.CloseArmed);
        Assert.NotNull(s.Ui.MessageKey);
        Assert.Equal(PhoneTranslateState.Off, s.Ui.State);
    }
}
