using Garvora.Voip;

namespace VelreVan.Home;

/// <summary>Decides the presence route: local PBX only when the line is a
/// connected PA line with the feature; while the line is still probing, wait;
/// otherwise cloud.</summary>
public static class PresencePath
{
    /// <summary>
    /// Wait means the line has not settled yet; presence should neither go to the PBX nor fall back
    /// to the cloud.
    /// </summary>
    public enum Route { Pbx, Wait, Cloud }

    /// <summary>Cloud poll cadence: 1 s ×2, 2 s ×2, 3 s, 5 s ×2, 10 s ×2,
    /// then 20 s.</summary>
    public static readonly IReadOnlyList<int> CloudPollMs =
        [1000, 1000, 2000, 2000, 3000, 5000, 5000, 10000, 10000, 20000];

    /// <summary>Fact-poll cadence: 1.5 s ×2, 2 s ×2, 3 s ×2, 5 s ×2,
    /// 10 s ×2, 20 s ×2.</summary>
    public static readonly IReadOnlyList<int> FactPollMs =
        [1500, 1500, 2000, 2000, 3000, 3000, 5000, 5000, 10000, 10000, 20000, 20000];

    /// <summary>Past the array end the last stride holds.</summary>
    public static int FactPollDelayMs(int n) => FactPollMs[Math.Clamp(n, 0, FactPollMs.Count - 1)];

    public const string Feature = "pa-self-v1";
    /// <summary>Gate timing: the target and the warmup budget, in ms.</summary>
    public const long TargetMs = 1000;
    public const long WarmupMs = 1500;

    /// <summary>The line is still undecided: connected and probing, or
    /// disconnected on a PA line that keeps a registrar ⇒ the Wait route.</summary>
    public static bool Warming(PaCapabilities c) =>
        c.Connected
            ? c.State is PaCapabilities.Kind.Unknown or PaCapabilities.Kind.Probing
            : c.State == PaCapabilities.Kind.Pa && c.Registrar is not null;

    /// <summary>
    /// Checks run in order: no line, then the full PBX gate (PA, connected and the feature), then
    /// wait or cloud. A disconnected line always reports "not_connected", even on the Wait route. A
    /// cloud line appends its own reason, as in "legacy:" plus that reason.
    /// </summary>
    public static (Route Route, string Reason) Of(PaCapabilities? c) =>
        c is null ? (Route.Cloud, "no_line") :
        c is { State: PaCapabilities.Kind.Pa, Connected: true } && c.Features.Contains(Feature) ? (Route.Pbx, "pa") :
        (Warming(c) ? Route.Wait : Route.Cloud,
            c.Connected ? (c.State switch
            {
                PaCapabilities.Kind.Legacy => "legacy" + (c.Reason is { } r ? ":" + r : ""),
                PaCapabilities.Kind.Pa => "no_feature",
                _ => "probing",
            }) : "not_connected");

    /// <summary>The cloud answered a presence request with PA while the
    /// connected line does not yet pass the local gate ⇒ send a Hello
    /// refresh. Pure: the caller supplies the answer source.</summary>
    public static bool ShouldRefreshHello(PaCapabilities? c, bool cloudAnsweredWithPa) =>
        c?.Connected == true && cloudAnsweredWithPa &&
        (c.State != PaCapabilities.Kind.Pa || !c.Features.Contains(Feature));
}
