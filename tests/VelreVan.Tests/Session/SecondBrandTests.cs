using Garvora.Core.Config;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using VelreVan.Api;
using VelreVan.Device;
using VelreVan.Offline;

namespace VelreVan.Tests.Session;

/// <summary>A place of a second brand of the same login connects through that brand's loopback cloud API, built
/// per brand as PhoneHost builds it for BrandHub and the connector, while the main brand's API refuses it.</summary>
public sealed class SecondBrandTests : IDisposable
{
    private const string Brand = "brand-b.test";
    private readonly string _dir = Directory.CreateTempSubdirectory("velrevan-brand-").FullName;
    private readonly LoopbackCloud _main = new((_, _, _) => (403, "{\"error\":{\"code\":\"forbidden\"}}"));
    private readonly LoopbackCloud _other = new((_, path, _) => path switch
    {
        "/sip/my-device/connect" => (200, "{\"connectionId\":\"c-b\",\"created\":true,\"extension\":\"201\"," +
            "\"credentials\":{\"sipUsername\":\"ub\",\"password\":\"pw\",\"credentialsVersion\":1,\"sipDomain\":\"pbx.test\"}}"),
        "/sip/my-device/status" => (200, "{\"connected\":true}"),
        "/sip/my-device/disconnect" => (200, "{\"ok\":true}"),
        _ => (404, ""),
    });

    /// <summary>The connector as PhoneHost makes it, with the per-brand API lookup: brand B's API over a BrandCtx
    /// of its settings, null for any other brand.</summary>
    private PhoneDeviceConnector Connector()
    {
        var info = new BrandInfo(Brand, _other.Root, _other.Root, "ws://127.0.0.1:9/ws", BrandCircuit.Yc, "yc", _other.Root, Brand);
        var ctx = BrandCtx.Of(info, (_, _, _) => Task.FromResult("tok-b"));
        var api = new PhoneApi(new GarvoraHttpClient(), () => ctx.ApiBase, async ct => await ctx.TokenAsync(false, ct));
        return new PhoneDeviceConnector(_main.Api(), new PhoneDeviceStore(new FileSecretStore(Path.Combine(_dir, "secrets"))),
            profile: new PaLocalProfile(new FilePaProfileStore(Path.Combine(_dir, "pa-profile.json"))),
            circuit: new PaCloudCircuit(), apiFor: b => b == Brand ? api : null);
    }

    [Fact]
    public async Task A_second_brands_place_connects_and_keeps_its_line_at_that_brand()
    {
        var c = Connector();
        var line = Assert.IsType<ConnectOutcome.Connected>(
            await c.ConnectAsync("own-b", new PhoneLocation("locb", "Kiosk"), "💻 PC", brand: Brand)).Account;
        Assert.Equal(Brand, line.Brand);

        // After a new start the line still carries its brand; its status and disconnect go to brand B.
        c = Connector();
        Assert.Equal(Brand, c.Account?.Brand);
        await c.VerifyAsync();
        Assert.False(c.Revoked);
        await c.DisconnectAsync();
        Assert.Equal(["/sip/my-device/connect", "/sip/my-device/status", "/sip/my-device/disconnect"], _other.Paths());
        Assert.Empty(_main.Paths());
    }

    public void Dispose()
    {
        _main.Dispose();
        _other.Dispose();
        Directory.Delete(_dir, true);
    }
}
