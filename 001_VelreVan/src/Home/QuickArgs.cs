/*
 * Reads launch arguments for a quick action: each is trimmed and its prefix matched
 * case-insensitively, and the first known value wins, so an unknown --quick=x before --quick=dial
 * still yields Dial.
 */
namespace VelreVan.Home;

/// <summary>--quick=dial|colleagues|dnd_on|dnd_off|home — the Launcher's quick actions.</summary>
public static class QuickArgs
{
    /// <summary>
    /// ShortcutPlan builds its launch arguments from this prefix.
    /// </summary>
    public const string Prefix = "--quick=";

    /// <summary>null when args has none (or an unknown value).</summary>
    public static QuickKind? Parse(IEnumerable<string> args) => args
        .Select(a => a?.Trim() ?? "")
        .Where(a => a.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        .Select(a => a[Prefix.Length..].ToLowerInvariant() switch
        {
            "dial" => QuickKind.Dial,
            "colleagues" => QuickKind.Colleagues,
            "dnd_on" => QuickKind.DndOn,
            "dnd_off" => QuickKind.DndOff,
            "home" => QuickKind.Home,
            _ => (QuickKind?)null,
        })
        .FirstOrDefault(k => k != null);
}
