using VelreVan.Api;
using VelreVan.Diag;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelreVan.Ui;

/// <summary>
/// What the device reports, shown on the device itself:
/// <list type="bullet">
/// <item>when it last reported, or that it never has;</item>
/// <item>whether something is still waiting to go;</item>
/// <item>what the server saw in the last report, local problems first, then the PBX side;</item>
/// <item>the most recent entries of what this device has sent.</item>
/// </list>
/// Nothing is shown while no account is signed in.
/// </summary>
public sealed class DeviceReportSection : ContentControl
{
    /// <summary>The most recent lines of each journal the user sees - a screenful, not history.</summary>
    const int Shown = 10;

    readonly PhoneShell _shell;
    readonly DeviceReporter _reporter;

    public DeviceReportSection(PhoneShell shell)
    {
        _shell = shell;
        _reporter = DeviceReports.For(shell.Host);

        Margin = new Thickness(0, 12, 0, 0);

        // Subscribing on Loaded and unsubscribing on Unloaded keeps the reporter from holding this
        // control alive once it leaves the tree; a reload subscribes again and re-renders.
        Loaded += (_, _) => { _reporter.Changed += OnChanged; Render(); };
        Unloaded += (_, _) => _reporter.Changed -= OnChanged;
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the render is queued onto the dispatcher rather
    /// than run in place.
    /// </summary>
    void OnChanged() => Dispatcher.BeginInvoke(Render);

    void Render()
    {
        // Without an account the whole section is emptied, not just hidden, so nothing from an
        // earlier account stays on screen.
        if (this._shell.Host.Connector.Account == null)
        {
            Content = null;
            return;
        }

        var r = this._reporter;

        var box = new StackPanel();
        box.Children.Add(Kit.Text(PhoneStrings.RptTitle, "Garvora.Text.Section"));

        // Last state.
        var last = r.Queued > 0 && r.LastSentAtMs == null ? PhoneStrings.RptQueued :
            r.LastSentAtMs is { } at ? PhoneStrings.RptSentAt(Time(at)) : PhoneStrings.RptNever;

        box.Children.Add(Kit.Text(last, "Garvora.Text.Body").TestId("report.sent"));

        // Something is still waiting to go after an earlier report.
        if (r.Queued > 0 && r.LastSentAtMs != null)
        {
            var pending = Kit.Caption(PhoneStrings.RptQueued);
            pending.Foreground = Kit.Amber;
            box.Children.Add(pending);
        }

        PbxSees(box, r);

        // The support code, when the server gave one.
        if (r.SupportCode is { } code)
            box.Children.Add(Kit.Caption(PhoneStrings.RptSupportCode(code), top: 4).TestId("report.supportCode"));

        var send = Kit.Button(PhoneStrings.RptSendNow, primary: false, testId: "report.sendNow",
            onClick: () => _ = this._reporter.ReportAsync("check"));
        send.Margin = new Thickness(0, 8, 0, 0);
        box.Children.Add(send);

        // What this device has sent, the most recent entries.
        var remote = new StackPanel();
        remote.Children.Add(Kit.Text(PhoneStrings.RptRemoteTitle, "Garvora.Text.Section"));
        remote.Children.Add(Kit.Caption(PhoneStrings.RptRemoteNote));

        // The empty note appears only when nothing at all has been sent; Take below then adds no
        // rows.
        if (r.Remote.Count == 0)
            remote.Children.Add(
                Kit.Text(PhoneStrings.RptRemoteNone, "Garvora.Text.Body", 4));

        foreach (var entry in r.Remote.Take(Shown))
        {
            var when = Time(entry.AtMs);
            var title = entry.Kind == "log"
                ? PhoneStrings.RptRemoteLog(when) : PhoneStrings.RptRemoteCheck(when);

            var line = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            line.Children.Add(Kit.Text(title, "Garvora.Text.Body"));

            // Any state other than sending or sent, including one added later, shows as failed in
            // amber.
            var (label, tint) = entry.State switch
            {
                RemoteJournal.States.Running => (PhoneStrings.RptRemoteRunning, Kit.Gray),
                RemoteJournal.States.Sent => (PhoneStrings.RptRemoteSent, Kit.Green),
                _ => (PhoneStrings.RptRemoteFailed, Kit.Amber),
            };

            var status = Kit.Caption(label);
            status.Foreground = tint;
            line.Children.Add(status);
            remote.Children.Add(line.TestId("report.remote." + entry.Id));
        }

        // One card around the summary, one around the remote journal.
        var page = new StackPanel();
        page.Children.Add(Kit.Card(box).TestId(PhoneUiElements.Id(PhoneUiElement.GlobalDeviceReport)));
        var remoteCard = Kit.Card(remote);
        remoteCard.Padding = new Thickness(8);
        page.Children.Add(remoteCard.TestId("report.remote"));

        Content = page;
    }

    /// <summary>
    /// What the server saw in the last report - the device's own problems first,
    /// then the PBX side under its own heading.
    /// </summary>
    static void PbxSees(StackPanel box, DeviceReporter r)
    {
        // A null Health means no report has reached the server, so neither problems nor the PBX
        // heading are drawn.
        if (r.Health == null) return;   // before the first report, it sees nothing yet

        // Problems that are not the PBX's come first; the PBX ones follow the heading.
        var pbx = r.Problems.Where(p => p.Source is "pbx" or "both").ToList();
        foreach (var p in r.Problems.Except(pbx)) box.Children.Add(Problem(p));

        box.Children.Add(Kit.Label(PhoneStrings.RptPbxTitle, top: 8));

        // An empty PBX list still gets its heading plus an explicit all-clear line, so "no PBX
        // problems" is distinct from "not checked".
        if (pbx.Count == 0)
        {
            var ok = Kit.Caption(PhoneStrings.RptPbxOk);
            ok.Foreground = Kit.Green;
            box.Children.Add(ok);
            return;
        }

        foreach (var p in pbx) box.Children.Add(Problem(p));
    }

    static UIElement Problem(PhoneReportProblem p)
    {
        // A code not in the catalogue shows raw as its title and gets no fix caption.
        var catalogued = PhoneCheckProblem.Of(p.Code);

        var b = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

        var title = Kit.Text(catalogued == null ? p.Code
            : PhoneStrings.Table.Get(catalogued.TitleKey), "Garvora.Text.Body");

        // An unknown or missing severity falls back to blue.
        title.Foreground = p.Severity switch
        {
            "blocker" => Kit.Red, "warn" => Kit.Amber, _ => Kit.Blue
        };

        b.Children.Add(title);

        if (catalogued != null)
            b.Children.Add(Kit.Caption(PhoneStrings.Table.Get(catalogued.FixKey)));

        // Evidence is chosen for the current UI language and may be absent, in which case no
        // caption is added.
        var evidence = p.EvidenceFor(Garvora.UI.Localization.GarvoraLanguage.Current);

        if (evidence is not null)
            b.Children.Add(Kit.Caption(evidence));

        return b.TestId("report.problem." + p.Code);
    }

    /// <summary>A journal timestamp, local and minute-precise - enough for a prefix.</summary>
    internal static string Time(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()
            .ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
}
