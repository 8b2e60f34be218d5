/*
 * Declares the live-assist enums: speaker, capture action and source, catch-up, change events,
 * chip state, platform, and what to remember. It also declares PhoneSwipeSpec, a set of fixed
 * numbers for swipe gestures: sizes in dip, two fractions, an edge width, an angle limit, an undo
 * time and a cap on lamp targets.
 */
namespace VelreVan.UiModel;

public enum PhoneLiveAssistSpeaker { Operator, Guest }

public enum PhoneLiveAssistCaptureAction { Attach, Detach, None }

public enum PhoneLiveAssistCaptureBy { Point, Board, Own }

public enum PhoneLiveAssistCatchup { None, Pending, Unavailable }

public enum PhoneLiveAssistChange { TranscriptOn, TranscriptOff, CoachOn, CoachOff }

public enum PhoneLiveAssistChipState { Hidden, Consent, Available }

public enum PhoneLiveAssistPlatform { Android, Ios, Windows, Extension, Web }

public enum PhoneLiveAssistRemember { None, Device, ViewMode }

public static class PhoneSwipeSpec
{
    public const int RevealDip = 56;
    /// <summary>Действия в кармане — 72dp.</summary>
    public const int ActionWidthDip = 72;
    public const double FullFraction = 0.6;
    public const int EdgeDip = 24;
    /// <summary>Не больше 30° от своей оси: иначе горизонталь ждёт.</summary>
    public const int MaxAngleDeg = 30;
    public const int UndoSec = 5;
    public const double PillFraction = 0.7;
    public const int LampsMaxTargets = 60;
}
