using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.UiModel;

/// <summary>Id vocabulary of <see cref="PhoneUiRole"/> (persisted values).</summary>
public static class PhoneUiRoles
{
    /// <summary>The wire id.</summary>
    public static string Id(this PhoneUiRole v) => v switch
    {
        PhoneUiRole.SharedDevice => "sharedDevice",
        PhoneUiRole.Staff => "staff",
        PhoneUiRole.Operator => "operator",
        PhoneUiRole.Owner => "owner",
        PhoneUiRole.Unknown => "unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Parses a wire id; <c>null</c> for unknown ids.</summary>
    public static PhoneUiRole? Of(string? id) => id switch
    {
        "sharedDevice" => PhoneUiRole.SharedDevice,
        "staff" => PhoneUiRole.Staff,
        "operator" => PhoneUiRole.Operator,
        "owner" => PhoneUiRole.Owner,
        "unknown" => PhoneUiRole.Unknown,
        _ => null,
    };

    /// <summary>Preset the wizard applies for this role.</summary>
    public static PhoneUiPreset Preset(this PhoneUiRole v) => v switch
    {
        PhoneUiRole.SharedDevice => PhoneUiPreset.Simple,
        PhoneUiRole.Staff => PhoneUiPreset.Simple,
        PhoneUiRole.Operator => PhoneUiPreset.Normal,
        PhoneUiRole.Owner => PhoneUiPreset.Normal,
        PhoneUiRole.Unknown => PhoneUiPreset.Simple,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Main tab the wizard starts on for this role.</summary>
    public static PhoneTab StartTab(this PhoneUiRole v) => v switch
    {
        PhoneUiRole.SharedDevice => PhoneTab.Dial,
        PhoneUiRole.Staff => PhoneTab.Home,
        PhoneUiRole.Operator => PhoneTab.Home,
        PhoneUiRole.Owner => PhoneTab.Home,
        PhoneUiRole.Unknown => PhoneTab.Home,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Unknown ids fall back to <see cref="PhoneUiRole.Unknown"/>.</summary>
    public static PhoneUiRole OfOrUnknown(string? id) => Of(id) ?? PhoneUiRole.Unknown;
}

/// <summary>Id vocabulary of <see cref="PhoneUiSize"/> (persisted values).</summary>
public static class PhoneUiSizes
{
    /// <summary>Default value of the preference.</summary>
    public const PhoneUiSize Default = PhoneUiSize.Normal;

    /// <summary>The wire id.</summary>
    public static string Id(this PhoneUiSize v) => v switch
    {
        PhoneUiSize.Normal => "normal",
        PhoneUiSize.Larger => "larger",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Parses a wire id; <c>null</c> for unknown ids.</summary>
    public static PhoneUiSize? Of(string? id) => id switch
    {
        "normal" => PhoneUiSize.Normal,
        "larger" => PhoneUiSize.Larger,
        _ => null,
    };

    /// <summary>i18n key for the UI label.</summary>
    public static string LabelKey(this PhoneUiSize v) => v switch
    {
        PhoneUiSize.Normal => "SizeNormal",
        PhoneUiSize.Larger => "SizeLarger",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}

/// <summary>Id vocabulary of <see cref="PhoneUiTheme"/> (persisted values).</summary>
public static class PhoneUiThemes
{
    /// <summary>Default value of the preference.</summary>
    public const PhoneUiTheme Default = PhoneUiTheme.System;

    /// <summary>The wire id.</summary>
    public static string Id(this PhoneUiTheme v) => v switch
    {
        PhoneUiTheme.System => "system",
        PhoneUiTheme.Light => "light",
        PhoneUiTheme.Dark => "dark",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Parses a wire id; <c>null</c> for unknown ids.</summary>
    public static PhoneUiTheme? Of(string? id) => id switch
    {
        "system" => PhoneUiTheme.System,
        "light" => PhoneUiTheme.Light,
        "dark" => PhoneUiTheme.Dark,
        _ => null,
    };

    /// <summary>i18n key for the UI label.</summary>
    public static string LabelKey(this PhoneUiTheme v) => v switch
    {
        PhoneUiTheme.System => "ThemeSystem",
        PhoneUiTheme.Light => "ThemeLight",
        PhoneUiTheme.Dark => "ThemeDark",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}

/// <summary>Id vocabulary of <see cref="PhoneUiScale"/> (persisted values).</summary>
public static class PhoneUiScales
{
    /// <summary>Default value of the preference.</summary>
    public const PhoneUiScale Default = PhoneUiScale.P100;

    /// <summary>The wire id.</summary>
    public static string Id(this PhoneUiScale v) => v switch
    {
        PhoneUiScale.P100 => "p100",
        PhoneUiScale.P115 => "p115",
        PhoneUiScale.P130 => "p130",
        PhoneUiScale.P150 => "p150",
        PhoneUiScale.P175 => "p175",
        PhoneUiScale.P200 => "p200",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Parses a wire id; <c>null</c> for unknown ids.</summary>
    public static PhoneUiScale? Of(string? id) => id switch
    {
        "p100" => PhoneUiScale.P100,
        "p115" => PhoneUiScale.P115,
        "p130" => PhoneUiScale.P130,
        "p150" => PhoneUiScale.P150,
        "p175" => PhoneUiScale.P175,
        "p200" => PhoneUiScale.P200,
        _ => null,
    };

    /// <summary>The scale as a percentage.</summary>
    public static int Percent(this PhoneUiScale v) => v switch
    {
        PhoneUiScale.P100 => 100,
        PhoneUiScale.P115 => 115,
        PhoneUiScale.P130 => 130,
        PhoneUiScale.P150 => 150,
        PhoneUiScale.P175 => 175,
        PhoneUiScale.P200 => 200,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}

/// <summary>Id vocabulary of <see cref="PhoneUiGroup"/> (persisted values).</summary>
public static class PhoneUiGroups
{
    /// <summary>The wire id.</summary>
    public static string Id(this PhoneUiGroup v) => v switch
    {
        PhoneUiGroup.Home => "home",
        PhoneUiGroup.Dial => "dial",
        PhoneUiGroup.Calls => "calls",
        PhoneUiGroup.Contacts => "contacts",
        PhoneUiGroup.Call => "call",
        PhoneUiGroup.Global => "global",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Parses a wire id; <c>null</c> for unknown ids.</summary>
    public static PhoneUiGroup? Of(string? id) => id switch
    {
        "home" => PhoneUiGroup.Home,
        "dial" => PhoneUiGroup.Dial,
        "calls" => PhoneUiGroup.Calls,
        "contacts" => PhoneUiGroup.Contacts,
        "call" => PhoneUiGroup.Call,
        "global" => PhoneUiGroup.Global,
        _ => null,
    };

    /// <summary>i18n key for the menu label (<c>null</c> = non-preference entry).</summary>
    public static string? LabelKey(this PhoneUiGroup v) => v switch
    {
        PhoneUiGroup.Home => "TabHome",
        PhoneUiGroup.Dial => "TabDial",
        PhoneUiGroup.Calls => "TabCalls",
        PhoneUiGroup.Contacts => "TabContacts",
        PhoneUiGroup.Call => "GroupCall",
        PhoneUiGroup.Global => null,
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}

/// <summary>Id vocabulary of <see cref="PhoneUiMode"/> (persisted values).</summary>
public static class PhoneUiModes
{
    /// <summary>The wire id.</summary>
    public static string Id(this PhoneUiMode v) => v switch
    {
        PhoneUiMode.Menu => "menu",
        PhoneUiMode.Button => "button",
        PhoneUiMode.Brief => "brief",
        PhoneUiMode.BriefExpandable => "briefExpandable",
        PhoneUiMode.OneExpanded => "oneExpanded",
        PhoneUiMode.ProblemOnly => "problemOnly",
        PhoneUiMode.BriefScore => "briefScore",
        PhoneUiMode.RingMine => "ringMine",
        PhoneUiMode.RingAll => "ringAll",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Parses a wire id; <c>null</c> for unknown ids.</summary>
    public static PhoneUiMode? Of(string? id) => id switch
    {
        "menu" => PhoneUiMode.Menu,
        "button" => PhoneUiMode.Button,
        "brief" => PhoneUiMode.Brief,
        "briefExpandable" => PhoneUiMode.BriefExpandable,
        "oneExpanded" => PhoneUiMode.OneExpanded,
        "problemOnly" => PhoneUiMode.ProblemOnly,
        "briefScore" => PhoneUiMode.BriefScore,
        "ringMine" => PhoneUiMode.RingMine,
        "ringAll" => PhoneUiMode.RingAll,
        _ => null,
    };

    /// <summary>i18n key for the mode label.</summary>
    public static string LabelKey(this PhoneUiMode v) => v switch
    {
        PhoneUiMode.Menu => "ModeMenu",
        PhoneUiMode.Button => "ModeButton",
        PhoneUiMode.Brief => "ModeBrief",
        PhoneUiMode.BriefExpandable => "ModeBriefExpandable",
        PhoneUiMode.OneExpanded => "ModeOneExpanded",
        PhoneUiMode.ProblemOnly => "ModeProblemOnly",
        PhoneUiMode.BriefScore => "ModeBriefScore",
        PhoneUiMode.RingMine => "ModeRingMine",
        PhoneUiMode.RingAll => "ModeRingAll",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}

/// <summary>Id vocabulary and visibility model of <see cref="PhoneMode"/>.</summary>
public static class PhoneModes
{
    /// <summary>The wire id.</summary>
    public static string Id(this PhoneMode v) => v switch
    {
        PhoneMode.None => "none",
        PhoneMode.Garvora => "garvora",
        PhoneMode.Sip => "sip",
        PhoneMode.Mixed => "mixed",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>Parses a wire id; <c>null</c> for unknown ids.</summary>
    public static PhoneMode? Of(string? id) => id switch
    {
        "none" => PhoneMode.None,
        "garvora" => PhoneMode.Garvora,
        "sip" => PhoneMode.Sip,
        "mixed" => PhoneMode.Mixed,
        _ => null,
    };

    /// <summary>The concrete modes whose elements are visible in this mode.</summary>
    public static IReadOnlyList<PhoneMode> Shows(this PhoneMode v) => v switch
    {
        PhoneMode.None => new[] { PhoneMode.None },
        PhoneMode.Garvora => new[] { PhoneMode.Garvora },
        PhoneMode.Sip => new[] { PhoneMode.Sip },
        PhoneMode.Mixed => new[] { PhoneMode.Garvora, PhoneMode.Sip },
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    /// <summary>True when the mode shows the element.</summary>
    public static bool ShowsElement(this PhoneMode mode, PhoneUiElement e) =>
        PhoneUiElements.PhoneModes(e).Any(x => mode.Shows().Contains(x));
}

/// <summary>
/// A switchable default: <see cref="On"/> is the enable bit, the payload
/// (<see cref="Limit"/>, <see cref="Mode"/>) is carried either way.
/// </summary>
/// <param name="On">The enable bit.</param>
/// <param name="Limit">Optional limit, carried even when <paramref name="On"/> is false.</param>
/// <param name="Mode">Optional mode, carried even when <paramref name="On"/> is false.</param>
public readonly record struct PhoneUiDefault(bool On, int? Limit = null, PhoneUiMode? Mode = null);
