using System.Text.Json.Nodes;
using VelreVan.Tasks;

namespace VelreVan.Tests.Manage;

public class TaskOutboxTests
{
    /// <summary>
    /// Keeps the outbox JSON in memory so that a second TaskOutbox can reload what the first one
    /// saved.
    /// </summary>
    sealed class Store : ITaskOutboxStore
    {
        public string Json = "";
        public string Load() => Json;
        public void Save(string json) => Json = json;
    }

    static JsonObject Case(string note) => new() { ["note"] = note };

    [Fact]
    public async Task FlushSendsInQueueOrderStopsOnRetryAndKeepsRejectionsAcrossReload()
    {
        var store = new Store();
        long now = 1_000;
        var outbox = new TaskOutbox(store, () => now);
        // A create has no item id yet.
        outbox.Submit("create:a", "u1", "own", "", Case("a"));
        outbox.Submit("op:b", "u1", "own", "item-b", Case("b"));
        outbox.Submit("op:c", "u1", "own", "item-c", Case("c"));
        outbox.Submit("op:b", "u1", "own", "item-b", Case("b2"));
        // A u2 entry, which a u1 flush must never send or drop.
        outbox.Submit("op:x", "u2", "own", "item-x", Case("x"));

        var seen = new List<string>();
        // RetryLater on the head ends the pass, so nothing behind it is tried.
        var down = await outbox.FlushAsync("u1", e => { seen.Add(e.Key); return Task.FromResult<CallbackCaseResult>(CallbackCaseResult.RetryLater.Instance); });

        Assert.Empty(down);
        Assert.Equal(["create:a"], seen);
        // A resubmit moved op:b behind op:c, with its newer case.
        Assert.Equal(["create:a", "op:c", "op:b"], outbox.Of("u1").Select(e => e.Key));
        Assert.Contains("b2", outbox.Of("u1")[2].Case);

        seen.Clear();
        var up = await outbox.FlushAsync("u1", e =>
        {
            seen.Add(e.Key);
            return Task.FromResult<CallbackCaseResult>(e.Key == "op:c"
                ? new CallbackCaseResult.Rejected("case_locked", 409)
                : new CallbackCaseResult.Ok(null!, null!));
        });

        Assert.Equal(["create:a", "op:c", "op:b"], seen);
        // Only delivered entries are returned; the rejected op:c is left out.
        Assert.Equal(["create:a", "op:b"], up.Select(d => d.Entry.Key));
        var reloaded = new TaskOutbox(store, () => now);
        var left = Assert.Single(reloaded.Of("u1"));
        Assert.True(left.Rejected);
        Assert.Equal("case_locked", left.Code);
        Assert.Single(reloaded.Of("u2"));
        // A rejection is not sent again, and it expires after a day.
        Assert.Empty(await reloaded.FlushAsync("u1", e => throw new InvalidOperationException(e.Key)));
        now += TaskOutbox.RejectedTtlMs + 1;
        // The flush past the TTL is what removes the expired rejection.
        await reloaded.FlushAsync("u1", e => throw new InvalidOperationException(e.Key));
        Assert.Empty(reloaded.Of("u1"));
    }
}
