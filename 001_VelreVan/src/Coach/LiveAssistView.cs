using VelreVan.Api;
using VelreVan.UiModel;

namespace VelreVan.Coach;

/// <summary>
/// The live-assist panel state for the on-call screen.
/// </summary>
public sealed record LiveAssistView
{
    /// <summary>Per-chip states.</summary>
    public PhoneLiveAssistChips Chips { get; init; } =
        new(PhoneLiveAssistChipState.Hidden, PhoneLiveAssistChipState.Hidden, PhoneLiveAssistChipState.Hidden);

    /// <summary>Transcript toggle.</summary>
    public bool TranscriptOn { get; init; }

    /// <summary>Coach toggle.</summary>
    public bool CoachOn { get; init; }

    /// <summary>Capture state, source and catch-up.</summary>
    public LiveCaptureView Capture { get; init; } = new(PhoneLiveAssistCapture.Off);

    /// <summary>Status key for the status line.</summary>
    public string StatusKey { get; init; } = Wording.StatusChecking;

    /// <summary>True when the transcript chip is available and toggled on.</summary>
    public bool TranscriptShown =>
        Chips.Transcript is PhoneLiveAssistChipState.Available && TranscriptOn;

    /// <summary>
    /// Whether the coach shows: always while hidden, never while consent is pending,
    /// otherwise as toggled.
    /// </summary>
    public bool CoachShown => Chips.Coach switch
    {
        PhoneLiveAssistChipState.Hidden => true,
        PhoneLiveAssistChipState.Consent => false,
        _ => CoachOn,
    };

    /// <summary>True when at least one chip is not hidden.</summary>
    public bool AnyChip =>
        Chips.Noise != PhoneLiveAssistChipState.Hidden
        || Chips.Transcript != PhoneLiveAssistChipState.Hidden
        || Chips.Coach != PhoneLiveAssistChipState.Hidden;
}
