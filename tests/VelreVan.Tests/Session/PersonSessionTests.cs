using Garvora.Core.Platform;
using VelreVan.Api;
using VelreVan.Device;
using VelreVan.Offline;
using VelreVan.Session;

namespace VelreVan.Tests.Session;

/// <summary>J1: sign-out and a revoked session wipe the person's traces through PersonSession, wired to
/// PhoneDeviceConnector and PhoneApi as PhoneHost wires them, against a loopback cloud API.</summary>
public sealed class PersonSessionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("velrevan-person-").FullName;
    private readonly LoopbackCloud _cloud;
    private readonly PhoneDeviceConnector _connector;
    private readonly List<string?> _wiped = [];
    private bool _down;

    public PersonSessionTests()
    {
        _cloud = new LoopbackCloud((_, path, body) => path switch
        {
            "/sip/my-device/connect" => (200, "{\"connectionId\":\"c\",\"extension\":\"101\"," +
                "\"credentials\":{\"sipUsername\":\"u\",\"password\":\"pw\",\"credentialsVersion\":1}}"),
            // The cloud cannot confirm the Depot line while it is down.
            "/sip/my-device/disconnect" => _down && body.Contains("loc2") ? (503, "") : (200, "{\"ok\":true}"),
            _ => (404, ""),
        });
        _connector = new PhoneDeviceConnector(_cloud.Api(), new PhoneDeviceStore(new FileSecretStore(Path.Combine(_dir, "secrets"))),
            profile: new PaLocalProfile(new FilePaProfileStore(Path.Combine(_dir, "pa-profile.json"))));
    }

    /// <summary>PersonSession with the ports PhoneHost gives it; the personal steps record whose traces they wipe.</summary>
    private PersonSession Person()
    {
        var api = _cloud.Api();
        return new PersonSession(new PersonStore(Path.Combine(_dir, PersonStore.FileName)), new PersonPorts(
            Line: () => _connector.Account is { } a ? (a.OwnerId, a.LocationId, _connector.DeviceId) : null,
            Disconnect: async (p, ct) => (await api.DeviceDisconnectAsync(p.OwnerId, p.LocationId, p.DeviceId,
                PhoneApi.NewRequestId(), ct)).Ok,
            DropLine: _connector.Forget,
            Personal: sub =>
            [
                WipeStep.Sync("cache", () => throw new IOException("locked")),
                WipeStep.Sync("prefs", () => _wiped.Add(sub)),
            ],
            Lines: () => _connector.Lines.Select(a => (a.OwnerId, a.LocationId, _connector.DeviceId)).ToList()));
    }

    private async Task ConnectTwoPlaces()
    {
        await _connector.ConnectAsync("own", new PhoneLocation("loc1", "Shop"), "💻 PC");
        await _connector.ConnectAsync("own", new PhoneLocation("loc2", "Depot"), "💻 PC", asView: false);
    }

    private int Disconnects => _cloud.Paths().Count(p => p == "/sip/my-device/disconnect");

    [Fact]
    public async Task Sign_out_disconnects_every_line_wipes_the_person_and_sends_an_unconfirmed_line_at_the_next_sign_in()
    {
        await ConnectTwoPlaces();
        _down = true;
        var person = Person();
        Assert.IsType<PersonChange.Adopt>(await person.EnterAsync("ann", restoring: false));

        Assert.Equal(1, await person.SignOutAsync("ann"));
        Assert.Equal(2, Disconnects);
        Assert.Empty(_connector.Lines);
        // A failing step does not stop the others.
        Assert.Equal(["ann"], _wiped);
        Assert.Null(person.Store.Marker);
        Assert.Equal(("ann", "loc2"), (person.Store.Pending.Single().Sub, person.Store.Pending.Single().LocationId));

        // The same person signs in again once the cloud is back: the deferred disconnect goes first.
        _down = false;
        Assert.Equal(1, await person.FlushPendingAsync("ann"));
        Assert.Empty(person.Store.Pending);
    }

    [Fact]
    public async Task A_revoked_session_wipes_locally_and_another_person_never_ends_its_lines()
    {
        await ConnectTwoPlaces();
        var person = Person();
        await person.EnterAsync("ann", restoring: false);

        // Revoked on the cloud side: nothing is sent now, the holder's lines are queued and dropped.
        await person.RevokedAsync(null);
        Assert.Equal(0, Disconnects);
        Assert.Empty(_connector.Lines);
        Assert.Equal(["ann"], _wiped);
        Assert.Equal(["ann", "ann"], person.Store.Pending.Select(p => p.Sub));

        // Bob signs in next: the leftovers are not his to adopt, and Ann's queued lines stay hers.
        Assert.Equal(new PersonChange.Wipe(null), await person.EnterAsync("bob", restoring: false));
        Assert.Equal(0, await person.FlushPendingAsync("bob"));
        Assert.Equal(0, Disconnects);
        Assert.Equal(2, await person.FlushPendingAsync("ann"));
    }

    public void Dispose()
    {
        _cloud.Dispose();
        Directory.Delete(_dir, true);
    }
}
