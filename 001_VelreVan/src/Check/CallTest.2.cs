using VelreVan.Calls;
using VelreVan.Diag;
using VelreVan.UiModel;
using Garvora.Voip;
using Voip = Garvora.Voip;

namespace VelreVan.Check;

/// <summary>
/// Call test over the active registration: the result is decided by how the
/// dial settled and what the statistics and the echo loop measured.
/// </summary>
public static class CallTest
{
    /// <summary>Целиком в Core, потому что два раза: проверкам (источник путей) и телефону (экран хода).</summary>
    public static CheckResult Skipped(string reasonKey, string detail) =>
        CheckResult.Skipped(PhoneCheckStep.Media, detail) with { Texts = [CheckText.Of(reasonKey)], TitleKey = TitleKey };

    /// <summary>
    /// Joins the result lines into the info text and is shared with whatever else composes these
    /// lines, so they all read the same.
    /// </summary>
    public const string Separator = " · ";
    public const string TitleKey = "ChkCallTestTitle";
    public const string NoRegKey = "ChkCallTestNoReg";
    public const string BusyKey = "ChkCallTestBusy";
    /// <summary>
    /// Upper bound on a test call's length in milliseconds.
    /// </summary>
    public const long MaxMs = 61_000;

    /// <summary>Параметры теста - с одного места, иначе заголовки расходятся две версии подряд.</summary>
    public static readonly string[] Keys =
    [
        TitleKey, NoRegKey, BusyKey,
        "ChkCallTestNoConnect", "ChkCallTestNoConnectHint", "ChkCallTestInterrupted",
        "ChkCallTestNoAudio", "ChkCallTestNoAudioHint",
        "ChkCallTestOneWayRx", "ChkCallTestOneWayRxHint", "ChkCallTestOneWayTx", "ChkCallTestOneWayTxHint",
        "ChkCallTestPoor", "ChkCallTestPoorHint", "ChkCallTestOk",
        "ChkCallTestSeconds", "ChkCallTestLoss", "ChkCallTestJitter", "ChkCallTestDelay", "ChkCallTestQuality", "ChkCallTestEcho",
        "ChkQualityExcellent", "ChkQualityGood", "ChkQualityFair", "ChkQualityPoor",
    ];

    /// <summary>
    /// Every level without its own key falls to Poor, so a new level shows as Poor until mapped.
    /// </summary>
    public static string LevelKey(VoiceQuality.Level l) => l switch
    {
        VoiceQuality.Level.Excellent => "ChkQualityExcellent",
        VoiceQuality.Level.Good => "ChkQualityGood",
        VoiceQuality.Level.Fair => "ChkQualityFair",
        _ => "ChkQualityPoor",
    };

    /// <summary>
    /// Как медиа идёт до АТС: без ретрансляции - напрямую, а через сервер - по UDP, TCP или TLS.
    /// </summary>
    public static string PathWordKey(string path) => path switch
    {
        "direct" => "MediaPathDirect",
        "turn_udp" => "MediaPathTurnUdp",
        "turn_tcp" => "MediaPathTurnTcp",
        "turn_tls" => "MediaPathTurnTls",
        _ => "MediaPathUnknown",
    };

    /// <summary>Итог строки помощи по статистике пачки.</summary>
    public static HelpRowResult StatsResult(CallTestStats st)
    {
        // Zero seconds means no statistics at all, so nothing can be said either way.
        if (st.Seconds == 0) return HelpRowResult.CouldNotVerify;
        if (!st.RxFlowing || !st.TxFlowing) return HelpRowResult.NeedsFix;
        // A missing direction counts as zero loss; for example rx 3.0 and tx 16.2 gives 16.2,
        // which is at least 15 and so needs fixing.
        var worst = Math.Max(st.RxLossAvgPct ?? 0, st.TxLossAvgPct ?? 0);
        return worst >= 15 ? HelpRowResult.NeedsFix : HelpRowResult.Works;
    }

