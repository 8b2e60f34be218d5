using Garvora.Core.Platform;
using VelreVan.Api;
using VelreVan.Device;
using VelreVan.Offline;

namespace VelreVan.Tests.Session;

/// <summary>This PC connects to company places through PhoneDeviceConnector against a loopback cloud
/// API, wired as PhoneHost wires it (secret-file store, PA profile, cloud circuit), and loses them again.</summary>
public sealed class PlaceConnectTests : IDisposable
{
    private const string Connected =
        "{\"connectionId\":\"c-{0}\",\"created\":true,\"extension\":\"10{0}\",\"displayName\":\"Ann\"," +
        "\"credentials\":{\"sipUsername\":\"u{0}\",\"password\":\"pw\",\"credentialsVersion\":1,\"sipDomain\":\"pbx.test\"}}";

    private readonly string _dir = Directory.CreateTempSubdirectory("velrevan-place-").FullName;
    private (int, string) _status = (200, "{\"connected\":true}");
    private int _connects;
    private readonly LoopbackCloud _cloud;

    public PlaceConnectTests() => _cloud = new LoopbackCloud((_, path, _) => path switch
    {
        "/sip/my-device/connect" => (200, Connected.Replace("{0}", (++_connects).ToString())),
        "/sip/my-device/disconnect" => (200, "{\"ok\":true}"),
        "/sip/my-device/status" => _status,
        _ => (404, ""),
    });

    private PhoneDeviceConnector Connector() =>
        new(_cloud.Api(), new PhoneDeviceStore(new FileSecretStore(Path.Combine(_dir, "secrets"))),
            profile: new PaLocalProfile(new FilePaProfileStore(Path.Combine(_dir, "pa-profile.json"))),
            circuit: new PaCloudCircuit());

    private static PhoneLocation Shop => new("loc1", "Shop");

    [Fact]
    public async Task Connect_keeps_the_place_across_starts_and_disconnect_hands_over_to_a_held_place()
    {
        var c = Connector();
        var first = Assert.IsType<ConnectOutcome.Connected>(await c.ConnectAsync("own", Shop, "💻 PC"));
        Assert.Equal(("101", "u1", "pw"), (first.Account.Extension, first.Account.Credentials.SipUsername, first.Account.Credentials.Password));
        // A second place connected without taking the view waits among the held places.
        await c.ConnectAsync("own", new PhoneLocation("loc2", "Depot"), "💻 PC", asView: false);
        Assert.Equal(["loc1", "loc2"], c.Lines.Select(a => a.LocationId));

        // A new start reads the same lines from the store.
        c = Connector();
        Assert.Equal(["own:loc1", "own:loc2"], c.Lines.Select(PhoneDeviceConnector.LineKey));

        // Disconnecting the active place releases it at the cloud; the held place takes over.
        await c.DisconnectAsync();
        Assert.Equal("loc2", c.Account?.LocationId);
        Assert.False(c.HeldOff);
        await c.DisconnectAsync();
        Assert.Null(c.Account);
        Assert.True(c.HeldOff);
        Assert.Equal(2, _cloud.Paths().Count(p => p == "/sip/my-device/disconnect"));
    }

    [Fact]
    public async Task A_revoked_line_is_lost_once_and_a_deleted_place_is_withdrawn_until_forgotten()
    {
        var c = Connector();
        await c.ConnectAsync("own", Shop, "💻 PC");
        var lost = new List<PlaceLoss>();
        c.PlaceLost += lost.Add;

        // The server no longer sees this PC's connection: the line is kept but marked revoked, reported once.
        _status = (200, "{\"connected\":false}");
        Assert.True(await c.VerifyAsync());
        Assert.True(await c.VerifyAsync());
        Assert.True(c.Revoked);
        Assert.Equal(PlaceLossReason.DeviceRevoked, Assert.Single(lost).Reason);

        // A 403 naming the place's deletion withdraws the line; the loss waits to be acknowledged.
        _status = (403, "{\"error\":{\"code\":\"forbidden\"},\"reason\":\"location_deleted\"}");
        Assert.True(await c.VerifyAsync());
        Assert.Null(c.Account);
        Assert.True(c.HeldOff);
        Assert.Equal(PlaceLossReason.LocationDeleted, lost[^1].Reason);
        Assert.Equal(("loc1", "Shop", true), (c.PendingLosses.Single().LocationId, c.PendingLosses.Single().LocationName,
            c.PendingLosses.Single().Withdrawn));

        // Forgetting is local only: losses and the held-off mark go, nothing is sent.
        var sent = _cloud.Paths().Count;
        c.Forget();
        Assert.Empty(c.PendingLosses);
        Assert.False(c.HeldOff);
        Assert.Equal(sent, _cloud.Paths().Count);
    }

    public void Dispose()
    {
        _cloud.Dispose();
        Directory.Delete(_dir, true);
    }
}
