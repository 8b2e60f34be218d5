using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using VelreVan.Api;
using VelreVan.Manage.Pbx;

namespace VelreVan.Tests.Pbx;

/// <summary>The first-time setup wizard — where a session resumes and how the hours step is saved, as the setup store drives it.</summary>
public sealed class PbxSetupWizardTests : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Dictionary<string, string> _replies = new(StringComparer.Ordinal);
    readonly List<(string Path, string Body)> _seen = [];
    readonly string _root;
    static readonly PbxScope Scope = new("own-1", "loc-1");

    public PbxSetupWizardTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_root + "/");
        _listener.Start();
        _ = ServeAsync();
        _replies["/pbx/wizard/setup"] = """{"revision":12,"step":"owner_extension","checks":{"trunk":"verified","hours":"bogus"}}""";
        _replies["/pbx/wizard/steps"] = """{"configRevision":40,"hours":{"maxWindows":2},"why":{}}""";
        _replies["/pbx/setup/hours"] = """{"revision":13,"step":"voicemail"}""";
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath;
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            lock (_seen) _seen.Add((path, body));
            _replies.TryGetValue(path, out var reply);
            var bytes = Encoding.UTF8.GetBytes(reply ?? "{\"error\":\"not_found\"}");
            ctx.Response.StatusCode = reply is null ? 404 : 200;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose() { _listener.Stop(); _listener.Close(); }

    PbxManageApi Api() => new(new GarvoraHttpClient(), () => _root + "/", _ => Task.FromResult<string?>("id-token"), PbxManageApi.AppFor("1.2", linux: true));

    [Fact]
    public async Task StaffResumePastTheOwnerStepAndAnAdvancingHoursSaveIsPinnedToBothRevisions()
    {
        var api = Api();
        var setup = await api.WizardSetupAsync(Scope);
        var steps = await api.WizardStepsAsync(Scope);

        Assert.Equal(PbxWizStep.OwnerExtension, PbxWizard.Resume(setup, isOwner: true));
        Assert.Equal(PbxWizStep.Team, PbxWizard.Resume(setup, isOwner: false));
        Assert.Equal(PbxWizCheck.Verified, setup.Check(PbxWizStep.Number));
        Assert.Equal(PbxWizCheck.Unknown, setup.Check(PbxWizStep.Hours));

        var draft = new PbxWizHoursDraft(false,
            [new PbxWizWindow(new HashSet<int> { 6, 1, 3 }, "09:00", "18:00")], PbxWizOff.Voicemail);
        Assert.Null(PbxWizard.HoursError(draft, steps.Hours.MaxWindows));
        var answer = await api.WizardHoursAsync(Scope, PbxWizard.HoursBody(draft, true, setup.Revision, steps.ConfigRevision!.Value));

        Assert.Equal(PbxWizStep.Voicemail, setup.Merged(answer).Step);
        var sent = JsonNode.Parse(Assert.Single(_seen, s => s.Path == "/pbx/setup/hours").Body)!.AsObject();
        Assert.Equal("[1,3,6]", sent["windows"]![0]!["days"]!.ToJsonString());
        Assert.Equal(40, (long?)sent["baseRev"]);
        Assert.Equal(12, (long?)sent["expectedRevision"]);
        Assert.Equal("voicemail", (string?)sent["offHours"]);
        Assert.Equal("loc-1", (string?)sent["locationId"]);
        Assert.False(sent.ContainsKey("ownerId"));
    }

    [Fact]
    public void AnHoursDraftTheServiceWouldRefuseIsStoppedBeforeSending()
    {
        var day = new HashSet<int> { 1 };
        Assert.Equal("pmErrInvalidField", PbxWizard.HoursError(new(false, [new PbxWizWindow(day, "10:00", "10:00")], PbxWizOff.Keep), 2));
        Assert.Null(PbxWizard.HoursError(new(false, [new PbxWizWindow(day, "00:00", "00:00")], PbxWizOff.Keep), 2));
        Assert.Equal("pmErrStepTooMany", PbxWizard.HoursError(new(false,
            [new PbxWizWindow(day, "08:00", "12:00"), new PbxWizWindow(day, "13:00", "17:00"), new PbxWizWindow(day, "18:00", "20:00")], PbxWizOff.Keep), 2));
        Assert.Equal("pmErrInvalidField", PbxWizard.HoursError(new(false, [], PbxWizOff.Keep), 2));
    }
}
