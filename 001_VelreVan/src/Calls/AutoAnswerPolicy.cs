/*
 * Maps auto-answer settings and an optional PBX request to a decision holding delay, speaker and
 * mute flags, or to null when the call is not answered automatically.
 */
using Garvora.Voip;

namespace VelreVan.Calls;

public sealed record AutoAnswerDecision(int DelaySec, bool Speaker, bool Mute, string? AnswerHeader = null);

/// <summary>Решение об автоответе по входящему вызову: приказ АТС при включённом <c>Intercom</c>, иначе режим All.
/// Чистая функция.</summary>
public static class AutoAnswerPolicy
{
    public const int MaxDelaySec = 10;
    public const string AnswerHeader = "X-Garvora-Answer";
    public const string AnswerHeaderAuto = "auto";

    public static AutoAnswerDecision? Decide(AutoAnswerSettings settings, PbxAutoAnswer? pbx,
        bool monitor, bool otherCall)
    {
        // A monitor or other-call flag vetoes any answer, a PBX request included.
        if (monitor || otherCall) return null;
        if (pbx is not null && settings.Intercom)
            return new AutoAnswerDecision(int.Clamp(pbx.DelaySec, 0, MaxDelaySec), true, pbx.IsPage);
        if (settings.Mode == AutoAnswerMode.All)
            return new AutoAnswerDecision(int.Clamp(settings.DelaySec, 0, MaxDelaySec), true, false, AnswerHeaderAuto);
        return null;
    }
}
