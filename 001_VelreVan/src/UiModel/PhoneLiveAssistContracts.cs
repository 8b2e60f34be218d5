using System.Collections.Immutable;

namespace VelreVan.UiModel;

/// <summary>Platform/entitlement snapshot folded into the chips.</summary>
public sealed record PhoneLiveAssistChipInput(PhoneLiveAssistPlatform Platform, bool VoiceFxAvailable,
    bool VoiceFxUserChoice, bool CoachRight, bool CallAssist, bool LawAllowed, bool Consent);

/// <summary>The three chip display states, a pure function of the engine, the consent and the entitlements.</summary>
public sealed record PhoneLiveAssistChips(PhoneLiveAssistChipState Noise, PhoneLiveAssistChipState Transcript,
    PhoneLiveAssistChipState Coach)
{
    /// <summary>Pure: one channel's state.</summary>
    public PhoneLiveAssistChipState Of(PhoneLiveAssistToggle t) => t switch
    {
        PhoneLiveAssistToggle.Noise => Noise,
        PhoneLiveAssistToggle.Transcript => Transcript,
        _ => Coach,
    };
}

/// <summary>Wire strings of a <see cref="PhoneLiveAssistCaptureBy"/>.</summary>
public static class PhoneLiveAssistCaptureBys
{
    /// <summary>The wire id for a capture kind.</summary>
    public static string Id(this PhoneLiveAssistCaptureBy v) => v switch
    {
        PhoneLiveAssistCaptureBy.Point => "point",
        PhoneLiveAssistCaptureBy.Board => "board",
        PhoneLiveAssistCaptureBy.Own => "own",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>The wire <c>attachedBy</c> value: <c>""</c> for <see cref="PhoneLiveAssistCaptureBy.Point"/>, the capture kind's own id otherwise.</summary>
    public static string AttachedBy(this PhoneLiveAssistCaptureBy v) => v switch
    {
        PhoneLiveAssistCaptureBy.Point => "",
        PhoneLiveAssistCaptureBy.Board => "board",
        PhoneLiveAssistCaptureBy.Own => "own",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Decodes a wire <c>attachedBy</c> back to the kind it names. A missing or empty <paramref name="attachedBy"/> decodes to <see cref="PhoneLiveAssistCaptureBy.Point"/>; an unknown value falls back to <see cref="PhoneLiveAssistCaptureBy.Board"/>.</summary>
    public static PhoneLiveAssistCaptureBy OfWire(string? attachedBy) => string.IsNullOrEmpty(attachedBy)
        ? PhoneLiveAssistCaptureBy.Point
        : Enum.GetValues<PhoneLiveAssistCaptureBy>().Cast<PhoneLiveAssistCaptureBy?>()
            .FirstOrDefault(b => b!.Value.AttachedBy() == attachedBy) ?? PhoneLiveAssistCaptureBy.Board;
}
