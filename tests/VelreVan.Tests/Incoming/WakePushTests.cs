using Garvora.Voip;
using VelreVan.Calls;
using VelreVan.Push;

namespace VelreVan.Tests.Incoming;

/// <summary>A wake push for an incoming call, parsed and decided by PhoneWakeFlow over the PushCallBook the
/// program gives it (12 s invite wait, 10 min memory, 20 s decline hold), on a clock the test sets.</summary>
public sealed class WakePushTests
{
    private const long Start = 1_700_000_000_000;
    private long _now = Start;
    private readonly PhoneWakeFlow _flow;

    public WakePushTests() =>
        _flow = new PhoneWakeFlow(new PushCallBook(() => _now, 12_000, 600_000, 20_000), () => _now, mono: () => _now);

    private static PhoneCallView Invite(string sipId, string pbxCallId) =>
        new(sipId, false, "+74951234567", null, VoipCallState.Ringing, DateTimeOffset.FromUnixTimeMilliseconds(Start),
            PbxCallId: pbxCallId);

    [Fact]
    public void RawPushRegistersAndWaitsUntilTheDeadlineThenTheInviteRingsOnce()
    {
        var push = PhoneWakeFlow.FromRaw("""
            {"t":"call.incoming","callId":"pbx-77","cid":"conn-1","loc":"loc-1","exp":1700000060,
             "dl":"1700000005","att":2,"ln":"Sales","ringKey":"bad key","da":" Yes ","extra":"x"}
            """);
        Assert.NotNull(push);
        Assert.Equal((CallPushType.Incoming, "pbx-77", "conn-1", "loc-1", (long?)1_700_000_005L, (int?)2, "Sales"),
            (push.Type, push.CallId, push.ConnectionId, push.LocationId, push.DeadlineAtSec, push.Attempt, push.Line));
        Assert.Null(push.RingKey);
        Assert.True(push.DeclineAll);
        Assert.False(PhoneWakeFlow.FromRaw("""{"t":"call.cancel","callId":"pbx-77","cid":"c","loc":"l","exp":"1700000060","da":"1"}""")!.DeclineAll);
        Assert.Null(PhoneWakeFlow.FromRaw("""{"t":"call.incoming","callId":"pbx-77","cid":"c","loc":"l","exp":0}"""));

        // 5 s to the deadline plus 2 s of slack, under the 12 s cap.
        Assert.Equal(new WakePushOutcome(true, 7_000, null, false), _flow.OnPush(push, false, []));
        _now += 1_000;
        Assert.Equal(WakeInviteAction.Show, _flow.OnInvite(Invite("sip-1", "pbx-77")));
        Assert.Equal(WakeInviteAction.RejectBusy, _flow.OnInvite(Invite("sip-2", "pbx-77")));
    }

    /// <summary>Answer from the toast: the INVITE that follows within 30 s is answered, a later one rings.</summary>
    [Fact]
    public void ToastAnswerAnswersTheInviteOnlyWithinTheIntentWindow()
    {
        var a = PhoneWakeActivation.FromArgs(["--minimized",
            "\"garvora-phone://notify?t=call.incoming&callId=pbx-1&cid=conn-1&loc=loc-1&exp=1700000060&action=answer\""]);
        Assert.NotNull(a);
        Assert.True(a.Answer);
        _flow.OnPush(a.Push, a.Answer, []);
        _now += PhoneWakeFlow.AnswerIntentMs;
        Assert.Equal(WakeInviteAction.Answer, _flow.OnInvite(Invite("sip-1", "pbx-1")));

        var late = a.Push with { CallId = "pbx-2" };
        _flow.OnPush(late, true, []);
        _now += PhoneWakeFlow.AnswerIntentMs + 1;
        Assert.Equal(WakeInviteAction.Show, _flow.OnInvite(Invite("sip-2", "pbx-2")));
    }

    /// <summary>A call declined for all before its INVITE is refused on every device; after the cancel push it
    /// is refused only here.</summary>
    [Fact]
    public void DeclinedForAllBeforeTheInviteRejectsItForAllUntilTheCancel()
    {
        var push = new CallPush(CallPushType.Incoming, "pbx-9", "conn-1", "loc-1", Start / 1000 + 60, DeadlineAtSec: Start / 1000 + 30);
        _flow.OnPush(push, false, []);
        Assert.True(_flow.Book.OnDeclined("pbx-9", all: true));

        _now += 5_000;
        Assert.Equal(WakeInviteAction.RejectDeclineAll, _flow.OnInvite(Invite("sip-1", "pbx-9")));
        _flow.OnPush(push with { Type = CallPushType.Cancel }, false, []);
        Assert.Equal(WakeInviteAction.RejectDecline, _flow.OnInvite(Invite("sip-2", "pbx-9")));
    }
}
