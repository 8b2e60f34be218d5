using VelreVan.UiModel;

namespace VelreVan.Check;

/// <summary>
/// Факт шага «Микрофон»: открыт ли, уровень, пик и ошибка открытия.
/// </summary>
/// <remarks>
/// При <see cref="Opened"/> <c>Peak == 0</c> — микрофон открыт, но молчит; без
/// <see cref="Opened"/> причина — имя ошибки в <see cref="Error"/>.
/// </remarks>
public sealed record MicMeasure(bool Opened, int LevelPct = 0, int Peak = 0, string? Error = null)
{
    /// <summary>Итог шага <c>Mic</c>.</summary>
    public CheckResult ToResult()
    {
        // Error names are matched exactly and case-sensitively. Only a permission or security
        // denial fails; every other open error warns.
        if (!Opened)
            return Error switch
            {
                "NotAllowedError" or "SecurityError" => new(PhoneCheckStep.Mic, CheckStatus.Fail,
                    "denied", ["mic_denied"])
                {
                    Texts = [CheckText.Of("SipChkMicNoPermission")],
                    Hint = CheckText.Of("SipChkMicNoPermissionHint")
                },
                "NotFoundError" or "OverconstrainedError" => new(PhoneCheckStep.Mic, CheckStatus.Warn,
                    "no device", []) { Texts = [CheckText.Of("SipChkMicUnavailable")] },
                "NotReadableError" or "AbortError" => new(PhoneCheckStep.Mic, CheckStatus.Warn, "busy", [])
                {
                    Texts = [CheckText.Of("SipChkMicBusy")],
                    Hint = CheckText.Of("SipChkMicBusyHint")
                },
                _ => new(PhoneCheckStep.Mic, CheckStatus.Warn, $"failed {Error}", [])
                    { Texts = [CheckText.Of("SipChkMicFailed")] }
            };
        // Zero peak means the device is open but silent. FromSamples with no samples also ends
        // here.
        if (Peak == 0)
            return new(PhoneCheckStep.Mic, CheckStatus.Warn, "silent", [])
            {
                Texts = [CheckText.Of("SipChkMicSilent")],
                Hint = CheckText.Of("SipChkMicSilentHint")
            };
        return new(PhoneCheckStep.Mic, CheckStatus.Ok, $"level {LevelPct}% peak {Peak}", [])
        {
            Texts = [CheckText.Of("SipChkMicOk", ("level", LevelPct), ("peak", Peak))]
        };
    }

    /// <summary>Уровень (RMS, %) и пик (в шкале <c>32767</c>) по сэмплам; пустой набор —
    /// открыт, но молчит.</summary>
    public static MicMeasure FromSamples(ReadOnlySpan<float> s)
    {
        if (s.Length == 0)
            return new MicMeasure(true);
        double sumSq = 0, peak = 0;
        foreach (float v in s)
        {
            // Widened to double before squaring, so large buffers add up with double precision.
            sumSq += (double)v * v;
            peak = Math.Max(peak, Math.Abs(v));
        }
        // RMS of full-scale samples is 1.0, so 100%. For example, a constant 0.5 gives 50%, and
        // values above 1 are clamped to 100.
        double rms = Math.Sqrt(sumSq / s.Length);
        // Peak is capped at 1 before scaling, so it stays in 0..32767. For example, 0.5 gives
        // 16384 and 1.2 gives 32767.
        return new MicMeasure(Opened: true,
            LevelPct: (int)Math.Clamp(rms * 100, 0, 100),
            Peak: (int)Math.Round(Math.Min(1, peak) * 32767));
    }
}