    /// <summary>Цифра с журнала - в ту же сторону (AwayFromZero), что историю и телеметрию: иначе 1,25 в журнале и 1,2 в истории.</summary>
    internal static int Rounded(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Итог теста: экран результата, журнал и телеметрия берут цифры отсюда,
    /// каждый потребитель сам выбирает, какой её угол взять.
    /// </summary>
    public static CallTestOutcome Outcome(CallTestRun r)
    {
        // An absent value prints as a dash; the invariant culture keeps the decimal point out of
        // locale control.
        static string Pct(double? ct) => ct is { } v ? v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "—";
        var st = r.Stats; var loop = r.Loop;
        // With no connect, or with neither call statistics nor a loop measurement, there is
        // nothing to grade.
        if (r.NoConnect || (st.Seconds == 0 && loop == null))
            return new(
                CheckStatus.Fail,
                "ChkCallTestNoConnect",
                CheckText.Of("ChkCallTestNoConnect", ("code", r.Code), ("sec", 25)),
                [],
                "ChkCallTestNoConnectHint",
                null, null, null,
                null,
                "no connect");
        // Приём идёт, если его видит статистика, если слышен гудок АТС или петля вернула эхо.
        var rxOk = st.RxFlowing || (loop?.HeardPbx == true) || loop is { NoEcho: false };
        // Zero seconds counts as sending because there is no statistic to deny it; an echo loop
        // that got nothing back still overrides that.
        var txOk = (st.TxFlowing || st.Seconds == 0) && loop is not { NoEcho: true };
        // Потери - однонаправленные; без статистики звонка берутся из замера петли.
        double? lossIn = st.RxLossAvgPct ?? loop?.RxLossPct;
        double? lossOut = st.TxLossAvgPct ?? loop?.TxLossPct;
        // MinValue only fills in a missing side, so the peak is the one present value when the
        // other is null; for example 2.0 and null give 2.0.
        double? lossPeak = (lossIn is null && lossOut is null)
            ? null
            : Math.Max(lossIn ?? double.MinValue, lossOut ?? double.MinValue);
        double? jit = st.JitterAvgMs ?? loop?.JitterMs;
        // The loop's median delay wins over the call's RTCP average, which wins over the loop's
        // own RTCP round trip.
        var rtt = loop?.DelayMedianMs is { } d ? (double?)d : st.RttAvgMs ?? loop?.RttRtcpMs;
        // Without a loop rating, quality is estimated from half the round trip plus twice the
        // jitter plus 80 ms; for example rtt 100 and jitter 10 give 50 + 20 + 80 = 150. With no
        // round trip the delay goes in as null.
        var quality = loop?.Quality
                      ?? (lossPeak is { } x
                          ? VoiceQuality.Of(rtt is { } r2 ? r2 / 2 + 2 * (jit ?? 0) + 40 + 40 : (double?)null, x)
                          : null);
        var lines = new List<CheckText> { CheckText.Of("ChkCallTestSeconds", ("sec", st.Seconds)) };
        // The shown peak prefers the call's own peak over the larger average, so it can exceed
        // both averages.
        if (lossPeak is not null)
            lines.Add(CheckText.Of("ChkCallTestLoss", ("lossIn", Pct(lossIn)), ("lossOut", Pct(lossOut)), ("peak", Pct(st.LossPeakPct ?? lossPeak))));
        if (jit is { } jr)
            lines.Add(CheckText.Of("ChkCallTestJitter", ("ms", Rounded(jr))));
        if (rtt is { } rr)
            lines.Add(CheckText.Of("ChkCallTestDelay", ("ms", Rounded(rr))));
        // Echo counts only mean something once signals were sent.
        if (loop is not null && loop.Sent > 0)
            lines.Add(CheckText.Of("ChkCallTestEcho", ("received", loop.Received), ("sent", loop.Sent)));
        if (quality is not null)
        {
            var q = quality;
            lines.Add(CheckText.Of("ChkCallTestQuality", ("level", CheckText.Of(LevelKey(q.Level))), ("mos", VoiceQuality.ShownMos(q.Mos).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))));
        }
        // Путь медиа: у статистики звонка свой, иначе - тот, что видел замер петли.
        var mediaPath = st.MediaPath ?? loop?.MediaPath;
        if (mediaPath != null)
            lines.Add(CheckText.Of("ChkMediaPath", ("path", CheckText.Of(PathWordKey(mediaPath)))));
        // Order is the precedence: no audio both ways, then one-way receive, one-way send, an
        // interrupted window, poor quality or loss of at least 5%, and only then Ok.
        var (statusV2, titleKeyV2, hintKeyV2) = (!rxOk && !txOk)
            ? (CheckStatus.Fail, "ChkCallTestNoAudio", "ChkCallTestNoAudioHint")
            : !rxOk
            ? (CheckStatus.Fail, "ChkCallTestOneWayRx", "ChkCallTestOneWayRxHint")
            : !txOk
            ? (CheckStatus.Fail, "ChkCallTestOneWayTx", "ChkCallTestOneWayTxHint")
            : !r.FullWindow
            ? (CheckStatus.Warn, "ChkCallTestInterrupted", (string?)null)
            : (quality is { Level: not (VoiceQuality.Level.Excellent or VoiceQuality.Level.Good) } || (lossPeak ?? 0) >= 5)
            ? (CheckStatus.Warn, "ChkCallTestPoor", "ChkCallTestPoorHint")
            : (CheckStatus.Ok, "ChkCallTestOk", (string?)null);
        // Внутренность строк (mos, level) лежит вложенным и переводится отдельно.
        var infoV2 = CheckText.Joined(lines, CallTest.Separator);
        // The log line is always English and invariant, independent of the localized lines.
        var tail = new[]
        {
            $"call test {st.Seconds} s: rx {st.RxSeconds} s, tx {st.TxSeconds} s",
            lossPeak is { } lp ? $", loss {Pct(lossIn)}/{Pct(lossOut)}% peak {Pct(st.LossPeakPct ?? lp)}%" : "",
            jit is { } jt ? $", jitter {Rounded(jt)} ms" : "",
            rtt is { } rd ? $", rtt {Rounded(rd)} ms" : "",
            loop is not null && loop.Sent > 0 ? $", echo {loop.Received}/{loop.Sent}" : "",
            quality is { } q3 ? ", MOS " + VoiceQuality.ShownMos(q3.Mos).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "",
            r.FullWindow ? "" : ", interrupted",
        };
        // Округление до точности журнала.
        return new CallTestOutcome(statusV2, titleKeyV2, CheckText.Of(titleKeyV2, ("info", infoV2)), lines, hintKeyV2,
            lossPeak is { } lpV2 ? Math.Round(lpV2 * 10, MidpointRounding.AwayFromZero) / 10 : null,
            jit is { } jtV2 ? Rounded(jtV2) : null,
            rtt is { } rdV2 ? Rounded(rdV2) : null,
            quality,
            string.Concat(tail));
    }
}
