using System.Text.Json;
using VelreVan.Api;
using VelreVan.Home;

namespace VelreVan.Tests.Home;

/// <summary>The Home dashboard's decisions (HomeRules) over the documents the cloud API sends,
/// read with PhoneJson as PhoneApi reads them.</summary>
public class HomeRulesTests
{
    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Home_shows_connections_queues_and_callbacks_only_when_the_reads_hold_some()
    {
        var conn = PhoneJson.MyConnections(J("""
            {"extension":"101","connections":[
              {"id":"a","kind":"account","editable":{"label":true}},
              {"id":"x","kind":"external"},
              {"id":"m","kind":"mobile","editable":{"schedule":true,"readOnly":"policy"}}]}
            """));
        Assert.True(HomeRules.ShowConnections(conn));
        // A connection with no editable block cannot be edited. The mobile is editable for its
        // schedule even though it carries readOnly "policy".
        Assert.Equal([true, false, true], conn.List.Select(c => HomeRules.Editable(conn, c)));
        // The external connection reads as paid-only, and "policy" gives the policy message.
        Assert.Equal([null, "AppReadOnlyPaid", "AppReadOnlyPolicy"], conn.List.Select(HomeRules.ReadOnlyKey));
        // An unreadable list edits nothing; one without an extension is not shown.
        Assert.False(HomeRules.Editable(conn with { Unreadable = true }, conn.List[0]));
        Assert.False(HomeRules.ShowConnections(PhoneJson.MyConnections(J("""{"connections":[{"id":"a"}]}"""))));

        var cb = PhoneJson.Callbacks(J("""
            {"items":[{"id":"1","phone":"+1","missedAtMs":10},
                      {"id":"2","phone":"+2","missedAtMs":5,"lastMissedAtMs":30},
                      {"id":"3","phone":"+3","missedAtMs":50,"status":"done"}]}
            """));
        // Item 3 is done, so two callbacks are open.
        Assert.Equal(2, HomeRules.OpenCallbacks(cb));
        // The newest miss comes first: item 2's lastMissedAtMs of 30 beats item 1's 10, even
        // though its missedAtMs is 5.
        Assert.Equal(["2", "1"], HomeRules.OpenCallbackList(cb).Select(c => c.Id));
        // A missing callbacks read counts as zero.
        Assert.Equal(0, HomeRules.OpenCallbacks(null));

        // A queue without an extension is not shown.
        Assert.False(HomeRules.ShowQueues(PhoneJson.MyQueues(J("""{"items":[{"name":"no extension"}]}"""))));
    }

    [Fact]
    public void A_queue_member_is_off_before_paused_before_off_hours_and_the_ring_plan_notice_follows_the_status()
    {
        var q = PhoneJson.MyQueues(J("""
            {"items":[
              {"extension":"500","member":{"enabled":false,"paused":true}},
              {"extension":"501","member":{"paused":true,"hoursNow":false}},
              {"extension":"502","member":{"hoursNow":false}},
              {"extension":"503","member":{}},
              {"extension":"504"}]}
            """));
        Assert.True(HomeRules.ShowQueues(q));
        // A disabled member wins over paused, and paused wins over off hours. An empty member is
        // Active, and a missing member gives null.
        Assert.Equal([QueueMemberState.Off, QueueMemberState.Paused, QueueMemberState.OffHours, QueueMemberState.Active, null],
            q.Items.Select(i => HomeRules.Member(i.Member)));

        // A plan that does not include us gives NotIncluded. Included with Group false gives
        // GroupOnlyDirect, and the defaults give no notice.
        Assert.Equal(RingPlanNotice.NotIncluded, HomeRules.RingPlan(new PhoneRingPlan(false, Group: false)));
        Assert.Equal(RingPlanNotice.GroupOnlyDirect, HomeRules.RingPlan(new PhoneRingPlan(true, Group: false)));
        Assert.Equal(RingPlanNotice.None, HomeRules.RingPlan(new PhoneRingPlan(true)));
    }
}
