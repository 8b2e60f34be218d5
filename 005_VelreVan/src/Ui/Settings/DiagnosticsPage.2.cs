/*
 * Shows account and technical diagnostic lines plus a support button. It re-renders whenever the
 * engine reports a change while the page is attached. The same report lines feed both the support
 * button and the Share header action, which copies them to the clipboard.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Strings;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Settings;

/// «Диагностика». Кнопка «Поделиться» — в действиях заголовка.
public sealed class DiagnosticsPage : PhonePage
{
    public DiagnosticsPage(PhoneShell shell) : base(shell, PhoneScreen.Diagnostics, "diagnostics_screen") { }

    /// <summary>
    /// Only the "share" header action gets a handler; any other action gets null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a) => a.Action == "share" ? Share : null;

    protected override void Attach()
    {
        if (Host.Engine is { } e) e.Changed += OnChanged;
    }

    protected override void Detach()
    {
        if (Host.Engine is { } e) e.Changed -= OnChanged;
    }

    /// <summary>
    /// Render is queued on the page's dispatcher, so it runs on the UI thread whichever thread
    /// raises Changed.
    /// </summary>
    void OnChanged() => Dispatcher.BeginInvoke(Render);

    protected override void Render()
    {
        Body.Children.Clear();
        foreach (var it in PhoneScreens.Blocks(Screen))
            if (it.TestId == "diag_account") Body.Children.Add(Account());
        // The support button is added on every render, independent of the spec's block list.
        Body.Children.Add(new SupportButton(Shell, "call-help", ReportLines, false));
    }

    UIElement Account()
    {
        var account = Host.Connector.Account;
        return Kit.Section(account is null ? PhoneStrings.AppNotSignedIn : string.Join(" · ", new[] { account.LocationName, PhoneStrings.InternalNumber(account.Extension) }.Where(s => !string.IsNullOrEmpty(s))), "diag_account",
            [Kit.Caption(Shell.PresenceText()),
            TechLines.Panel(Host).TestId("diag_tech")]);
    }

    IReadOnlyList<string> ReportLines()
    {
        // The report starts with the heading, the app version with OS label and the presence text,
        // followed by the technical lines.
        var lines = new List<string> { PhoneStrings.TechDetails, "VelreVan " + Program.Version + " · " + DeviceReports.OsLabel, Shell.PresenceText() };
        lines.AddRange(TechLines.Lines(Host));
        return lines;
    }

    void Share()
    {
        try
        {
            System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, ReportLines()));
            GarvoraToasts.Show(this, PhoneStrings.WinReportCopied);
        }
        catch (COMException ex)
        {
            Host.Log.Warn("diag", "буфер обмена занят: " + ex.Message);
        }
    }
}
