using System;
using VelreVan.UiModel;

namespace VelreVan.Diag;

/// <summary>
/// Deep-link targets for auto-fixable check results.
/// </summary>
public static class CheckFixes
{
    /// <summary>
    /// Maps a problem's action name to a settings deep link; any action not listed gives null, so
    /// callers show no fix link.
    /// </summary>
    public static string? SettingsUri(string action) => action switch
    {
        "app_settings" => "ms-settings:privacy-microphone",
        "notification_settings" => "ms-settings:notifications",
        "network_settings" => "ms-settings:network-status",
        "date_settings" => "ms-settings:dateandtime",
        "dnd_settings" => "ms-settings:quiethours",
        _ => null,
    };

    /// <summary>
    /// A null problem gives null rather than throwing.
    /// </summary>
    public static string? SettingsUri(PhoneCheckProblem? p) => p == null ? null : SettingsUri(p.Action);

    /// <summary>row tag → settings page, for failing rows with no single coded
    /// problem attached</summary>
    public static string? RowUri(string rowTag) => rowTag switch
    {
        "check_internet_result" => SettingsUri("network_settings"),
        "check_mic_result" => SettingsUri("app_settings"),
        _ => null,
    };
}
