using System;
using System.Collections.Generic;
using VelreVan.Calls;
using VelreVan.Diag;
using Garvora.Voip;

namespace VelreVan.Offline;

public sealed record PaStartBanner(
    string? PrimaryId, string? PrimaryText, PaBannerTone Tone,
    IReadOnlyList<(string Id, string Text)> Chips);

/// <summary>
/// The Phone Autonomy start screen. The view is an EXPLANATION of the state, not a picker of the
/// fourth state: the banner orders the top rule's render from UiSemantics.Rules (the same rule as the
/// support status label), the chain is every Secondary rule. The table copy is the lifeline, the UI is decoration.
/// </summary>
public static class PaStartView
{
    /// <summary>UiProfile.mediaEvidenceMs.</summary>
    public const long MediaEvidenceMs = 24 * 60 * 60 * 1000L;

    /// <summary>The banner rules this implementation orders (chain + the two rules of degradation designator).
    /// Any other primary rule yields no banner.</summary>
    private static readonly HashSet<string> OwnPrimaries = new(StringComparer.Ordinal)
    { "cloudDownPhoneWorks", "checkingAudio", "audioFailed", "grantExpired" };

    /// <summary>The banner axes from the phone's own figures.</summary>
    public static PaAxes Axes(PhoneLineState? line, (MediaPath, long)? lastMedia, DateTimeOffset? turnExpiresAt, PaCloudState cloud, PaClientGrant grant, long nowMs)
    {
        // A null line and any unregistered line that has not failed, been revoked or hit a pin
        // mismatch both count as still connecting.
        var sip = line == null ? "connecting"
            : line.Registered ? "registered"
            : line.State == SipUaRegistrationState.Failed || line.Revoked || line.PinMismatch ? "failed"
            : "connecting";
        // Evidence counts only when its timestamp is not in the future and no older than 24 h.
        var mediaOk = lastMedia is { } m && nowMs - m.Item2 is >= 0 and <= MediaEvidenceMs;
        var viaRelay = lastMedia is { } mm && TransportReport.AudioViaRelay(mm.Item1, mm.Item2, nowMs);
        // No TURN expiry means TURN is treated as usable.
        var turnUsable = turnExpiresAt is { } te ? te.ToUnixTimeMilliseconds() > nowMs : true;
        // `push` is not observed here; `media` is proxied by the last media evidence: verified audio gives ok, otherwise unknown (not failed).
        return new PaAxes(
            sip,
            PaAutonomy.MediaAxis(sip == "registered", mediaOk, viaRelay, turnUsable),
            PaAutonomy.CloudAxis(cloud), "legacy", "notApplicable", grant.Axis, "foreground");
    }

    /// <summary>
    /// Tone is meaningful only when PrimaryId is set; with no shown banner it still reads Error.
    /// </summary>
    public static PaStartBanner Banner(PaAxes axes, PaClientGrant grant, long nowMs, string? lang)
    {
        var view = PaAutonomy.Evaluate(axes);
        // A primary outside OwnPrimaries is dropped, giving no banner text.
        var shown = view.Primary is { } p && OwnPrimaries.Contains(p) ? p : null;
        var tone = shown switch
        {
            "cloudDownPhoneWorks" => PaBannerTone.Info,
            "checkingAudio" => PaBannerTone.Waiting,
            _ => PaBannerTone.Error,
        };
        var chips = new List<(string Id, string Text)>();
        foreach (var id in view.Secondary)
        {
            // Copy is resolved per rule id through CopyKeyOf, since ids and copy keys differ
            // (dataFromCache uses paDataAge).
            var text = PaCopy.Get(PaAutonomy.CopyKeyOf(id), lang);
            if (id == "offlineRemaining")
            {
                // Without a data deadline the remaining-time chip is skipped entirely.
                if (grant.Deadlines?.Data is not { } dl) continue;
                text = text.Replace("{time}", PaCopy.Duration(TimeSpan.FromMilliseconds(dl - nowMs), lang));
            }
            // A chip with a placeholder still unfilled, such as {age}, is left out instead of
            // showing raw braces.
            if (!text.Contains('{')) chips.Add((id, text));
        }
        // PrimaryText is null exactly when no owned primary is shown.
        return new PaStartBanner(shown, shown is null ? null : PaCopy.Get(PaAutonomy.CopyKeyOf(shown), lang), tone, chips);
    }
}
