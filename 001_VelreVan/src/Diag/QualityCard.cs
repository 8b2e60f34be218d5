using System.Globalization;

using VelreVan.Calls;
using VelreVan.Check;
using VelreVan.UiModel;

using Level = VelreVan.Calls.VoiceQuality.Level;

namespace VelreVan.Diag;

/// <summary>Карточка «Качество связи»: общий источник данных и строк для голосовых звонков и ручного теста.</summary>
public static class QualityCard
{
    /// <summary>Даём результату звонка дожить десять минут после проверки, потом берётся результат проверки.</summary>
    public const long StaleMs = 10 * 60_000;
    /// <summary>Нижняя граница шкалы MOS для рисунка стрелки.</summary>
    public const double GaugeMin = 1;
    /// <summary>Верхняя граница шкалы MOS для рисунка стрелки.</summary>
    public const double GaugeMax = 5;

    /// <summary>Шаги проверки, из которых берутся цифры карточки.</summary>
    private static readonly PhoneCheckStep[] FigureSteps =
        [PhoneCheckStep.TcpTls, PhoneCheckStep.SipOptions, PhoneCheckStep.RelayMedia];

    /// <summary>Зоны шкалы по порядку от худшей к лучшей: каждая зона тянется до верха ближайшей.</summary>
    public static readonly Level[] Zones = [Level.Bad, Level.Poor, Level.Fair, Level.Good, Level.Excellent];

    /// <summary>Сетевые метрики карточки, взятые из ручного теста: время отклика, колебание и потери.</summary>
    public static NetMetrics? NetworkMetrics(PhoneCheckRun run)
    {
        double? Num(PhoneCheckStep s, string k) =>
            run.Items.FirstOrDefault(i => i.Step == s)?.Metrics is { } m && m.TryGetValue(k, out var v) ? v : null;

        var losses = new[]
        {
            Num(PhoneCheckStep.SipOptions, "lossPct"),
            Num(PhoneCheckStep.TcpTls, "lossPct"),
            Num(PhoneCheckStep.RelayMedia, "lossPct"),
        }.OfType<double>().ToList();
        if (losses.Count == 0) return null;
        // Потери — худший путь, остальное — из сигнального выхода.
        var rtt = Num(PhoneCheckStep.SipOptions, "rttMs") ?? Num(PhoneCheckStep.TcpTls, "rttMs");
        var jitter = Num(PhoneCheckStep.SipOptions, "jitterMs") ?? Num(PhoneCheckStep.TcpTls, "jitterMs");
        return new NetMetrics(rtt, jitter, losses.Max());
    }

    /// <summary>Оценка по результату ручного теста, или <c>null</c>, когда подкрепить нечем.</summary>
    public static VoiceQuality.Estimate? OfCheck(PhoneCheckRun? run)
    {
        var m = run is null ? null : NetworkMetrics(run);
        return m is null ? null : VoiceQuality.OfNetwork(m.RttMs, m.JitterMs, [m.LossPct]);
    }

    /// <summary>Выбор, откуда взять оценку и настоящая ли речь прошла по линии.</summary>
    public static QualityGaugeModel Pick(EchoLoopReport? loop, PhoneCheckRun? last)
    {
        var check = OfCheck(last);
        var freshLoop = loop is not null && (last is null || loop.AtMs >= last.FinishedAtMs - StaleMs);
        var (source, est) = (loop, freshLoop, check) switch
        {
            (not null, true, _)    => ((QualitySource?)QualitySource.Call, loop.Quality),
            (_, _, not null)       => (QualitySource.Check, check),
            (not null, _, _)       => (QualitySource.Call, loop.Quality),
            _                      => (null, null),
        };
        var speechOk = source == QualitySource.Call && (loop?.NoEcho ?? false);
        return new QualityGaugeModel(source, est,
            est is not null ? est.Mos : (speechOk ? GaugeMin : null),
            est is not null ? est.Level : (speechOk ? Level.Bad : null),
            speechOk);
    }

    /// <summary>Угол стрелки для значения MOS: от <c>180°</c> при <c>1</c> до <c>360°</c> при <c>5</c>.</summary>
    public static double Angle(double mos) => 180 + 180 * Math.Clamp((mos - GaugeMin) / (GaugeMax - GaugeMin), 0, 1);

    /// <summary>Границы зон на шкале MOS снизу вверх: <c>1</c>, пороги из <see cref="VoiceQuality.Thresholds"/>, <c>5</c>.</summary>
    public static double[] Bounds =>
    [
        GaugeMin, .. VoiceQuality.Thresholds, GaugeMax,
    ];

    /// <summary>Ключ слова зоны в файле переводов: одно и то же написание на всех экранах приложения.</summary>
    public static string LevelKey(Level l) => l switch
    {
        Level.Excellent => "CqExcellent",
        Level.Good      => "CqGood",
        Level.Fair      => "CqFair",
        Level.Poor      => "CqPoor",
        _               => "CqBad",
    };

    /// <summary>Оценка, как её пишут в карточке: тем же сглаженным значением, что держит стрелка, до десятых.</summary>
    public static string MosText(double mos, CultureInfo? culture = null)
    {
        var m = VoiceQuality.ShownMos(mos);
        return m.ToString("0.0", culture ?? CultureInfo.CurrentCulture);
    }

    /// <summary>Число в нужном написании: с десятыми только когда они есть, иначе целым.</summary>
    public static string Fmt1(double v, CultureInfo? culture = null)
    {
        // Без Math.Round: он делает банковское округление, и 0,25 даёт то 0.2, то 0.3; нам нужно «половина вверх».
        var r = Math.Floor(v + .5);
        return v != r ? v.ToString("0.0", culture ?? CultureInfo.CurrentCulture) : r.ToString("0", CultureInfo.InvariantCulture);
    }

