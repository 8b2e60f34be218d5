/*
 * Enums for UI settings: user role, display modes, conditions for showing an item, presets,
 * control types, platform, scale steps P100 to P200, size and theme.
 */
namespace VelreVan.UiModel;

public enum PhoneUiRole { SharedDevice, Staff, Operator, Owner, Unknown }

public enum PhoneUiMode
{
    Menu, Button, Brief, BriefExpandable, OneExpanded, ProblemOnly, BriefScore, RingMine, RingAll
}

public enum PhoneUiCondition { None, OnProblem, WhenApplicable, WhenSupported, WhenPresent, WhenActiveCall, WhenContext }

public enum PhoneUiPreset { Simple, Normal, All }

public enum PhoneUiControl { Fixed, Toggle, Mode }

public enum PhoneUiPlatform { Android, Ios, Windows }

public enum PhoneUiScale { P100, P115, P130, P150, P175, P200 }

public enum PhoneUiSize { Normal, Larger }

public enum PhoneUiTheme { System, Light, Dark }

