namespace VelreVan.Intercom;

/// <summary>The pure breakpoint→parameters table for the public screen. Pure, no I/O or time; constants are named
/// here once so code and tests share them.</summary>
public static class KioskLayout
{
    /// <summary>Medium band floor. Below this is Compact.</summary>
    public const double MediumMin = 600;

    /// <summary>Wide floor.</summary>
    public const double WideMin = 840;

    /// <summary>Menu/detail pane width cap so the staff stand isn't stretched across a desktop.</summary>
    public const double StaffMaxWidth = 600;

    /// <summary>Same cap, Medium.</summary>
    public const double MediumMaxWidth = 720;

    /// <summary>Compact's feed size.</summary>
    public const double CompactFeed = 28;

    /// <summary>
    /// Medium and Wide use the smaller edge divided by 22. An edge of 660 gives 30, and any edge
    /// from 792 up caps at 36. At the 24 floor, SourceSize rounds 14.4 to 14 and then lifts it to
    /// 16.
    /// </summary>
    public const double FeedMin = 24, FeedMax = 36;

    /// <summary>The talk control scales with the window's smaller edge, 0.3 of it, clamped.</summary>
    public const double TalkFrac = 0.3, TalkMin = 112, TalkMax = 200;

    /// <summary>The QR scales with the window's smaller edge, 0.4 of it, clamped.</summary>
    public const double QrFrac = 0.4, QrMin = 240, QrMax = 480;

    /// <summary>A column whose shortest edge is under this drops its QUICK lane.</summary>
    public const double QuickMinHeight = 72;

    /// <summary>Minimum width of the right-hand talk column.</summary>
    public const double RightColumnMin = 320;

    /// <summary>Quick tile count in the Compact posture.</summary>
    public const int QuickCompact = 6;

    /// <summary>Quick tile count in every larger posture.</summary>
    public const int QuickWide = 8;

    /// <summary>The recent-source row size, a fixed ratio of <see cref="FeedSize(double, double)"/>, never under 16.</summary>
    public static double SourceSize(double feed) => Math.Max(16, Math.Round(feed * 0.6));

    /// <summary>Quick tile count: Compact keeps <see cref="QuickCompact"/>, every larger posture gets <see cref="QuickWide"/>.</summary>
    public static int QuickCount(KioskLayoutKind k) => k == KioskLayoutKind.Compact ? QuickCompact : QuickWide;

    /// <summary>4 columns in the Medium posture, 2 otherwise.</summary>
    public static int QuickColumns(KioskLayoutKind k) => k == KioskLayoutKind.Medium ? 4 : 2;

    /// <summary>The window's posture: Wide at <see cref="WideMin"/> or for a landscape window whose smaller edge
    /// reaches <see cref="MediumMin"/>; otherwise Medium from <see cref="MediumMin"/> up, Compact below.</summary>
    public static KioskLayoutKind Of(double width, double height)
    {
        // Width from 840 is always Wide, even at 900×300, where the feed clamps up to 24. A
        // 700×650 landscape window is Wide because its smaller edge reaches 600, while 700×900
        // portrait is Medium.
        if (width >= WideMin || (width > height && Math.Min(width, height) >= MediumMin)) { return KioskLayoutKind.Wide; }
        // 500×900 is Compact. Posture is decided by width alone here, whatever the height.
        return width >= MediumMin ? KioskLayoutKind.Medium : KioskLayoutKind.Compact;
    }

    /// <summary>The feed's size at a posture: Compact uses <see cref="CompactFeed"/>, larger postures scale with the
    /// smaller edge within <see cref="FeedMin"/>..<see cref="FeedMax"/>.</summary>
    public static double FeedSize(double width, double height) => Of(width, height) switch
    {
        KioskLayoutKind.Compact => CompactFeed,
        _ => Math.Clamp(Math.Min(width, height) / 22, FeedMin, FeedMax),
    };

    /// <summary>The talk control's size at a posture — see <see cref="TalkFrac"/>'s comment.</summary>
    public static double TalkSize(double width, double height) =>
        Math.Clamp(TalkFrac * Math.Min(width, height), TalkMin, TalkMax);

    /// <summary>The QR's size at a posture — see <see cref="QrFrac"/>'s comment.</summary>
    public static double QrSize(double width, double height) =>
        Math.Clamp(QrFrac * Math.Min(width, height), QrMin, QrMax);
}