    private static int R(double v) => (int)Math.Floor(v + .5); // вверх, без банковского сдвига

    /// <summary>Строки результата проверки звонка: задержка, потери, колебание и прочие цифры.</summary>
    public static IReadOnlyList<QualityFigure> LoopFigures(EchoLoopReport r, VoiceQuality.Estimate? est,
        Func<string, (string Key, object? Arg)[], string> fmt)
    {
        string Ms(double v) => fmt("CqMs", [("n", R(v))]);
        string Pct(double v) => fmt("CqPct", [("n", Fmt1(v))]);
        var figures = new List<QualityFigure>();
        if (r.DelayMedianMs is { } dMed)
        {
            var dRange = r.DelayMinMs is { } dMin && r.DelayMaxMs is { } dMax && r.Received > 1
                ? fmt("CqDelayRange", [("ms", R(dMed)), ("min", R(dMin)), ("max", R(dMax))])
                : Ms(dMed);
            figures.Add(new QualityFigure("CqLoopDelay", dRange, false));
        }
        if (r.DelayJitterMs is { } dJit) figures.Add(new QualityFigure("CqDelayJitter", Ms(dJit), false));
        if (est?.OneWayMs is { } owd) figures.Add(new QualityFigure("CqOneWay", Ms(owd), false));
        figures.Add(new QualityFigure("CqReturned", fmt("CqOfN", [("got", r.Received), ("sent", r.Sent)]), r.Received < r.Sent));
        if (r.Fidelity is { } fid)   figures.Add(new QualityFigure("CqClarity", fmt("CqPct", [("n", R(fid * 100))]), fid < .7));
        if (r.SnrDb is { } snr)      figures.Add(new QualityFigure("CqSnr", fmt("CqDb", [("n", snr >= 60 ? "≥ " + R(60) : R(snr))]), false));
        if (r.RxLossPct is { } rx)   figures.Add(new QualityFigure("CqLossIn", Pct(rx), rx >= 3));
        if (r.TxLossPct is { } tx)   figures.Add(new QualityFigure("CqLossOut", Pct(tx), tx >= 3));
        if (r.JitterMs is { } jit)   figures.Add(new QualityFigure("CqJitter", Ms(jit), jit > 50));
        if (r.RttRtcpMs is { } rtt)  figures.Add(new QualityFigure("CqRtt", Ms(rtt), rtt > 300));
        if (r.JitterBufferMs is { } jb) figures.Add(new QualityFigure("CqJitterBuffer", Ms(jb), false));
        var codecPath = new[] { r.Codec, r.MediaPath }.OfType<string>().ToList();
        if (codecPath.Count > 0) figures.Add(new QualityFigure("CqCodecPath", string.Join(" · ", codecPath), false));
        return figures;
    }

    /// <summary>Результат ручного теста, разобранный на общий язык карточки: время отклика, колебание, потери.</summary>
    public static IReadOnlyList<QualityStepFigure> CheckFigures(PhoneCheckRun run,
        Func<string, (string Key, object? Arg)[], string> fmt)
    {
        var out_ = new List<QualityStepFigure>();
        foreach (var s in FigureSteps)
        {
            var item = run.Items.FirstOrDefault(i => i.Step == s);
            double? Num(string k) => item?.Metrics is { } m && m.TryGetValue(k, out var v) ? v : null;
            if (item is not { Metrics.Count: > 0 }) continue;
            var rtt = Num("rttMs"); var jit = Num("jitterMs"); var loss = Num("lossPct");
            var v = rtt is { } r && jit is { } j && loss is { } l
                ? fmt("CqStepFigures", [("rtt", R(r)), ("jitter", R(j)), ("loss", Fmt1(l))])
                : rtt is { } r2 && loss is { } l2
                    ? fmt("CqMs", [("n", R(r2))]) + " · " + fmt("CqLossOnly", [("loss", Fmt1(l2))])
                    : rtt is { } r3
                        ? fmt("CqMs", [("n", R(r3))])
                        : loss is { } l3
                            ? fmt("CqLossOnly", [("loss", Fmt1(l3))])
                            : null;
            if (v is null) continue;
            out_.Add(new QualityStepFigure(s, v, (loss ?? 0) >= 5 || (rtt ?? 0) > 300));
        }
        return out_;
    }

    /// <summary>Нужна ли пометка, что потери видны на управляющем TCP/TLS-канале: есть проблема потерь,
    /// на TCP/TLS они больше нуля и выше, чем на остальных шагах.</summary>
    public static bool ControlNote(PhoneCheckRun run)
    {
        var lossSteps = FigureSteps.Where(s => run.Items.Any(i => i.Step == s && i.Metrics.Count > 0)).ToList();
        if (!lossSteps.Contains(PhoneCheckStep.TcpTls)) return false;
        double Loss(PhoneCheckStep s) => run.Items.FirstOrDefault(i => i.Step == s)?.Metrics is
            { } m && m.TryGetValue("lossPct", out var v) ? v : 0;
        var tcpLoss = Loss(PhoneCheckStep.TcpTls);
        var bestOther = lossSteps.Where(s => s != PhoneCheckStep.TcpTls).Select(Loss).DefaultIfEmpty(0).Max();
        return run.Problems.Any(p => p.Code == "packet_loss") && tcpLoss > 0 && bestOther < tcpLoss;
    }
}
