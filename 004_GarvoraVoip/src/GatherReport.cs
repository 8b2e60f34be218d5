/*
 * Records the outcome of an ICE candidate gathering run with candidate counts by type, and derives
 * from them whether a usable path exists; the exception carries such a report to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Voip;

/// <summary>Result of an ICE candidate gathering run.</summary>
public sealed record GatherReport(
    GatherOutcome Outcome,
    int GatherMs,
    IReadOnlyDictionary<string, int> Candidates,
    bool IceRestart,
    IReadOnlyList<IceServerGather> Servers,
    IReadOnlyList<string> RelayProtocols,
    bool ServersConfigured = true)
{
    /// <summary>
    /// Missing keys count as zero, and with no servers configured even a host-only result counts as
    /// a path.
    /// </summary>
    public bool HasPath => Candidates.GetValueOrDefault("relay") > 0
        || Candidates.GetValueOrDefault("srflx") > 0
        || !ServersConfigured;

    /// <summary>
    /// True only when gathering timed out without a path; a finished run without one stays false.
    /// </summary>
    public bool NoPath => Outcome == GatherOutcome.Timeout && !HasPath;

    /// <summary>
    /// Keys are sorted ordinally for stable text, e.g. "timeout 5000 ms host=2 srflx=0".
    /// </summary>
    public string Summary => $"{Outcome.ToString().ToLowerInvariant()} {GatherMs} ms "
        + string.Join(" ", Candidates.Keys.OrderBy(k => k, StringComparer.Ordinal)
            .Select(k => $"{k}={Candidates[k]}"));
}

public sealed class IceNoPathException(GatherReport report) : Exception
{
    public GatherReport Report { get; } = report;
}
