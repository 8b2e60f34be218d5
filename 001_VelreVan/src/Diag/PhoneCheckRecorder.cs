/*
 * Collects each diagnostics step's result in call order, timing it as the gap since the previous
 * Step call on one stopwatch, and builds a PhoneCheckRun from them. One recorder serves one run:
 * Step is called once per finished step, then Finish; Of does the assembly and derives the
 * headline network values from the first Nat, Clock, Network and TcpTls results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using VelreVan.Check;
using VelreVan.UiModel;
using Step = VelreVan.Check.CheckResult;

namespace VelreVan.Diag;

/// <summary>Per-step accumulator for one diagnostics run: per-step ms from one
/// monotonic stopwatch, wall-clock start/finish — shared by both encoders.</summary>
public sealed class PhoneCheckRecorder
{
    readonly long _started;
    readonly Stopwatch _sw = Stopwatch.StartNew();
    readonly List<long> _ms = new();
    readonly List<Step> _items = new();
    readonly PhoneCheckMode _mode;
    readonly string? _requestId;
    readonly Func<long> _nowMs;
    /// <summary>
    /// Stopwatch reading at the previous Step call; it starts at 0, so the first step is timed from
    /// construction.
    /// </summary>
    long _last;

    public PhoneCheckRecorder(PhoneCheckMode mode, string? requestId, Func<long> nowMs)
    {
        _mode = mode;
        _requestId = requestId;
        _nowMs = nowMs;
        _started = nowMs();
    }

    public void Step(Step r)
    {
        var at = _sw.ElapsedMilliseconds;
        _ms.Add(at - _last);
        _last = at;
        _items.Add(r);
    }

    /// <param name="results">optional final results swapped in over the
    /// per-step records when their count differs</param>
    public PhoneCheckRun Finish(IReadOnlyList<Step>? results = null)
    {
        // Replacement results are used only when non-empty and different in count from the
        // recorded steps; they then get an empty timing list, so the report omits their ms.
        var items = results is { Count: > 0 } final && final.Count != _items.Count ? final : _items;
        var ms = ReferenceEquals(items, _items) ? _ms : new List<long>();
        return Of(PhoneCheckRun.NewRunId(), _mode, _requestId, _started, _nowMs(), items, ms);
    }

    /// <summary>pure assembly from known results</summary>
    public static PhoneCheckRun Of(string runId, PhoneCheckMode mode, string? requestId, long started, long finished, IReadOnlyList<Step> items, IReadOnlyList<long> ms)
    {
        var nat = items.FirstOrDefault(i => i.Step == PhoneCheckStep.Nat);
        var clock = items.FirstOrDefault(i => i.Step == PhoneCheckStep.Clock);
        var network = items.FirstOrDefault(i => i.Step == PhoneCheckStep.Network);
        var pin = items.FirstOrDefault(i => i.Step == PhoneCheckStep.TcpTls);
        // Captive portal and TLS pin stay null when their step is missing or skipped; otherwise
        // the first is true on captive_portal, the second true unless tls_pin_mismatch.
        return new PhoneCheckRun(runId, mode, requestId, started, finished, items, ms,
            PublicIp(nat), NatType(nat), ClockSkew(clock),
            network is { Status: not CheckStatus.Skipped } ? network.Problems.Contains("captive_portal") : null,
            pin is { Status: not CheckStatus.Skipped } ? !pin.Problems.Contains("tls_pin_mismatch") : null);
    }

    /// <summary>egress IP from a stun_nat result (works run standalone too)</summary>
    internal static string? PublicIp(Step? nat)
    {
        if (nat is { Status: CheckStatus.Ok or CheckStatus.Warn })
        {
            var last = nat.Detail.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            if (last != null && System.Net.IPAddress.TryParse(last, out var ip)) return ip.ToString();
        }
        return null;
    }

    /// <summary>
    /// Arm order matters: symmetric_nat wins even on Ok, and "blocked" needs a non-Ok detail of
    /// exactly "no reply".
    /// </summary>
    internal static string? NatType(Step? nat) => nat switch
    {
        null or { Status: CheckStatus.Skipped } => null,
        _ when nat.Problems.Contains("symmetric_nat") => "symmetric",
        { Status: CheckStatus.Ok } => "open",
        { Detail: "no reply" } => "blocked",
        _ => "unknown",
    };

    internal static long? ClockSkew(Step? clock)
    {
        if (clock is null or { Status: CheckStatus.Skipped }) return null;
        // Parses a signed whole number, so "-3 s" gives -3 while "1.5 s" gives null.
        return long.TryParse(clock.Detail.Replace(" s", "", StringComparison.Ordinal).Trim(),
            System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var skew) ? skew : null;
    }
}
