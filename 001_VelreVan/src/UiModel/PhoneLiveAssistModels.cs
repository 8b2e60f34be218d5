/*
 * Enumerations for a call's live assist panel: capture state, action and who started it, catch-up,
 * transcript and coach changes, the chip, platforms, quality fields and levels, remembered
 * choices, route, speakers and toggles.
 */
namespace VelreVan.UiModel;

public enum PhoneLiveAssistCapture { Off, Attaching, On, Failed }

public enum PhoneLiveAssistCaptureAction { Attach, Detach, None }

public enum PhoneLiveAssistCaptureBy { Point, Board, Own }

public enum PhoneLiveAssistCatchup { None, Pending, Unavailable }

public enum PhoneLiveAssistChange { TranscriptOn, TranscriptOff, CoachOn, CoachOff }

public enum PhoneLiveAssistChipState { Hidden, Consent, Available }

public enum PhoneLiveAssistPlatform { Android, Ios, Windows, Extension, Web }

public enum PhoneLiveAssistQualityField
{
    Score,
    LossIn,
    LossOut,
    Jitter,
    Rtt,
    Concealed,
    Codec,
    BitrateIn,
    BitrateOut,
    Route,
    Encryption,
}

/// <summary>
/// Three quality levels, from best to worst in declaration order.
/// </summary>
public enum PhoneLiveAssistQualityLevel { Excellent, Good, Poor }

public enum PhoneLiveAssistRemember { None, Device, ViewMode }

/// <summary>
/// A direct route, or TURN over each of UDP, TCP and TLS.
/// </summary>
public enum PhoneLiveAssistRoute { Direct, TurnUdp, TurnTcp, TurnTls, Unknown }

public enum PhoneLiveAssistSpeaker { Operator, Guest }

public enum PhoneLiveAssistToggle { Noise, Transcript, Coach }
