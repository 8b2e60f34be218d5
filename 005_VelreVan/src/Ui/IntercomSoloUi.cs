using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Strings;
using Garvora.UI.Localization;
using Garvora.UI.Strings;

namespace VelreVan.Ui;

/// <summary>
/// Solo-mode copy and layout helpers.
/// </summary>
internal static class IntercomSoloUi
{
    /// <summary>Control-menu «solo intercom» row: dimmed with a hint when the headset cap is missing.</summary>
    public static UIElement HubCard(PhoneShell shell)
    {
        var solo = shell.Host.Solo;
        bool hasHeadsetCap = solo?.Ui.HardCaps.Headset == true;
        var row = Kit.NavRow(PhoneStrings.CtrIsHubSolo, PhoneStrings.CtrIsHubSoloHint, "icom-hub-solo", () =>
        {
            // Solo is captured when the row is built, so a host set later isn't seen here.
            if (solo == null) return;
            IntercomSoloPage.Open(shell);
        });
        // Dim only when caps are reported; with no solo host or null Caps the row keeps full
        // opacity.
        if (!hasHeadsetCap && solo?.Ui.Caps != null)
        {
            row.Opacity = 0.55;
            AutomationProperties.SetHelpText(row, PhoneStrings.CtrSoNoHeadsetHint);
        }

        return row;
    }

    /// <summary>Resolve a stored language code to one of GarvoraLanguage's canonical codes; falls
    /// back to the current UI language when unset or unrecognized.</summary>
    public static string UiLangOf(string? code)
    {
        string cur = GarvoraLanguage.Current;
        if (string.IsNullOrEmpty(code))
        {
            return cur;
        }

        var langs = GarvoraLanguages.All.Select(l => l.Code).ToList();
        // Exact match wins; otherwise the part before the first '-' is tried, so "pt-BR" resolves
        // to "pt" when only "pt" is listed. Either way the list's own spelling is returned, not
        // the caller's casing.
        return langs.FirstOrDefault(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase))
               ?? langs.FirstOrDefault(
                   c => string.Equals(c, code.Split('-')[0], StringComparison.OrdinalIgnoreCase))
               ?? cur;
    }

    /// <summary>Solo copy in <paramref name="lang"/>; unset or unset-equivalent (unknown code)
    /// falls back to the current UI language, e.g. so a listener with no forced language still
    /// reads in something they can read.</summary>
    public static string In(string key, string? lang) => PhoneStrings.Table.Get(key, UiLangOf(lang));
}
