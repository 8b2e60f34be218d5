using Garvora.Voip;
using Garvora.Voip.Blf;
using VelreVan.Api;
using VelreVan.LocalSip;

namespace VelreVan.Tests.Home;

/// <summary>BLF lamps from the directory and from a local SIP line's subscriptions, their filters
/// and the actions BlfView offers on them (LampBoard.Actions over BlfActions).</summary>
public class LampBoardTests
{
    [Fact]
    public void Directory_lamps_leave_me_out_filter_by_state_and_only_call_edit_or_remove()
    {
        var rows = LampBoard.FromDirectory([
            new PhoneDirectoryEntry("100", "person", "Me", "free", Me: true),
            new PhoneDirectoryEntry("101", "person", "Boris", "free", InCall: true),
            new PhoneDirectoryEntry("102", "person", "", "ringing"),
            new PhoneDirectoryEntry("500", "group", "Sales", "free"),
        ], "pbx.test");

        Assert.Equal(["101", "102", "500"], rows.Select(r => r.Target));
        Assert.Equal(["101", "102"], LampBoard.Filter(rows, LampFilter.InCall).Select(r => r.Target));
        Assert.Equal(["500"], LampBoard.Filter(rows, LampFilter.Free).Select(r => r.Target));
        Assert.Equal(["101", "102"], LampBoard.Filter(rows, LampFilter.People).Select(r => r.Target));
        var ringing = rows[1];
        Assert.Equal(("102", "recipient"), (ringing.Name, ringing.View.Direction));

        // Even a ringing colleague with a pickup set up and a call of mine in progress only gets call, edit, remove.
        var a = LampBoard.Actions(ringing, new BlfActions.OwnCall("active", "garvora"), new BlfActions.Pickup("prefix", "*8"));
        Assert.Equal(["call", "edit", "remove"], a.Actions);
        Assert.Equal(("call", null, "102"), (a.SwipeRight, a.SwipeLeft, a.Dial!.Call));
    }

    [Fact]
    public void A_local_ringing_lamp_offers_pickup_and_transfer_on_its_own_line_and_goes_stale_when_the_line_drops()
    {
        var tracker = new LocalLampTracker();
        tracker.On("L1", new SipUaEvent.LineState("201", "presence", "open"));
        tracker.On("L1", new SipUaEvent.LineState("201", "dialog", "ringing", "recipient", "sip:300@pbx.test"));
        LampRow Row() => new("L1/201", LampSource.Local, "201", "Vera", "L1", "pbx.test",
            tracker.View("L1", "201"), false, tracker.Peer("L1", "201"));
        var pickup = new BlfActions.Pickup("prefix", "*8", "");

        var same = LampBoard.Actions(Row(), new BlfActions.OwnCall("active", "L1"), pickup);
        Assert.Equal(BlfLamp.State.RINGING, Row().State);
        Assert.Equal(["call", "pickupPrefix", "transferBlind", "transferAttended", "edit", "remove"], same.Actions);
        Assert.Equal(("pickupPrefix", "*8201"), (same.SwipeLeft, same.Dial!.PickupPrefix));

        var other = LampBoard.Actions(Row(), new BlfActions.OwnCall("active", "L2"), new BlfActions.Pickup());
        Assert.Equal(["call", "edit", "remove"], other.Actions);
        Assert.Equal("otherLine", other.Disabled["transfer"]);
        Assert.Equal("pickupOff", other.Disabled["pickup"]);

        // A line that lost its registration: the values seen before no longer count.
        tracker.LineLost("L1");
        Assert.Equal(BlfLamp.State.STALE, Row().State);
    }
}
