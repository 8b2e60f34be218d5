using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Home;
using VelreVan.MyPlan;
using VelreVan.Offline;

namespace VelreVan.Tests.Home;

/// <summary>My ringing plan edited in MyPlanEditor and saved through PhoneActions' queue to a
/// loopback API (as HomeData.SavePlanAsync does), and the hours rules behind the schedule editor.</summary>
public sealed class MyPlanTests : IDisposable
{
    private const string Doc = """
        {"rev":7,"connections":[{"id":"acc","kind":"account"},{"id":"gsm","kind":"mobile"}],
         "personalPlan":{"slotSec":5,"slots":4,"rows":[{"connectionId":"acc","mask":"1100"},{"connectionId":"gsm","mask":"1000"}]},
         "planLimits":{"slotSec":5,"maxSlots":8},"rights":{"plan":true}}
        """;

    private readonly HttpListener _server = new();
    private readonly string _root;

    public MyPlanTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _server.Prefixes.Add(_root + "/");
        _server.Start();
    }

    private async Task<(string Path, JsonElement Body)> Answer(string json)
    {
        var ctx = await _server.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var body = JsonDocument.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync()).RootElement;
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
        return (ctx.Request.Url!.AbsolutePath, body);
    }

    [Fact]
    public async Task An_edited_plan_refuses_a_paid_cell_the_server_forbids_and_saves_only_what_changed()
    {
        var doc = PhoneJson.MyConnections(JsonDocument.Parse(Doc).RootElement);
        var d = MyPlanEditor.Draft(doc, "acc");
        Assert.True(d.DirectFollows);

        var denied = MyPlanEditor.SetCell(d, MyPlanSide.Personal, "gsm", 1, true);
        Assert.True(denied.Denied);
        d = MyPlanEditor.SetCell(d, MyPlanSide.Personal, "acc", 2, true).Draft;
        d = MyPlanEditor.SetCell(d, MyPlanSide.Personal, "gsm", 0, false).Draft;
        var request = MyPlanEditor.Request(d);
        Assert.False(request.SendDirect);

        var api = new PhoneApi(new GarvoraHttpClient(), () => _root, _ => Task.FromResult<string?>("tok"));
        var actions = new PhoneActions(send => new OfflineQueue(new MemoryPendingStore(), send), api, () => "u1");
        PhoneMyConnections? arrived = null;
        actions.ConnectionsArrived += (c, loc) => arrived = c;
        var server = Answer(Doc.Replace("\"rev\":7", "\"rev\":8"));
        var outcome = await actions.SavePlanAsync("own", "loc", doc.Rev, request);
        var (path, body) = await server;

        Assert.Equal(SendOutcome.Ok, outcome);
        Assert.Equal("/sip/my-connections", path);
        Assert.Equal(7, body.GetProperty("baseRev").GetInt64());
        Assert.False(body.TryGetProperty("directPlan", out _));
        Assert.False(body.TryGetProperty("changes", out _));
        // The mobile row has no column left on, so it is not sent.
        var row = Assert.Single(body.GetProperty("personalPlan").GetProperty("rows").EnumerateArray());
        Assert.Equal(("acc", "1110"), (row.GetProperty("connectionId").GetString(), row.GetProperty("mask").GetString()));
        Assert.Equal(8, arrived?.Rev);
        Assert.Empty(actions.Mine);
    }

    [Fact]
    public void Hours_windows_are_checked_on_the_week_circle_and_an_overnight_one_spills_into_the_next_morning()
    {
        PhoneScheduleWindow W(string from, string to, params int[] days) => new(days, from, to);
        var check = ScheduleRules.Validate([W("22:00", "06:00", 6), W("05:00", "07:00", 0), W("9:00", "17:00", 1), W("08:00", "08:00", 2), W("08:00", "09:00")]);
        Assert.Equal(new Dictionary<int, ScheduleRules.Problem>
        {
            [2] = ScheduleRules.Problem.BadTime, [3] = ScheduleRules.Problem.SameTime, [4] = ScheduleRules.Problem.NoDays,
        }, check.Errors);
        Assert.Equal([0], check.Overnight);
        Assert.True(check.Overlap);

        var friNight = new PhoneSchedule("weekly", [W("22:00", "06:00", 5)]);
        Assert.True(ScheduleRules.OpenAt(friNight, 6, 5 * 60 + 59));
        Assert.False(ScheduleRules.OpenAt(friNight, 6, 6 * 60));
        Assert.True(ScheduleRules.OpenAt(friNight with { Mode = "always" }, 3, 0));

        // Friday 2026-12-18 20:30 UTC: it opens at 22:00, then closes Saturday 06:00.
        var next = ScheduleRules.NextChange(friNight, new DateTimeOffset(2026, 12, 18, 20, 30, 15, TimeSpan.Zero), TimeZoneInfo.Utc);
        Assert.Equal(new ScheduleRules.Change(new DateTimeOffset(2026, 12, 18, 22, 0, 0, TimeSpan.Zero), true), next);
    }

    public void Dispose() => _server.Close();
}
