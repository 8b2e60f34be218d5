/*
 * Renders the diagnostics screen: an account section when the screen's block list contains
 * "diag_account", followed by a support button that receives the report lines. Those lines are the
 * technical-details title, the version with the OS label, the presence text and then the host's
 * technical lines. The header share action copies the same lines to the clipboard. Between Attach
 * and Detach the page re-renders through the dispatcher whenever the engine raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.Core.Support;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace VelreVan.Ui.Settings;

/// <summary>«Техническая информация»: учётная запись, состояние и отчет о проблеме.</summary>
public sealed class DiagnosticsPage : PhonePage
{
    public DiagnosticsPage(PhoneShell shell) : base(shell, PhoneScreen.Diagnostics, "diagnostics_screen") { }

    /// <summary>
    /// Only the "share" header action is handled; any other action gets null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a) => a.Action == "share" ? Share : null;

    /// <summary>
    /// With no engine nothing is subscribed, and Detach likewise skips the unsubscribe.
    /// </summary>
    protected override void Attach() { if (Host.Engine is { } e) e.Changed += OnChanged; }
    protected override void Detach() { if (Host.Engine is { } e) e.Changed -= OnChanged; }
    void OnChanged() => Dispatcher.BeginInvoke(Render);

    protected override void Render()
    {
        Body.Children.Clear();
        foreach (PhoneScreenItem b in PhoneScreens.Blocks(Screen))
            if (b.TestId == "diag_account") Body.Children.Add(Account());
        // The support button is added on every render, whatever the block list contains.
        Body.Children.Add(new SupportButton(Shell, "call-help", ReportLines, false));
    }

    UIElement Account()
    {
        VelreVan.Device.PhoneDeviceAccount? self = Host.Connector.Account;
        // The section title is the location and internal number joined by " · " without empty
        // parts, or the not-signed-in text when there is no account.
        return Kit.Section(
            self == null ? PhoneStrings.AppNotSignedIn
                : string.Join(" · ", new[] { self.LocationName, PhoneStrings.InternalNumber(self.Extension) }
                    .Where(s => !string.IsNullOrEmpty(s))),
            "diag_account",
            Kit.Caption(Shell.PresenceText()),
            TechLines.Panel(Host).TestId("diag_tech"));
    }

    IReadOnlyList<string> ReportLines() =>
        [PhoneStrings.TechDetails, "VelreVan " + Program.Version + " · " + DeviceReports.OsLabel, Shell.PresenceText(), .. TechLines.Lines(Host)];

    void Share()
    {
        // If clipboard access fails with a COMException, the message is logged and no toast is
        // shown.
        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, ReportLines()));
            GarvoraToasts.Show(this, PhoneStrings.WinReportCopied);
        }
        catch (COMException ex)
        {
            Host.Log.Warn("diag", "буфер обмена занят: " + ex.Message);
        }
    }
}
