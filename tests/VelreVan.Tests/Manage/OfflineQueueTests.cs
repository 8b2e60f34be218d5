using VelreVan.Offline;

namespace VelreVan.Tests.Manage;

public class OfflineQueueTests
{
    [Fact]
    public async Task AfterAFailedFlushTheQueueReplaysInOrder()
    {
        var sent = new List<string>();
        var online = false;
        long now = 1_000;
        // The clock and the last delegate are fixed, so retry timing does not vary between runs;
        // moving `now` is what makes a failed row due again.
        var queue = new OfflineQueue(new MemoryPendingStore(), a =>
        {
            sent.Add(a.Payload);
            return Task.FromResult(online ? SendOutcome.Ok : new SendOutcome.RetryLater("offline"));
        }, () => now, () => 0.5);
        await queue.EnqueueAsync("u1", "connection.save", "line-1", "first");
        // With `replace: false` both rows for the same key stay queued. The default drops the
        // pending row for that key, as the second test shows.
        await queue.EnqueueAsync("u1", "connection.save", "line-1", "second", replace: false);
        await queue.EnqueueAsync("u1", "callback.set", "cb-9", "third");

        var failed = await queue.FlushAsync("u1");

        // No network stops the whole pass after the first try; the head keeps its place.
        Assert.Equal(new FlushResult(0, 3, 0), failed);
        Assert.Equal(["first"], sent);
        Assert.Equal(1, queue.Of("u1")[0].Attempts);

        online = true;
        // Ten seconds past the failure puts the head's retry time behind `now`, so `FlushDueAsync`
        // sends it.
        now += 10_000;
        var replay = await queue.FlushDueAsync("u1");

        Assert.Equal(new FlushResult(3, 0, 0), replay);
        // "first" appears twice: once from the failed pass and once from the replay.
        Assert.Equal(["first", "first", "second", "third"], sent);
    }

    [Fact]
    public async Task ARejectedRowStepsAsideAndAResubmitReplacesThePendingOne()
    {
        var sent = new List<string>();
        var queue = new OfflineQueue(new MemoryPendingStore(), a =>
        {
            sent.Add(a.Payload);
            return Task.FromResult(a.Payload == "bad" ? new SendOutcome.Rejected("no_right") : SendOutcome.Ok);
        });
        await queue.EnqueueAsync("u1", "plan.save", "plan", "bad");
        // "late" shares its key with the row that will be rejected, yet it is still sent, so a
        // rejection does not block later rows.
        await queue.EnqueueAsync("u1", "plan.save", "plan", "late", replace: false);
        await queue.EnqueueAsync("u1", "plan.save", "other", "old");
        await queue.EnqueueAsync("u1", "plan.save", "other", "new");

        var r = await queue.FlushAsync("u1");

        // Two rows sent, none left to retry, and one rejected; "old" was replaced before it could
        // be sent.
        Assert.Equal(new FlushResult(2, 0, 1), r);
        Assert.Equal(["bad", "late", "new"], sent);
        var left = Assert.Single(queue.Of("u1"));
        Assert.True(left.Rejected);
        Assert.Equal("no_right", left.LastError);
    }
}
