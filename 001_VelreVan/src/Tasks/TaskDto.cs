/*
 * Holds small records for a task's target, line and working hours, plus TaskWhen, a closed set of
 * timing choices. Each timing choice writes itself as a "kind:value" string key, and Parse maps
 * that key back to the choice.
 */
using VelreVan.Api;

namespace VelreVan.Tasks;

public sealed record TaskTarget(string Extension, string Name);

public sealed record TaskLine(string LineId, string Label);

public abstract record TaskWhen
{
    public abstract string Key { get; }
    /// <summary>
    /// Colons become underscores here, so "in:15" gives "in_15".
    /// </summary>
    public string IdTail => Key.Replace(':', '_');

    public static readonly TaskWhen Now = new NowWhen();

    public sealed record NowWhen : TaskWhen
    {
        public override string Key => "now";
    }

    public sealed record InMinutes(int Minutes) : TaskWhen
    {
        public override string Key => $"in:{Minutes}";
    }

    public sealed record TodayAt(int Hour) : TaskWhen
    {
        public override string Key => $"today:{Hour}";
    }

    public sealed record TomorrowAt(int Hour) : TaskWhen
    {
        public override string Key => $"tomorrow:{Hour}";
    }

    public sealed record At(long Ms) : TaskWhen
    {
        public override string Key => $"at:{Ms}";
    }

    /// <summary>
    /// Parse splits only at the first colon. A null key, an unknown prefix, or a missing or
    /// non-numeric value all fall back to Now. For example, "today:x" gives Now, while "at:1700"
    /// gives At(1700).
    /// </summary>
    public static TaskWhen Parse(string key)
    {
        var parts = key?.Split(':', 2);
        if (parts is null || parts.Length == 0) return Now;
        var rest = parts.Length > 1 ? parts[1] : null;
        return parts[0] switch
        {
            "in" when int.TryParse(rest, out var m) => new InMinutes(m),
            "today" when int.TryParse(rest, out var h) => new TodayAt(h),
            "tomorrow" when int.TryParse(rest, out var h) => new TomorrowAt(h),
            "at" when long.TryParse(rest, out var ms) => new At(ms),
            _ => Now
        };
    }
}

public sealed record TaskWorkDay(int OpenHour, int CloseHour)
{
    /// <summary>
    /// The default working day runs from hour 10 to hour 21.
    /// </summary>
    public static readonly TaskWorkDay Default = new(10, 21);
}
