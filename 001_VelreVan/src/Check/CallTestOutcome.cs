/*
 * Turns one call-test outcome into a media-step check result, carrying the status, detail, result
 * line, hint key and the available network metrics.
 */
using static VelreVan.Calls.VoiceQuality;
using VelreVan.UiModel;

namespace VelreVan.Check;

/// <summary>通話テストの 1 回を報告行へ。<paramref name="LossPct"/> が null なら統計に当該指標が無い (利用不可)。</summary>
public sealed record CallTestOutcome(CheckStatus Status, string Key, CheckText Line, IReadOnlyList<CheckText> Info,
    string? HintKey, double? LossPct, int? JitterMs, int? RttMs, Estimate? Quality, string Detail)
{
    public CheckResult ToResult()
    {
        // Missing figures are left out of the map rather than stored as zero, so an absent key
        // means that statistic was unavailable.
        var metrics = new Dictionary<string, double>();
        if (LossPct is { } p) metrics["lossPct"] = p;
        if (JitterMs is { } j) metrics["jitterMs"] = j;
        if (RttMs is { } r) metrics["rttMs"] = r;
        return new(PhoneCheckStep.Media, Status, Detail, [])
        {
            Texts = [Line],
            Hint = HintKey is { } h ? CheckText.Of(h) : null,
            Metrics = metrics,
            TitleKey = "ChkCallTestTitle",
        };
    }
}
