using Garvora.Voip;

namespace VelreVan.Tests.Voip;

public class SipTransactionTests
{
    [Fact]
    public void UnansweredRequestOverUdpIsResentWithBackoffUntilTimerF()
    {
        var clock = new ManualClock();
        var sent = new List<long>();
        var trace = new List<string>();
        // An unreliable transport turns on retransmission. Wire records each send at the manual
        // clock's time.
        var layer = new SipTransactionLayer(reliable: false, clock, trace: trace.Add) { Wire = _ => sent.Add(clock.Now()) };

        layer.Send(Request("REGISTER", "b1"));
        // 40 s runs past Timer F at 32 s. The gaps are 500, 1000, 2000, then 4000 ms each, so the
        // last resend falls at 31.5 s.
        clock.Advance(40_000);

        // T1 doubling, capped at T2 = 4 s; nothing after Timer F (64*T1 = 32 s).
        Assert.Equal(new long[] { 0, 500, 1500, 3500, 7500, 11500, 15500, 19500, 23500, 27500, 31500 }, sent);
        Assert.Contains("timeout:F", trace);
        // The timed-out transaction must also be removed.
        Assert.Equal(0, layer.Size);
    }

    [Fact]
    public void A2xxToInviteIsResentUntilItsAckAndReportedWhenNoneComes()
    {
        var clock = new ManualClock();
        var sent = 0;
        string? ackTimeout = null;
        // Over a reliable transport, the 2xx to an INVITE is still resent until its ACK arrives.
        var layer = new SipTransactionLayer(reliable: true, clock) { Wire = _ => sent++, OnAckTimeout = id => ackTimeout = id };
        var invite = Request("INVITE", "b2");
        layer.Receive(invite);
        sent = 0;                     // the automatic 100 Trying

        layer.Send(Response(invite, 200));
        clock.Advance(1_600);
        Assert.Equal(3, sent);        // the 2xx at 0, 500 and 1500 ms
        Assert.Null(ackTimeout);

        // With no ACK by Timer F, the call is reported by its Call-ID.
        clock.Advance(40_000);
        Assert.Equal("call-b2", ackTimeout);
    }

    private static SipMessage Request(string method, string branch) =>
        SipMessage.Request(method, "sip:pbx.test")
            .Add("Via", $"SIP/2.0/UDP 127.0.0.1:5060;branch=z9hG4bK{branch}")
            .Add("From", "<sip:alice@pbx.test>;tag=a").Add("To", "<sip:pbx.test>")
            .Add("Call-ID", "call-" + branch).Add("CSeq", $"1 {method}");

    private static SipMessage Response(SipMessage req, int code)
    {
        var r = SipMessage.Response(code, "OK");
        // Copying Via, From, Call-ID and CSeq ties the response to the request's transaction. The
        // added To tag makes it a dialog response.
        foreach (var h in req.Headers.Where(h => h.Name is "Via" or "From" or "Call-ID" or "CSeq")) r.Add(h.Name, h.Value);
        return r.Add("To", "<sip:pbx.test>;tag=b");
    }

    /// <summary>Timers that fire only when the test moves the clock.</summary>
    private sealed class ManualClock : ITxScheduler
    {
        private long _now;
        private readonly List<(long At, Action Task, Timer Handle)> _due = [];

        public long Now() => _now;

        public ITxTimer Schedule(long delayMs, Action task)
        {
            var h = new Timer();
            _due.Add((_now + delayMs, task, h));
            return h;
        }

        public void Advance(long ms)
        {
            var end = _now + ms;
            // Each pass re-queries the list, so timers scheduled by a task that just ran still
            // fire if they fall due before end. `Task: not null` tells a real entry from
            // FirstOrDefault's default.
            while (_due.Where(d => d.At <= end).OrderBy(d => d.At).FirstOrDefault() is { Task: not null } next)
            {
                _due.Remove(next);
                // Now is moved to the timer's own due time first, so any delay it schedules counts
                // from there.
                _now = next.At;
                // A cancelled timer is still removed, just not run.
                if (!next.Handle.Cancelled) next.Task();
            }
            _now = end;
        }

        private sealed class Timer : ITxTimer
        {
            public bool Cancelled;
            public void Cancel() => Cancelled = true;
        }
    }
}
