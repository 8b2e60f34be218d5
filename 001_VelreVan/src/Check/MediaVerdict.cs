// Interpretation of the call quality for the third check step.
// Inputs are two MediaStats snapshots and the seconds between them.
//
// Verdict rules:
//   received < 1 kbps, sent >= 1 kbps   -> FAIL: one-way, nothing heard
//   sent < 1 kbps, received >= 1 kbps   -> FAIL: one-way, nothing sent
//   both < 1 kbps                       -> WARN: media not established
//   otherwise, loss in or out > LossWarnPct -> WARN
//   otherwise                           -> OK
// A missing remote loss figure counts as 0%.
using System.Globalization;
using VelreVan.Check;
using VelreVan.UiModel;
using Garvora.Voip;
using static VelreVan.Check.CheckText;

namespace VelreVan.Check;
public static class MediaVerdict
{
    public const double LossWarnPct = 15.0;

    public static CheckResult Of(MediaStats? first, MediaStats? second,
                                 double seconds)
    {
        // A counter that goes backwards or is missing yields 0 kbps rather than a negative rate.
        // Example: 40,000 more bytes over 4 s is 40,000 * 8 / 1000 / 4 = 80 kbps.
        static double Kbps(long? a, long? b, double sec)
            => a is not null && b is not null && b >= a
                ? (b.Value - a.Value) * 8.0 / 1000.0 / sec
                : 0.0;
        // A non-positive interval would divide by zero or flip the sign of every rate, so it is
        // treated like having no call.
        if (first is null || second is null || seconds <= 0)
        {
            return CheckResult.Skipped(PhoneCheckStep.Media, "no call") with
            {
                Texts = [CheckText.Of("SipChkMediaNoCall")],
                Hint = CheckText.Of("SipChkMediaNoCallHint"),
            };
        }
        var rxKbps = Kbps(first.BytesReceived, second.BytesReceived, seconds);
        var txKbps = Kbps(first.BytesSent, second.BytesSent, seconds);
        // Loss counts come from the second snapshot alone, so they are cumulative for the call
        // rather than for this interval.
        var lost = second.PacketsLost ?? 0;
        var rcvd = second.PacketsReceived ?? 0;
        // Example: 30 lost and 170 received gives 100 * 30 / 200 = 15%, which is not above
        // LossWarnPct; the zero guard covers a call with no packets yet.
        var inLossPct = lost + rcvd > 0 ? 100.0 * lost / (lost + rcvd) : 0.0;
        // The remote figure is a fraction from 0 to 1, so 0.2 becomes 20%.
        var outLossPct = 100.0 * (second.RemoteFractionLost ?? 0);
        var info = CheckText.Of("SipChkMediaInfo",
            ("down", rxKbps.ToString("0.0", CultureInfo.InvariantCulture)),
            ("up", txKbps.ToString("0.0", CultureInfo.InvariantCulture)),
            ("lossIn", Math.Round(inLossPct)),
            ("lossOut", Math.Round(outLossPct)));
        // Which path the media stream took: direct, or via the TURN relay
        // and over which protocol. A relay path is reported, not judged
        // against the quality thresholds below (allocation means "firewall/
        // NAT needed a relay" - an informational fact; media still flows).
        CheckText? path = second.MediaPath is { } p
            ? CheckText.Of("ChkMediaPath", ("path", CheckText.Of(MediaPathKey(p))))
            : null;
        // The real user-experience indicator during a call: audible silence
        // on either direction. Reported as its own verdict rather than as a
        // jitter-style threshold (jitter buffers are normal during a
        // call, not diagnostic). Checked before the loss thresholds because
        // a one-way-silent call has loss ~= 0% (every packet that did
        // arrive was received fine) but is the worst possible UX.
        var (status, detailKey, hintKey) = rxKbps < 1.0 && txKbps >= 1.0
            ? (CheckStatus.Fail, "SipChkMediaOneWayRx", "SipChkMediaOneWayRxHint")
            : txKbps < 1.0 && rxKbps >= 1.0
                ? (CheckStatus.Fail, "SipChkMediaOneWayTx", "SipChkMediaOneWayTxHint")
                : rxKbps < 1.0 && txKbps < 1.0
                ? (CheckStatus.Warn, "SipChkMediaNotEstablished", null)
                : inLossPct > LossWarnPct || outLossPct > LossWarnPct
                    ? (CheckStatus.Warn, "SipChkMediaLoss", "SipChkMediaLossHint")
                    : (CheckStatus.Ok, "SipChkMediaOk", null);
        // The detail text comes first and the path text, when known, follows it.
        var texts = new List<CheckText> { CheckText.Of(detailKey, ("info", info)) };
        if (path is not null)
            texts.Add(path);
        return new CheckResult(PhoneCheckStep.Media, status,
            $"rx {rxKbps:0.0} kbps, tx {txKbps:0.0} kbps, " +
            $"loss {inLossPct:0}/{outLossPct:0}%",
            Array.Empty<string>())
        {
            Texts = texts,
            Hint = hintKey is null ? null : CheckText.Of(hintKey),
        };
    }
    /// <summary>
    /// Any path value not listed maps to the unknown key, so a new enum member still gets a text.
    /// </summary>
    public static string MediaPathKey(MediaPath p) => p switch
    {
        MediaPath.Direct => "MediaPathDirect",
        MediaPath.TurnUdp => "MediaPathTurnUdp",
        MediaPath.TurnTcp => "MediaPathTurnTcp",
        MediaPath.TurnTls => "MediaPathTurnTls",
        _ => "MediaPathUnknown",
    };
}
