/*
 * Turns one run's step results into report JSON: ChecksJson lists each step with its timing and
 * top problem code, plus the run verdict and all problem codes, while NetworkExtraJson carries the
 * headline network values. Problems and Verdict are recomputed from Items on every access, and
 * steps are paired with StepMs by index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using VelreVan.Check;
using VelreVan.UiModel;
using Step = VelreVan.Check.CheckResult;

namespace VelreVan.Diag;

/// <summary>Result of one universal diagnostics run — encoder-agnostic.</summary>
public sealed record PhoneCheckRun(
    string RunId,
    PhoneCheckMode Mode,
    string? RequestId,
    long StartedAtMs,
    long FinishedAtMs,
    IReadOnlyList<Step> Items,
    IReadOnlyList<long> StepMs,
    string? PublicIp = null,
    string? NatType = null,
    long? ClockSkewSec = null,
    bool? CaptivePortal = null,
    bool? TlsPinOk = null)
{
    /// <summary>unique problem codes across all steps, most severe first</summary>
    public IReadOnlyList<PhoneCheckProblem> Problems =>
        Items.SelectMany(i => i.Problems).Distinct().Select(PhoneCheckProblem.Of).OfType<PhoneCheckProblem>()
            .OrderBy(p => Rank(p.Severity)).ToList();

    /// <summary>ok | degraded | broken</summary>
    public string Verdict => Problems.Any(p => p.Severity == "blocker")
        ? "broken" : Problems.Any(p => p.Severity == "warn") ? "degraded" : "ok";

    /// <summary>error.check params: verdict + ordered steps + ordered problems</summary>
    public JsonObject ChecksJson()
    {
        var steps = new JsonArray();
        // A step without a matching timing gets 0, which StepJson leaves out.
        for (var i = 0; i < Items.Count; i++) steps.Add(StepJson(Items[i], i < StepMs.Count ? StepMs[i] : 0));
        var j = new JsonObject
        {
            ["runId"] = RunId,
            ["mode"] = PhoneCheckModes.Id(Mode),
        };
        if (RequestId != null) j["requestId"] = RequestId;
        j["startedAt"] = Iso(StartedAtMs);
        j["finishedAt"] = Iso(FinishedAtMs);
        // Clamped so a finish stamp earlier than the start reports 0 rather than a negative
        // duration.
        j["durationMs"] = Math.Max(0, FinishedAtMs - StartedAtMs);
        j["verdict"] = Verdict;
        j["steps"] = steps;
        j["problems"] = new JsonArray(Problems.Select(p => (JsonNode?)p.Code).ToArray());
        return j;
    }

    /// <summary>summary-card extras: headline values at a glance</summary>
    public JsonObject NetworkExtraJson()
    {
        var j = new JsonObject();
        if (PublicIp != null) j["publicIp"] = PublicIp;
        if (NatType != null) j["natType"] = NatType;
        if (ClockSkewSec.HasValue) j["clockSkewSec"] = ClockSkewSec.Value;
        if (CaptivePortal.HasValue) j["captivePortal"] = CaptivePortal.Value;
        return j;
    }

    public static JsonObject StepJson(Step r, long ms)
    {
        var j = new JsonObject
        {
            ["key"] = PhoneCheckSteps.ReportKey(r.Step),
            ["status"] = r.Status switch
            {
                VelreVan.Check.CheckStatus.Ok => "ok",
                VelreVan.Check.CheckStatus.Warn => "warn",
                VelreVan.Check.CheckStatus.Fail => "fail",
                _ => "skip",
            },
        };
        // The step's single code is its most severe recognised problem; codes for which Of gives
        // null are dropped, and a step with none gets no code.
        var code = r.Problems.Select(PhoneCheckProblem.Of).OfType<PhoneCheckProblem>().OrderBy(p => Rank(p.Severity)).FirstOrDefault()?.Code;
        if (code != null) j["code"] = code;
        if (ms > 0) j["ms"] = ms;
        foreach (var (k, v) in r.Metrics)
            j[k] = Math.Round(v) == v ? (JsonNode)(long)v : v;
        if (DetailSteps.Contains(r.Step) && !string.IsNullOrWhiteSpace(r.Detail))
            j["detail"] = r.Detail.Length > 160 ? r.Detail[..160] : r.Detail;
        return j;
    }

    // steps whose raw detail is included in the report
    static readonly HashSet<PhoneCheckStep> DetailSteps = new()
    {
        PhoneCheckStep.Network, PhoneCheckStep.Clock, PhoneCheckStep.Dns,
        PhoneCheckStep.TcpTls, PhoneCheckStep.SipOptions, PhoneCheckStep.Nat,
        PhoneCheckStep.Turn, PhoneCheckStep.RelayMedia,
    };

    /// <summary>
    /// Formats in UTC to whole seconds; milliseconds are dropped.
    /// </summary>
    public static string Iso(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    static readonly string[] SeverityOrder = { "blocker", "warn", "info" };

    static int Rank(string severity)
    {
        var i = Array.IndexOf(SeverityOrder, severity);
        // Unknown severities get rank 3, after info, so they sort last; OrderBy keeps first-seen
        // order among equal ranks.
        return i < 0 ? SeverityOrder.Length : i;
    }

    /// <summary>
    /// Yields "r-" plus the first 16 hex digits of a hyphen-free GUID, 18 characters in all.
    /// </summary>
    public static string NewRunId() => "r-" + Guid.NewGuid().ToString("N")[..16];
}
