/*
 * Swipe gesture limits: distances in dip, width fractions, a maximum angle, an undo window in
 * seconds and a target cap.
 */
namespace VelreVan.UiModel;

/// Sizes and limits of the swipe gestures.
public static class PhoneSwipeSpec
{
    public const int RevealDip = 56;
    public const int ActionWidthDip = 72;
    public const double FullFraction = 0.6;
    public const int EdgeDip = 24;
    public const int MaxAngleDeg = 30;
    public const int UndoSec = 5;
    public const double PillFraction = 0.7;
    public const int LampsMaxTargets = 60;
}
