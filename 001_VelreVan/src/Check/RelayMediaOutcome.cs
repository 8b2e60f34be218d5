/*
 * Turns the counters of a relay media probe into an outcome record, then into the result of the
 * relay media check step. From works in a fixed order: a missing tally, then a probe error, then
 * the setup class from RelayMediaRules, and only after that the traffic verdict. ToResult maps
 * Kind and the loss thresholds to a status, problem codes, text keys with numeric parameters, and
 * rtt or loss metrics. In ToResult, loss at or above LossWarnPct gives a packet_loss warning, and
 * loss at or above 50 gives a relay_media_blocked failure.
 */
using VelreVan.UiModel;
using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>
/// Итог шага «Медиа через relay». Числа передаются параметрами текстов, а не
/// вшиваются в ключ.
/// </summary>
/// <remarks>
/// Record со структурным <c>Equals</c>.
/// </remarks>
public sealed record RelayMediaOutcome(RelayMediaKind Kind, string? Proto = null, int RttMs = 0,
    int LossOutPct = 0, int LossBackPct = 0, int Sec = 0, string? Error = null)
{
    /// <summary>Потери &gt;= этого → проблема <c>packet_loss</c>.</summary>
    public const int LossWarnPct = 5;

    /// <summary>Общий процент потерь: максимум out/back для Ok, 100 для OneWay/Blocked.
    /// <c>null</c> для прочих.</summary>
    public int? LossPct => Kind switch
    {
        RelayMediaKind.Ok => Math.Max(LossOutPct, LossBackPct),
        RelayMediaKind.OneWay => 100,
        RelayMediaKind.Blocked => 100,
        _ => null
    };

    /// <summary>Problems; для Ok/OneWay/Blocked.</summary>
    public IReadOnlyList<string> Problems(int maxLossPct = 50) => Kind switch
    {
        RelayMediaKind.Ok when Math.Max(LossOutPct, LossBackPct) >= maxLossPct => ["relay_media_blocked"],
        RelayMediaKind.Ok when Math.Max(LossOutPct, LossBackPct) >= LossWarnPct => ["packet_loss"],
        RelayMediaKind.OneWay => ["relay_media_blocked"],
        RelayMediaKind.Blocked => ["relay_media_blocked"],
        _ => []
    };

    /// <summary>Основной протокол: udp, затем tcp, затем tls, иначе первый, иначе udp.</summary>
    public static string? MainProto(IReadOnlyList<string> p)
        => p.Contains("udp") ? "udp"
            : p.Contains("tcp") ? "tcp"
            : p.Contains("tls") ? "tls"
            : p.FirstOrDefault() ?? "udp";

    /// <summary>Итог по счётчикам пробы. Код сервера попадает в <see cref="Error"/>
    /// для NoPath/Blocked.</summary>
    public static RelayMediaOutcome From(RelayMediaTally t, int budgetSec = 5)
    {
        // A budget of zero or below is raised to 1, so texts never read "0 s". A budget of 0 is
        // shown as 1 s.
        int sec = Math.Max(1, budgetSec);
        if (t is null) return new(RelayMediaKind.NoRelay);
        // A non-empty probe error wins over all counters, and the outcome keeps only that error
        // string.
        if (t.Error is { Length: > 0 } e) return new(RelayMediaKind.Error, Error: e);
        // The server code is formatted with the invariant culture, so the " (code)" suffix reads
        // the same under any UI culture. It stays null when RelayMediaRules gives no code.
        string? code = RelayMediaRules.ServerCode(t.Codes) is { } cd
            ? cd.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        // Only setups that end the step early return here. Any other setup falls through to the
        // traffic verdict below.
        switch (RelayMediaRules.Classify(t.RelayA, t.RelayB, t.Open, t.Failed, t.Codes))
        {
            case RelayMediaSetup.NoRelay: return new(RelayMediaKind.NoRelay);
            case RelayMediaSetup.Refused: return new(RelayMediaKind.Refused);
            // NoPath keeps the protocol, the wait seconds and the server code for its warning
            // text.
            case RelayMediaSetup.NoPath: return new(RelayMediaKind.NoPath, MainProto(t.Protocols), Sec: sec, Error: code);
        }
        var proto = MainProto(t.Protocols);
        // Verdict gives the kind together with outbound loss, return loss and rtt, all taken from
        // the sent, received and rtt samples.
        var (verdict, lossOut, lossBack, rtt) = RelayMediaRules.Verdict(t.Sent, t.AtB, t.Rtts);
        switch (verdict)
        {
            // For a one-way path the return loss is set to 100, and rtt is dropped, so ToResult
            // gives no rttMs metric for it.
            case RelayMediaKind.OneWay: return new(RelayMediaKind.OneWay, proto, LossOutPct: lossOut, LossBackPct: 100);
            case RelayMediaKind.Blocked: return new(RelayMediaKind.Blocked, proto, Sec: sec, Error: code);
            // Any other verdict is treated as Ok and keeps rtt and both loss figures.
            default: return new(RelayMediaKind.Ok, proto, rtt, lossOut, lossBack);
        }
    }

    /// <summary>Итог → <see cref="CheckResult"/> с ключами текстов и метриками
    /// rtt/потерь.</summary>
    public CheckResult ToResult()
    {
        // A missing protocol is shown as "?", and the name is upper-cased for display, for example
        // udp becomes UDP.
        string p = (Proto ?? "?").ToUpperInvariant();
        string sfx = Error is null ? "" : $" ({Error})";
        var m = new Dictionary<string, double>();
        // rttMs is added only for Ok. lossPct is added for Ok, OneWay and Blocked, because LossPct
        // is null for the other kinds.
        if (Kind == RelayMediaKind.Ok) m["rttMs"] = RttMs;
        if (LossPct is { } l) m["lossPct"] = l;
        // This branch handles an Ok kind whose loss is too high. With LossOutPct 3 and LossBackPct
        // 12 the maximum is 12, which gives packet_loss and a Warn reading "UDP loss 12%". With a
        // maximum of 60 it gives relay_media_blocked and a Fail.
        if (Kind == RelayMediaKind.Ok && Problems(50).Count > 0)
        {
            var host = new CheckResult(PhoneCheckStep.RelayMedia,
                Problems(50)[0] == "relay_media_blocked" ? CheckStatus.Fail : CheckStatus.Warn,
                $"{p} loss {LossPct}%", Problems(50));
            return host with
            {
                Texts = new[] { CheckText.Of("ChkRelayMediaLossy", ("proto", p), ("loss", LossPct ?? 0)) },
                Metrics = m
            };
        }
        // The remaining kinds map to their own status: NoRelay and Refused are skipped, NoPath and
        // Error warn, Blocked and OneWay fail, and the default arm gives Ok with rtt and
        // per-direction loss.
        return Kind switch
        {
            RelayMediaKind.NoRelay => CheckResult.Skipped(PhoneCheckStep.RelayMedia, "no relay") with
            {
                Texts = new[] { CheckText.Of("ChkRelayMediaSkipped") }
            },
            RelayMediaKind.Refused => CheckResult.Skipped(PhoneCheckStep.RelayMedia, "refused") with
            {
                Texts = new[] { CheckText.Of("ChkRelayMediaRefused") }
            },
            RelayMediaKind.NoPath => new(PhoneCheckStep.RelayMedia, CheckStatus.Warn, $"no path {Sec} s{sfx}",
                [])
            {
                Texts = new[] { CheckText.Of("ChkRelayMediaNoPath", ("sec", Sec)) with { Suffix = sfx } }
            },
            RelayMediaKind.Error => new(PhoneCheckStep.RelayMedia, CheckStatus.Warn, $"error{sfx}", [])
            {
                Texts = new[] { CheckText.Of("ChkTimedOut", sfx) }
            },
            RelayMediaKind.Blocked => new(PhoneCheckStep.RelayMedia, CheckStatus.Fail,
                $"blocked {Sec} s{sfx}", Problems(50))
            {
                Texts = new[] { CheckText.Of("ChkRelayMediaBlocked", ("sec", Sec)) with { Suffix = sfx } },
                Metrics = m
            },
            RelayMediaKind.OneWay => new(PhoneCheckStep.RelayMedia, CheckStatus.Fail, $"one-way {p}",
                Problems(50))
            {
                Texts = new[] { CheckText.Of("ChkRelayMediaOneWay") },
                Metrics = m
            },
            _ => new(PhoneCheckStep.RelayMedia, CheckStatus.Ok, $"{p} {RttMs} ms, {LossOutPct}/{LossBackPct}%",
                [])
            {
                Texts = new[]
                {
                    CheckText.Of("ChkRelayMediaOk", ("proto", p), ("rtt", RttMs),
                        ("lossOut", LossOutPct), ("lossBack", LossBackPct))
                },
                Metrics = m
            }
        };
    }
}
