using VelreVan.Api;
using VelreVan.Calllog;

namespace VelreVan.Tests.Manage;

public class CallLogMergeTests
{
    static PhonePbxLogEntry Pbx(string id, long at, string dir, string peer, string? callRef = null) =>
        new(id, at, dir, "answered", new PhonePbxParty(), new PhonePbxParty(), EndedAtMs: at + 60_000, PeerNumber: peer, CallRef: callRef);

    [Fact]
    public void LocalCallsTheServerAlreadyHoldsFoldIntoItsEntries()
    {
        var server = new[]
        {
            Pbx("c-1", 1_000_000, "inbound", "+49 30 1234 5678"),
            Pbx("c-2", 2_000_000, "outbound", "0301112222", callRef: "ref-2"),
        };
        var local = new[]
        {
            // Same peer by its last 8 digits, 15 s off, inbound: the server's c-1.
            new LocalCall("l-1", false, "030 1234 5678", "Ann", 1_015_000, 30, true),
            // Bound by its call reference.
            new LocalCall("l-2", true, "0301112222", "", 2_000_500, 10, true, CallRef: "ref-2"),
            // Same peer as c-1 but outgoing: another call, kept.
            new LocalCall("l-3", true, "030 1234 5678", "Ann", 1_010_000, 5, false),
            // Too far from any entry, kept.
            new LocalCall("l-4", false, "030 1234 5678", "Ann", 1_200_000, 0, false),
            // Names a PBX call the log has not shown yet: kept until it does.
            new LocalCall("l-5", true, "0309999", "", 2_500_000, 3, true, PbxCallId: "c-9"),
        };

        var items = LocalLogMerge.Merge(local, server, complete: true);

        Assert.Equal(["local-l-5", "c-2", "local-l-4", "local-l-3", "c-1"], items.Select(i => i.Key));
    }

    [Fact]
    public void AnIncompleteServerWindowDropsLocalCallsOlderThanIt()
    {
        var server = new[] { Pbx("c-1", 1_000_000, "inbound", "0301234") };
        var local = new[] { new LocalCall("old", false, "0305555", "", 900_000, 0, false) };

        Assert.Empty(LocalLogMerge.Unmatched(local, server, complete: false));
        Assert.Single(LocalLogMerge.Unmatched(local, server, complete: true));
    }
}
