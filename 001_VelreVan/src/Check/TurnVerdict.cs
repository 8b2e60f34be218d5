using VelreVan.UiModel;

namespace VelreVan.Check;

/// <summary>
/// Итог шага «TURN-сервер». Числа передаются параметрами текстов, а не
/// вшиваются в ключ.
/// </summary>
public static class TurnVerdict
{
    /// <summary>Итог по паре проб: <paramref name="all"/> — любой протокол,
    /// <paramref name="tls"/> — только TLS 443. Метрика <c>rttMs</c> — из all, иначе из tls.
    /// <paramref name="waitSec"/> — секунды ожидания для текстов о таймауте.</summary>
    /// <remarks>
    /// Состояние облака из <paramref name="cloudHealth"/> добавляется последним текстом.
    /// </remarks>
    public static CheckResult Of(RelayProbeResult? all, RelayProbeResult? tls, string? cloudHealth,
        int waitSec = 5)
    {
        if (all is null)
            return CheckResult.Skipped(PhoneCheckStep.Turn, "no TURN") with
            {
                Texts = [CheckText.Of("ChkTurnNone")]
            };
        // The cloud text is built once and appended last to every non-skipped result through Tls.
        CheckText? cloud = cloudHealth is null ? null : CheckText.Of("ChkTurnCloud", ("state", cloudHealth));

        // Состояние облака (если есть) идёт последним текстом шага.
        List<CheckText> Tls(CheckText[] t) => cloud is null ? [..t] : [..t, cloud];

        // TLS rtt is set only when the TLS probe returned a relay time. Its presence alone selects
        // the only-TLS branch below.
        int? rtt = tls?.RelayMs;
        // rttMs prefers the any-protocol time and falls back to TLS. When neither probe has a
        // time, the metrics are left empty rather than set to zero.
        var metrics = (all.RelayMs ?? rtt) is int a ? new Dictionary<string, double> { ["rttMs"] = a }
            : new Dictionary<string, double>();
        // If TLS works while the general probe failed, or the general probe itself used tls, the
        // step is Ok as TLS-only. This test comes first, so a TLS success outranks the general
        // failure below.
        if (rtt is int r && (!all.Ok || all.Protocol == "tls"))
            return new(PhoneCheckStep.Turn, CheckStatus.Ok, $"only TLS 443 {r} ms", [])
                { Texts = Tls([CheckText.Of("ChkTurnOnlyTls", ("ms", r))]), Metrics = metrics };
        // A missing TLS probe counts as a pass here. Only a TLS probe that ran and failed leads to
        // the warning branch.
        if (all.Ok && (tls is null || tls.Ok))
        {
            var parts = new List<CheckText> { CheckText.Of("ChkTurnOk", ("ms", all.RelayMs)) };
            if (rtt is int tlsMs) parts.Add(CheckText.Of("ChkTurnTlsOk", ("ms", tlsMs)));
            return new(PhoneCheckStep.Turn, CheckStatus.Ok,
                $"{all.Protocol} {all.RelayMs} ms{(rtt is null ? "" : $" · TLS {rtt} ms")}", [])
            { Texts = Tls(parts.ToArray()), Metrics = metrics };
        }
        if (all.Ok)
        {
            return new(PhoneCheckStep.Turn, CheckStatus.Warn, $"{all.Protocol} {all.RelayMs} ms · no TLS 443{Ex(tls?.Error)}", [])
            {
                Texts = Tls([
                    CheckText.Of("ChkTurnOk", ("ms", all.RelayMs)),
                    CheckText.Of("ChkTurnTlsFail", ("sec", waitSec)) with { Suffix = Ex(tls?.Error) }
                ]),
                Metrics = metrics
            };
        }
        // Reached only when the general probe failed and TLS gave no time. It warns rather than
        // fails, and still reports turn_unreachable.
        return new(PhoneCheckStep.Turn, CheckStatus.Warn, $"no relay {waitSec} s{Ex(all.Error)}",
            ["turn_unreachable"])
        {
            Texts = Tls([CheckText.Of("ChkTurnFail", ("sec", waitSec)) with { Suffix = Ex(all.Error) }]),
            Metrics = metrics
        };
    }

    /// <summary>
    /// Wraps an error in " (…)" for suffixes. Null gives an empty string, but an empty error still
    /// yields " ()".
    /// </summary>
    internal static string Ex(string? e) => e is null ? "" : $" ({e})";
}
