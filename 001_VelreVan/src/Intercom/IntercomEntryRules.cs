/*
 * Turns an intercom entry input into a single card view: a state, label text, tap action, optional
 * target id and QR visibility. State checks availability first and, when unavailable, yields an
 * off card, an issue card or a hidden card. Otherwise it prefers active talks, then an answering
 * pair chosen by PairOf, and finally a hint card. IssueKey supplies the text key for each issue
 * reason.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Intercom;

/// Watch entry card readiness.
/// Decision logic only; JSON/GUI/i18n stay in the host layers.
public static class IntercomEntryRules
{
    public static string? IssueKey(string reason) => reason switch
    {
        "no_balance"       => "ctrWhyNoBalance",
        "cap_reached"      => "ctrWhyCapReached",
        "location"         => "ctrIcWhyRegion",
        "gate_unavailable" => "ctrUnavailable",
        _                  => null,
    };

    /// Pick the answering pair: the last used device, else
    /// any online pair, else the first (it shows offline).
    public static IntercomEntryPair? PairOf(IReadOnlyList<IntercomEntryPair> pairs, string? lastDeviceId)
    {
        if (pairs.Count == 0) return null;
        // A lastDeviceId that matches no pair falls through to the online search; a pair whose
        // Online is null does not count as online there.
        return (!string.IsNullOrEmpty(lastDeviceId)
                ? pairs.FirstOrDefault(p => p.DeviceId == lastDeviceId)
                : null)
               ?? pairs.FirstOrDefault(p => p.Online == true)
               ?? pairs[0];
    }

    public static IntercomEntryView State(IntercomEntryInput i)
    {
        // The QR mode is worked out here but only used by available cards; every unavailable
        // branch forces it to Hidden.
        IntercomEntryQr qr = !i.HasGuest ? IntercomEntryQr.Hidden : (i.GuestAvailable ? IntercomEntryQr.On : IntercomEntryQr.Dimmed);
        if (!i.Available)
        {
            // An empty reason becomes null so that empty and missing reasons both take the off
            // branch below.
            string? reason = string.IsNullOrEmpty(i.Reason) ? null : i.Reason;
            if (reason == null || reason == "intercom_off" || reason == "cloud")
            {
                return !i.Enable
                    ? IntercomEntryView.Hidden
                    : new IntercomEntryView(IntercomEntryState.Off,
                        new IcText("ctrIsEntryOff"),
                        IntercomEntryTap.Enable, null, IntercomEntryQr.Hidden);
            }
            // Reasons with no key, such as an unrecognised string, hide the card instead of
            // showing an issue.
            string? issueKey = IssueKey(reason);
            return issueKey == null
                ? IntercomEntryView.Hidden
                : new IntercomEntryView(IntercomEntryState.Issue, new IcText(issueKey),
                    IntercomEntryTap.Issue, reason, IntercomEntryQr.Hidden);
        }

        // One talk gets a named label and opens by its TalkId; several get only a count and carry
        // no target id.
        if (i.Talks.Count == 1)
            return new IntercomEntryView(IntercomEntryState.Talk,
                new IcText("ctrIsEntryTalk", "name", i.Talks[0].Name), IntercomEntryTap.OpenTalk,
                i.Talks[0].TalkId, qr);
        if (i.Talks.Count > 1)
            return new IntercomEntryView(IntercomEntryState.Talk,
                new IcText("ctrIsEntryTalks", "n", i.Talks.Count), IntercomEntryTap.OpenTalks, null, qr);

        IntercomEntryPair? p = PairOf(i.Pairs, i.LastDeviceId);
        if (p != null)
        {
            IcText lbl = p.Guest
                ? new IcText("ctrIcGuestLabel")
                : new IcText("ctrIsEntryStand", "device", IcText.DeviceTitle(p.DeviceId, p.Label));
            // Only an explicit false wraps the label as offline; a null Online leaves it plain.
            if (p.Online == false)
                lbl = lbl with { WrapKey = "ctrIsEntryOffline" };
            return new IntercomEntryView(IntercomEntryState.Pair, lbl,
                IntercomEntryTap.OpenPair, p.DeviceId, qr);
        }
        return new IntercomEntryView(IntercomEntryState.None,
            new IcText("ctrIsEntryHint"), IntercomEntryTap.OpenHub, null, qr);
    }
}
