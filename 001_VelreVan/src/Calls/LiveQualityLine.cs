using VelreVan.UiModel;

namespace VelreVan.Calls;

/// <summary>
/// One line of the live call-quality UI. Hidden because ProblemOnly has nothing to
/// report; Measuring because no figure has arrived yet.
/// </summary>
public sealed record LiveQualityLine(
    bool Visible,
    bool Measuring = false,
    double? Score = null,
    PhoneLiveAssistQualityLevel? Level = null,
    bool Unstable = false)
{
    /// <summary>A null mode is the full view.</summary>
    public static LiveQualityLine Of(LiveQualityFigures? f, PhoneUiMode? mode)
    {
        // Problem goes through the shown level, so the unstable flag and the level chip always
        // agree on the same score.
        bool Problem(LiveQualityFigures x) =>
            PhoneLiveAssistQualityLevels.Problem(PhoneLiveAssistModel.Level(x.Score));

        // ProblemOnly shows only a problem: no figures yet and a healthy score both hide the line
        // entirely, never Measuring.
        if (mode == PhoneUiMode.ProblemOnly)
            return f is { } problem && Problem(problem)
                ? new LiveQualityLine(true, Unstable: true)
                : new LiveQualityLine(false); // No chip at all.
        // Full view with no figures yet shows the measuring state rather than a zero score.
        if (f is null) return new LiveQualityLine(true, Measuring: true);
        return new LiveQualityLine(
            true,
            Score: PhoneLiveAssistModel.Shown(f.Score),
            Level: PhoneLiveAssistModel.Level(f.Score),
            Unstable: Problem(f));
    }
}
