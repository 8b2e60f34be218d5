using System.Globalization;
using VelreVan.Api;

namespace VelreVan.Calllog;

// Phone-call transcript timeline. A transcript without timestamps is a plain list of lines;
// one with timed segments is a timeline — tap a timestamp to seek, the active line follows
// the position.
public static class TranscriptTimeline
{
    /// <summary><c>M:SS</c>, or <c>H:MM:SS</c> from an hour up.</summary>
    public static string Clock(double? sec)
    {
        // Negative, NaN, infinite and null inputs all format as 0:00; fractions are floored, so
        // 59.9 shows 0:59.
        var whole = sec is { } v && double.IsFinite(v) && v > 0 ? (long)Math.Floor(v) : 0L;
        var m = whole / 3600;
        var mm = (whole % 3600) / 60;
        var s = (whole % 60).ToString("00", CultureInfo.InvariantCulture);
        // 3725 seconds gives 1:02:05; 125 gives 2:05 with no hour field.
        return m > 0 ? $"{m}:{mm:00}:{s}" : $"{mm}:{s}";
    }

    private static bool Ok(double n) => double.IsFinite(n) && n >= 0;

    /// <summary>Whether a transcript deserves the timeline instead of the plain list.</summary>
    public static bool Timed(IReadOnlyList<PhoneTextSegment>? segments)
    {
        if (segments is null || segments.Count == 0)
            return false;
        var has = false;
        foreach (var s in segments)
        {
            // One segment with a negative or non-finite bound turns the whole transcript back into
            // a plain list.
            if (!Ok(s.Start) || !Ok(s.End))
                return false;
            // All-zero timestamps do not make a timeline; at least one segment must end after
            // zero.
            if (s.End > 0)
                has = true;
        }
        return has;
    }

    /// <summary>
    /// The line that contains the position, <c>-1</c> before the first line and past the
    /// end — the line that began last wins where two claim the instant.
    /// </summary>
    public static int ActiveIndex(IReadOnlyList<PhoneTextSegment> segments, double? sec)
    {
        if (sec is not { } t || !double.IsFinite(t))
            return -1;
        var best = -1;
        var end = 0.0;
        for (var i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            // The end is the latest End of any segment, not of the last one, so unsorted segments
            // still bound the timeline.
            if (s.End > end)
                end = s.End;
            // The >= keeps the later index among lines with equal starts, so the last line that
            // began wins.
            if (s.Start <= t && (best < 0 || s.Start >= segments[best].Start))
                best = i;
        }
        // A position in a gap between lines stays on the earlier line; only past the overall end
        // does it return -1.
        return best >= 0 && t < end ? best : -1;
    }

    /// <summary>Milliseconds to seek for a line (player API is milliseconds).</summary>
    public static long SeekMs(PhoneTextSegment s) => Ok(s.Start) ? (long)Math.Round(s.Start * 1000) : 0L;
}
