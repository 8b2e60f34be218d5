using VelreVan.UiModel;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// One reading of the live-leg quality, every indicator present or absent exactly as
/// the stack reported it. Turning the loss into a score is
/// <see cref="PhoneLiveAssistModel.Score(double?,double?,double?)"/>'s call; which
/// figures a call surface displays, and where, is the surface's.
/// </summary>
public sealed record LiveQualityFigures(
    double Score,
    PhoneLiveAssistQualityLevel Level,
    double? LossInPct,
    double? LossOutPct,
    double? JitterMs,
    double? RttMs,
    double? ConcealedPct,
    string? Codec,
    double? KbpsIn,
    double? KbpsOut,
    PhoneLiveAssistRoute Route,
    bool Encrypted)
{
    /// <summary>
    /// What <see cref="Encrypted"/> names.
    /// </summary>
    public const string EncryptionMethod = "SRTP";

    /// <summary>
    /// The display form of an indicator: a number, a word, a key for a label, or the
    /// encryption state.
    /// </summary>
    /// <remarks>
    /// A <c>null</c> return is the indicator's absence: an indicator that was not
    /// reported, or whose reading is not a finite number.
    /// </remarks>
    public LiveQualityValue? Value(PhoneLiveAssistQualityField f)
    {
        // This is assigned inside the Codec arm so the property is read once, and that non-null
        // copy becomes the Text value.
        string? codec;
        return f switch
        {
            // The score is passed through PhoneLiveAssistModel.Shown before display.
            PhoneLiveAssistQualityField.Score => new LiveQualityValue.Number(PhoneLiveAssistModel.Shown(Score), 1),

            PhoneLiveAssistQualityField.LossIn => Num(LossInPct, 1),
            PhoneLiveAssistQualityField.LossOut => Num(LossOutPct, 1),
            PhoneLiveAssistQualityField.Jitter => Num(JitterMs, 0),
            PhoneLiveAssistQualityField.Rtt => Num(RttMs, 0),
            PhoneLiveAssistQualityField.Concealed => Num(ConcealedPct, 1),

            PhoneLiveAssistQualityField.Codec => (codec = Codec) is null ? null : new LiveQualityValue.Text(codec),
            PhoneLiveAssistQualityField.BitrateIn => Num(KbpsIn, 0),
            PhoneLiveAssistQualityField.BitrateOut => Num(KbpsOut, 0),

            // A label key, not its words (PhoneLiveAssistRoutes.LabelKey).
            PhoneLiveAssistQualityField.Route => new LiveQualityValue.Key(PhoneLiveAssistRoutes.LabelKey(Route)),
            PhoneLiveAssistQualityField.Encryption => new LiveQualityValue.Encryption(Encrypted),
            _ => null,
        };
    }

    /// <summary>
    /// A stack reading as a value, <c>null</c> when it is absent or not finite.
    /// </summary>
    private static LiveQualityValue? Num(double? v, int decimals)
        => v is { } x && double.IsFinite(x) ? new LiveQualityValue.Number(x, decimals) : null;

    /// <summary>
    /// The figures of a <see cref="CallStatsMeter.Window"/>, scored by
    /// <see cref="PhoneLiveAssistModel.Score(double?,double?,double?)"/>, or
    /// <c>null</c> when there is no window or no effective loss can be drawn from it.
    /// </summary>
    public static LiveQualityFigures? Of(CallStatsMeter.Window? w, MediaStats? s)
    {
        // Without a window there is nothing to score.
        if (w is null)
        {
            return null;
        }

        // Without an effective loss there is no score, so no figures come back at all, even when
        // jitter or round trip were reported.
        if (PhoneLiveAssistModel.EffectiveLoss(w.LossPct, w.TxLossPct, w.ConcealedPct) is not { } loss)
        {
            return null;
        }

        // The score uses the combined effective loss. The separate in and out losses are kept
        // unchanged for display.
        var score = PhoneLiveAssistModel.Score(loss, w.JitterMs, w.RttMs);
        // Codec and route come from the media stats. When those are null, the codec is absent and
        // the route is Unknown, but the window figures are still returned.
        return new LiveQualityFigures(
            score,
            PhoneLiveAssistModel.Level(score),
            w.LossPct,
            w.TxLossPct,
            w.JitterMs,
            w.RttMs,
            w.ConcealedPct,
            CodecName(s?.Codec),
            w.KbpsIn,
            w.KbpsOut,
            RouteOf(s?.MediaPath),
            Encrypted: true);
    }

    /// <summary>
    /// The link carrying the leg, or <see cref="PhoneLiveAssistRoute.Unknown"/> when
    /// none is reported.
    /// </summary>
    public static PhoneLiveAssistRoute RouteOf(MediaPath? p) => p switch
    {
        MediaPath.Direct => PhoneLiveAssistRoute.Direct,
        MediaPath.TurnUdp => PhoneLiveAssistRoute.TurnUdp,
        MediaPath.TurnTcp => PhoneLiveAssistRoute.TurnTcp,
        MediaPath.TurnTls => PhoneLiveAssistRoute.TurnTls,
        _ => PhoneLiveAssistRoute.Unknown,
    };

    /// <summary>
    /// The codec's name from its mime form: what follows the last <c>/</c>, or the
    /// trimmed form itself when nothing follows it; <c>null</c> for an empty form.
    /// </summary>
    public static string? CodecName(string? mime)
    {
        var name = mime?.Trim();
        // A form that is only whitespace trims to empty and counts as no codec.
        if (name is not { Length: > 0 })
        {
            return null;
        }

        // Split always returns at least one element, so taking the last one below cannot go out of
        // range.
        var tag = name.Split(['/']);
        var subtype = tag[^1];
        // A trailing slash leaves an empty last piece, so the whole trimmed form is kept instead.
        // For example, "audio/opus" gives "opus", and "opus" alone gives "opus".
        return subtype is { Length: > 0 } ? subtype : name;
    }
}
