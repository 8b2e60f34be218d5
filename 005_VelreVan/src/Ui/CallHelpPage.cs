/*
 * Builds the call help page: it gathers the result of each connection check, asks
 * HelpCenter.Summarize for one verdict, and draws that verdict with at most one fix button, plus a
 * quality card, the sound check's question and a technical details panel. Changes raised by the
 * check hub and the device reporter, subscribed in Attach and dropped in Detach, lead to a
 * re-render. Each render pass clears the body and rebuilds it from scratch. Only the support
 * button and the disclosure's open state are kept across passes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.Check;
using VelreVan.Diag;
using VelreVan.Strings;
using VelreVan.Ui.Settings;
using VelreVan.Ui.Tasks;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace VelreVan.Ui;

/// <summary>The help page: the checks' verdict, one fix for the check that failed, and the sound check's question.</summary>
public sealed class CallHelpPage : PhonePage
{
    /// <summary>
    /// The page's content panel; every render pass empties it and rebuilds it.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// Created once and moved into each rebuilt body, so it is not recreated on every render.
    /// </summary>
    private readonly SupportButton _support;
    private readonly CheckHub _checks;
    private readonly DeviceReporter _reporter;
    /// <summary>
    /// True while a render pass is running; RenderAsync uses it to hold back a second, overlapping
    /// pass.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Set when a change arrives mid-render, so the running loop makes one more pass.
    /// </summary>
    private bool _again;
    /// <summary>
    /// Remembers whether technical details are expanded, because each rebuild creates a new
    /// disclosure.
    /// </summary>
    private bool _techOpen;

    public CallHelpPage(PhoneShell shell)
        : base(shell, VelreVan.UiModel.PhoneScreen.CallHelp, "call_help")
    {
        _body = Body;
        _support = new SupportButton(shell, "call-help", null, true);
        _checks = CheckHub.For(shell.Host);
        _reporter = DeviceReports.For(shell.Host);
    }

    public static void Open(PhoneShell shell) => shell.Pages.Push(new CallHelpPage(shell));

    protected override void Attach()
    {
        _reporter.Changed += OnChanged;
        _checks.Changed += OnChanged;
    }

    protected override void Detach()
    {
        _reporter.Changed -= OnChanged;
        _checks.Changed -= OnChanged;
    }

    protected override void Render()
    {
        _ = RenderAsync();
    }

    private void OnChanged()
    {
        // Queues the render on the page's dispatcher instead of running it on whatever thread
        // raised the change.
        Dispatcher.BeginInvoke(async () => await RenderAsync());
    }

    private async Task RenderAsync()
    {
        // A change during a render is not run alongside it: the render runs again once this pass ends.
        if (_rendering)
        {
            _again = true;
            return;
        }
        _rendering = true;
        try
        {
            // Many changes during one pass fold into a single extra pass. For example, three
            // changes during pass one set _again three times but cause only pass two.
            do
            {
                _again = false;
                await RenderOnceAsync();
            }
            while (_again);
        }
        finally
        {
            // Reset in finally, so an exception from a pass does not block all later renders.
            _rendering = false;
        }
    }

    private async Task RenderOnceAsync()
    {
        var host = Shell.Host;
        // Counts as online only when a network interface is up and the app is not in offline mode.
        var online = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() && !Shell.Data.Offline;
        var line = host.Engine?.Line;
        var internet = online ? HelpRowResult.Works : HelpRowResult.NeedsFix;
        // A revoked line or a PIN mismatch fails telephony even when the line is not registered for another reason.
        HelpRowResult telephony;
        // Order matters. With no account the row fails at once. With an account and a null line,
        // every line check is false, so the row reads NotDone when online and CouldNotVerify when
        // offline.
        if (host.Connector.Account == null) telephony = HelpRowResult.NeedsFix;
        else if (line?.State == SipUaRegistrationState.Registered) telephony = HelpRowResult.Works;
        else if (line?.State == SipUaRegistrationState.Failed || line?.Revoked == true || line?.PinMismatch == true)
            telephony = HelpRowResult.NeedsFix;
        else telephony = online ? HelpRowResult.NotDone : HelpRowResult.CouldNotVerify;

        // Stays NotDone when there is no media host, so the row reads as not run rather than failed.
        var mic = HelpRowResult.NotDone;
        var media = host.Media;
        if (media != null)
        {
            try
            {
                // An empty device list, or one with no input device, gives NeedsFix. The listed
                // exceptions give CouldNotVerify, and any other exception leaves the pass.
                var devices = await media.DevicesAsync();
                mic = System.Linq.Enumerable.Any(devices, d => d.IsInput)
                    ? HelpRowResult.Works
                    : HelpRowResult.NeedsFix;
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or Garvora.Voip.VoipException)
            {
                mic = HelpRowResult.CouldNotVerify;
            }
        }
        var run = _checks.Sound.Run;
        var sound = run?.Result ?? HelpRowResult.NotDone;
        var incomingState = _checks.Incoming.State;
        var incoming = incomingState.Result;
        var active = run?.Active ?? false;
        var soundAllowed = _checks.SoundAllowed;
        // Call-me is offered only with an account, when no call-me is already running, and when
        // the incoming check is neither waiting nor outside the ring plan.
        var incomingAllowed = host.Connector.Account != null && !_checks.CallMeBusy
            && !incomingState.Waiting && !incomingState.NotInRingPlan;
        var won = DeviceReports.For(host).LastRun;
        // Each row is passed as a tag and a result. The summary reports the verdict and may name
        // one of these tags as the row that needs attention.
        var summary = HelpCenter.Summarize(
        [
            ("check_internet_result", internet),
            ("check_telephony_result", telephony),
            ("check_mic_result", mic),
            ("check_sound_result", sound),
            ("check_incoming_result", incoming),
        ], won, "windows");

        // Only the row the summary names gets a fix button.
        (string Text, Action Run)? rowFix = summary.RowTag switch
        {
            "check_internet_result" or "check_mic_result" when CheckFixes.RowUri(summary.RowTag) is { } uri
                => (PhoneStrings.ChkFix, () => OpenUri(uri)),
            "check_sound_result" when soundAllowed => (PhoneStrings.CheckSound, StartSound),
            "check_incoming_result" when incomingAllowed => (PhoneStrings.CheckIncoming, CallMe),
            _ => null,
        };

        // The old children are thrown away, so every element below is new on each pass.
        _body.Children.Clear();
        _body.Children.Add(SummaryCard(summary, rowFix, PhoneUiElements.Id(PhoneUiElement.HelpSummary)));
        _body.Children.Add(QualityCardView.Build(run?.Loop, won, active, soundAllowed ? StartSound : null));
        var check = Kit.Button(PhoneStrings.CheckConnection, true, "help-run-check",
            () => Open(new CheckPage(Shell, true)));
        check.HorizontalAlignment = HorizontalAlignment.Stretch;
        check.MinHeight = 48;
        check.Margin = new Thickness(0, 12, 0, 8);
        _body.Children.Add(check);
        // A WPF element can have only one parent, and adding the reused button while it still sits
        // in another panel would throw.
        if (_support.Parent is Panel old) old.Children.Remove(_support);
        _body.Children.Add(_support);

        // The question shows while the sound check waits for the answer.
        if (run is { Phase: SoundCheckPhase.Ask })
            _body.Children.Add(AskCard("sound_check_ask"));

        // The expander's current state is passed in, and the callback writes it back, so a rebuild
        // keeps it open or closed as the user left it.
        _body.Children.Add(Kit.Group(null,
        [
            Kit.Disclosure(PhoneStrings.TechDetails, PhoneUiElements.Id(PhoneUiElement.GlobalTechDetails),
                () =>
                {
                    var panel = new StackPanel { Margin = new Thickness(16, 0, 16, 0) };
                    panel.Children.Add(TechLines.Panel(host).TestId("help_tech"));
                    return panel;
                },
                _techOpen, v => _techOpen = v),
            Kit.NavRow(PhoneStrings.SettingsDiagnostics, null, "help_diagnostics",
                () => Open(new DiagnosticsPage(Shell)), null),
        ], 12));
    }

    private void StartSound()
    {
        // Start returning false means the check could not begin, and the user is told it could not
        // connect.
        if (!_checks.Sound.Start(false))
            GarvoraToasts.Show(this, PhoneStrings.SoundCheckNoConnect);
    }

    private async void CallMe()
    {
        // When the call is not started and there is no failure, nothing is shown.
        var (started, failure) = await _checks.CallMeAsync();
        if (started)
            GarvoraToasts.Show(this, PhoneStrings.IncomingCheckSoon);
        else if (failure != null)
        {
            // A known failure maps to a string key. Otherwise the generic error carries the API
            // code if the API exception has a non-empty one, or else the exception's type name.
            var key = IncomingCheck.CallMeErrorKey(failure);
            GarvoraToasts.Show(this, key != null
                ? PhoneStrings.Table.Get(key)
                : PhoneStrings.AppErrGeneric(failure is Api.PhoneApiException api && api.Code.Length > 0
                    ? api.Code : failure.GetType().Name));
        }
    }

    private UIElement AskCard(string testId)
    {
        var stack = new StackPanel();
        stack.Children.Add(Kit.Text(PhoneStrings.HeardYourself, "Garvora.Text.Section"));
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var yes = Kit.Button(PhoneStrings.Yes, primary: true, testId: "sound_heard_yes",
            onClick: () => _checks.Sound.Answer(heard: true));
        yes.MinHeight = 40;
        yes.MinWidth = 96;
        var no = Kit.Button(PhoneStrings.No, primary: false, testId: "sound_heard_no",
            onClick: () => _checks.Sound.Answer(heard: false));
        no.MinHeight = 40;
        no.MinWidth = 96;
        no.Margin = new Thickness(12, 0, 0, 0);
        row.Children.Add(yes);
        row.Children.Add(no);
        stack.Children.Add(row);
        // Focus is deferred to input priority, so it runs after the card has been added to the
        // page, not while the button is still detached.
        Dispatcher.BeginInvoke(() => yes.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        return TaskGroup.Card(stack, testId, PhoneStrings.HeardYourself, 12);
    }

    private UIElement SummaryCard(HelpSummary s, (string Text, Action Run)? rowFix, string testId)
    {
        // With no timestamp, the warn and works headlines get an empty time.
        var when = s.AtMs is long ms ? DeviceReportSection.Time(ms) : "";

        var (text, brush) = s.State switch
        {
            HelpState.NeedsFix => (PhoneStrings.HelpNow, Kit.Red),
            HelpState.Warn => (PhoneStrings.HelpWarnAt(when), Kit.Amber),
            HelpState.Works => (PhoneStrings.HelpWorksAt(when), Kit.Green),
            _ => (PhoneStrings.HelpNotChecked, Kit.Gray),
        };

        var stack = new StackPanel();
        var headline = Kit.Text(text, "Garvora.Text.Section");
        headline.Foreground = brush;
        stack.Children.Add(headline);
        // When the summary names a row, its label is shown, and any tag not listed here, including
        // the mic row, falls to the mic label.
        if (s.RowTag is { } tag)
        {
            stack.Children.Add(Kit.Text(tag switch
            {
                "check_internet_result" => PhoneStrings.CheckInternet,
                "check_telephony_result" => PhoneStrings.CheckTelephony,
                "check_sound_result" => PhoneStrings.CheckSoundHeadset,
                "check_incoming_result" => PhoneStrings.CheckBackgroundIncoming,
                _ => PhoneStrings.Mic,
            }, "Garvora.Text.Body", 4));
        }
        else if (s.Problem is { } problem)
        {
            // The problem branch runs only without a row tag, where the caller's rowFix is null,
            // so a settings URI here supplies the only fix button.
            stack.Children.Add(Kit.Text(PhoneStrings.Table.Get(problem.TitleKey), "Garvora.Text.Body", 4));
            stack.Children.Add(Kit.Caption(PhoneStrings.Table.Get(problem.FixKey)));
            if (CheckFixes.SettingsUri(problem) is { } uri)
                rowFix = (PhoneStrings.ChkFix, () => OpenUri(uri));
        }

        if (rowFix is { } fix)
        {
            var button = Kit.Button(fix.Text, primary: false, testId: "help-summary-fix", onClick: fix.Run);
            button.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(button);
        }

        return TaskGroup.Card(stack, testId, text);
    }

    /// <summary>
    /// Maps the result to words and a colour, and adds an optional text button. The button's test
    /// id is actionTag, or the row tag plus "_action". The accessible name is "title: words", with
    /// ". note" added when a note is present.
    /// </summary>
    private static UIElement Row(string title, HelpRowResult result, string? note, (string Text, Action Run)? action,
        string tag, string? actionTag = null)
    {
        var (words, brush) = result switch
        {
            HelpRowResult.Works => (PhoneStrings.CheckWorks, Kit.Green),
            HelpRowResult.NeedsFix => (PhoneStrings.CheckNeedsFix, Kit.Red),
            HelpRowResult.CouldNotVerify => (PhoneStrings.CheckNotVerified, Kit.Amber),
            _ => (PhoneStrings.CheckNotRunYet, Kit.Gray),
        };

        var value = Kit.Text(words, "Garvora.Text.Section");
        value.Foreground = brush;
        value.Margin = new Thickness(12, 0, 0, 0);
        var body = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        body.Children.Add(Kit.Row(null, title, note, value));
        if (action is { } a)
            body.Children.Add(Kit.TextButton(a.Text, actionTag ?? tag + "_action", a.Run));
        return TaskGroup.Of(body, tag, note == null ? $"{title}: {words}" : $"{title}: {words}. {note}");
    }

    private void OpenUri(string? uri)
    {
        // A null URI does nothing.
        if (uri == null) return;
        try
        {
            // UseShellExecute, or a URI is handed to CreateProcess, which cannot run it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A failed launch is only logged, and the page carries on without a message to the
            // user.
            Shell.Host.Log.Warn("help", "настройки не открылись: " + ex.Message);
        }
    }
}
