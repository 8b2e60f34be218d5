using VelreVan.Diag;

namespace VelreVan.Tests.Pbx;

/// <summary>A support report leaves the phone (upload and text copy) without SIP credentials, tokens or personal data.</summary>
public sealed class SupportReportScrubTests
{
    static readonly string[] Secrets =
    [
        "6629fae49393a05397450978507c4ef1", "0a4f113b", "hunter2secret", "abcdefghijklmnop",
        "eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0In0.c2lnbmF0dXJlX3Zh", "ann@example.com", "15551234567", "sess-cookie-9",
    ];

    static DiagnosticsReport Report(string source) => new(source,
        [
            "SIP> REGISTER sip:pbx.test SIP/2.0",
            "Authorization: Digest username=\"205\", realm=\"pbx\", nonce=\"0a4f113b\", response=\"6629fae49393a05397450978507c4ef1\"",
            "Cookie: sid=sess-cookie-9",
            "cloud: refresh password=hunter2secret with Bearer abcdefghijklmnop",
            "id token eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0In0.c2lnbmF0dXJlX3Zh for ann@example.com",
            "INVITE sip:+15551234567@pbx from ext 205",
        ],
        new Dictionary<string, string> { ["engine"] = "Failed 403 Forbidden", ["extension"] = "205", ["account"] = "ann@example.com" },
        "1.0", "Windows 11");

    [Fact]
    public async Task TheUploadedReportAndItsTextCopyCarryNoSecrets()
    {
        var bodies = new List<string>();
        string? told = null;
        var reporter = new SupportReporter(
            (source, _, _) => Task.FromResult(Report(source)),
            (report, ct) => PhoneDiagnostics.SendAsync(report, "https://api.example.test/",
                (url, body, _) => { Assert.Equal("https://api.example.test/telemetry/errors", url); bodies.Add(body); return Task.FromResult(202); },
                () => 1_800_000_000_000L, ct),
            (diagId, _) => { told = diagId; return Task.CompletedTask; });

        var sent = await reporter.SendAsync(SupportReporter.SourceCallHelp);
        var text = await reporter.RenderTextAsync(SupportReporter.SourceCallHelp);

        Assert.Equal(sent.DiagId, told);
        Assert.Equal(sent.Parts, bodies.Count);
        foreach (var leaked in bodies.Append(text))
        {
            foreach (var secret in Secrets) Assert.DoesNotContain(secret, leaked);
            Assert.Contains("205", leaked);
            Assert.Contains("Forbidden", leaked);
        }
    }

    [Fact]
    public async Task AFailedUploadPartFailsTheSendAndTheCloudIsNotToldOfIt()
    {
        string? told = null;
        var reporter = new SupportReporter(
            (source, _, _) => Task.FromResult(Report(source)),
            (report, ct) => PhoneDiagnostics.SendAsync(report, "https://api.example.test", (_, _, _) => Task.FromResult(503), () => 0, ct),
            (diagId, _) => { told = diagId; return Task.CompletedTask; });

        await Assert.ThrowsAsync<HttpRequestException>(() => reporter.SendAsync(SupportReporter.SourceCheck));
        Assert.Null(told);
    }
}
