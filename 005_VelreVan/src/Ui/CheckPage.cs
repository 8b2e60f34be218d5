/*
 * Runs a manual phone check and shows it on one page. Render maps the screen-spec blocks onto
 * long-lived controls, so RunAsync and RenderState can refill those controls without rebuilding
 * the page. As the run proceeds, each step result is inserted as a row. At the end the page shows
 * a colored summary and a list of problems with fixes, and logs the outcome. _results, _running
 * and _started decide the summary text and the run button. _reportLines holds one line per step
 * for the support button and Share, and closing the page cancels the run through _cts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.Calls;
using VelreVan.Check;
using VelreVan.Diag;
using Garvora.Core.Support;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;
using System.Runtime.InteropServices;

namespace VelreVan.Ui;

/// <summary>«Проверка»: пошаговая проверка телефона, список проблем с подсказками
/// и отчет устройства. Блоки экрана — из экранной спецификации.</summary>
public sealed class CheckPage : PhonePage
{
    private readonly bool _autoStart;

    /// <param name="autoStart">Сразу запустить проверку при показе экрана.</param>
    public CheckPage(PhoneShell shell, bool autoStart = false) : base(shell, PhoneScreen.Check, "check_screen")
        => _autoStart = autoStart;

    /// <summary>
    /// Only the "share" header action is handled; every other action gets null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a) => a.Action == "share" ? Share : null;

    /// <summary>
    /// Cancelling makes the awaited runner throw OperationCanceledException, which RunAsync
    /// catches.
    /// </summary>
    protected override void OnClosed() { base.OnClosed(); _cts?.Cancel(); }

    protected override void Render()
    {
        Body.Children.Clear();
        Body.Children.Add(Kit.Caption(PhoneStrings.ChkIntro));
        foreach (PhoneScreenItem b in PhoneScreens.Blocks(Screen))
        {
            // Blocks whose TestId is not mapped come back null and are skipped; each shown block
            // gets a 12 top margin.
            if (Block(b) is { } c) { c.Margin = new(0, 12, 0, 0); Body.Children.Add(c); }
        }
        // The collection expression copies _reportLines each time the delegate runs, so the button
        // gets the lines present at that moment.
        Body.Children.Add(new SupportButton(Shell, "channel_test", () => [.. _reportLines]));
        RenderState();
        // RunAsync sets _started, so auto start happens once even if Render runs again.
        if (_autoStart && _started == false) { _ = RunAsync(); }
    }

    /// <summary>Блок здесь = существующий WPF-блок кода: спецификация описывает, что на экране
    /// есть такой-то блок, содержимое собирает код.</summary>
    private FrameworkElement? Block(PhoneScreenItem b) => b.TestId switch
    {
        "check_summary" => _summary,
        "check_run" => _run,
        "check.problems" => _problems,
        "check_step" => _steps,
        "global.deviceReport" => new DeviceReportSection(Shell),
        _ => null,
    };

    private void RenderState()
    {
        string? summary;
        SolidColorBrush accent;
        // Fail outranks Warn: with 1 failed and 3 warned steps the summary is the red fail text
        // for 1.
        if (_running == false && _results is { } rs)
        {
            int fail = rs.Count(r => r.Status == CheckStatus.Fail);
            int warn = rs.Count(r => r.Status == CheckStatus.Warn);
            (summary, accent) = fail > 0 ? (PhoneStrings.DiagCheckSummaryFail(fail), Kit.Red)
                : warn > 0 ? (PhoneStrings.DiagCheckSummaryWarn(warn), Kit.Amber)
                : (PhoneStrings.DiagCheckSummaryOk, Kit.Green);
        }
        else { summary = _started ? PhoneStrings.DiagCheckSummaryPending : null; accent = Kit.Gray; }

        if (summary is null) { _summary.Content = null; }
        else
        {
            TextBlock tb = Kit.Text(summary, "Garvora.Text.Section");
            tb.Foreground = accent;
            _summary.Content = Kit.Card(tb).TestId("check_summary");
        }

        // The label reads running, start (no finished run yet) or again; the second argument is
        // true only before the first finished run.
        Button btn = Kit.Button(_running ? PhoneStrings.DiagCheckRunning
            : _results is null ? PhoneStrings.DiagCheckStart : PhoneStrings.DiagCheckAgain, _results is null, "check_run", () => _ = RunAsync());
        btn.IsEnabled = !_running;
        btn.HorizontalAlignment = HorizontalAlignment.Left;
        _run.Content = btn;
    }

    private async Task RunAsync()
    {
        // A second call while a run is in progress does nothing.
        if (_running) { return; }
        _running = _started = true;
        // Clearing _results makes RenderState show the pending summary during the run.
        _results = null;
        _reportLines.Clear();
        _steps.Children.Clear();
        _problems.Children.Clear();
        RenderState();

        PhoneHost host = Host;
        var rec = new PhoneCheckRecorder(PhoneCheckMode.Manual, null, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // This is null when the connector has no account; the runner receives it unchanged.
        SipUaAccount? uaAccount = host.Connector.Account?.ToVoip(PhoneHost.UserAgent, host.Prefs.ForceTurnsOnly);
        var spinner = new LoadingBox();
        _steps.Children.Add(spinner);
        // The previous token source is disposed before it is replaced; OnClosed cancels the
        // current one.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        IReadOnlyList<CheckResult> results;
        try
        {
            // шаги появляются по мере выполнения, перед индикатором загрузки
            results = await new PhoneCheckRunner(CheckView.Probes(host)).RunAsync(PhoneCheckMode.Manual, uaAccount, r =>
            {
                rec.Step(r);
                _reportLines.Add($"[check] {PhoneCheckSteps.Id(r.Step)}={r.Status}" + (r.Detail.Length > 0 ? " · " + r.Detail : ""));
                // The spinner is always the last child, so inserting at Count - 1 keeps each row
                // above it: with only the spinner, Count is 1 and the row goes to index 0.
                _steps.Children.Insert(_steps.Children.Count - 1, Row(r));
            }, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            host.Log.Info("check", "проверка отменена: страница закрыта");
            // A cancelled run returns early: no report is sent, _results stays null, and _running
            // is cleared so the next call can start.
            _running = false;
            return;
        }
        // The device report is started without being awaited.
        DeviceReports.For(host).CheckFinishedAsync(rec.Finish(results));
        _steps.Children.Remove(spinner);

        // что исправить: подсказки неуспешных шагов, от одинаковых не дублируются
        var problems = results.SelectMany(r => r.Problems).Distinct().ToList();
        _problems.Children.Add(Kit.Label(PhoneStrings.ChkProblemsTitle));
        if (problems.Count == 0) { _problems.Children.Add(Kit.Caption(PhoneStrings.ChkNoProblems)); }
        foreach (string code in problems)
        {
            // Codes with no known problem entry are skipped but still counted, so the no-problems
            // caption appears only when the list is empty.
            PhoneCheckProblem? p = PhoneCheckProblem.Of(code);
            if (p is null) { continue; }
            _problems.Children.Add(Kit.Text(PhoneStrings.Table.Get(p.TitleKey), "Garvora.Text.Section", 6));
            _problems.Children.Add(Kit.Caption(PhoneStrings.Table.Get(p.FixKey)));
        }

        // итог в журнал одной строкой, подробности неуспешных шагов — отдельной строкой
        host.Log.Info("check", string.Join(" ", results.Select(r => $"{PhoneCheckSteps.Id(r.Step)}={r.Status}"))
            + (problems.Count > 0 ? " · " + string.Join(",", problems) : ""));
        // Only Warn or Fail steps with a non-empty detail go on the second log line.
        var detailed = results.Where(r => r.Status is not (CheckStatus.Ok or CheckStatus.Skipped) && r.Detail.Length > 0).ToList();
        if (detailed.Count > 0)
        {
            host.Log.Info("check", "подробности: " + string.Join("; ", detailed.Select(r => $"{PhoneCheckSteps.Id(r.Step)}: {r.Detail}")));
        }

        // _results is set before RenderState runs, so the summary appears and the button reads
        // again.
        _results = results;
        _running = false;
        RenderState();
    }

    private static UIElement Row(CheckResult r)
    {
        // Skipped and any other status get a dash in gray.
        string mark = r.Status switch { CheckStatus.Ok => "✓", CheckStatus.Warn => "⚠", CheckStatus.Fail => "✕", _ => "–" };
        var text = new TextBlock
        {
            Text = mark, Width = 24, FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = r.Status switch { CheckStatus.Ok => Kit.Green, CheckStatus.Warn => Kit.Amber, CheckStatus.Fail => Kit.Red, _ => Kit.Gray },
        };
        // Rendered texts joined by the step's separator replace Detail; a hint is appended on its
        // own line.
        string tail = r.Texts.Count > 0
            ? string.Join(r.Separator, r.Texts.Select(x => x.Render(key => PhoneStrings.Table.Get(key))))
            : r.Detail;
        if (r.Hint is { } h) { tail += "\n" + h.Render(key => PhoneStrings.Table.Get(key)); }
        Grid row = Kit.Row(text, PhoneStrings.Table.Get(r.LabelKey), tail);
        // TestId по шагу проверки
        return row.TestId("check." + PhoneCheckSteps.Id(r.Step));
    }

    private void Share()
    {
        // Before any run, only the title and the version line are copied; the toast appears only
        // if the copy succeeds.
        try { Clipboard.SetText(string.Join(Environment.NewLine, [PhoneStrings.ChkTitle, "VelreVan " + Program.Version + " · " + DeviceReports.OsLabel, .. _reportLines])); GarvoraToasts.Show(this, PhoneStrings.WinReportCopied); }
        // буфер обмена может быть занят другим процессом — не падаем
        catch (COMException ex) { Host.Log.Warn("check", "буфер обмена занят: " + ex.Message); }
    }

    private IReadOnlyList<CheckResult>? _results;  // null: проверка не запускалась ни разу
    private bool _running;
    private bool _started;                         // проверку уже запускали — показываем «Идет проверка…»
    private CancellationTokenSource? _cts;

    private readonly ContentControl _summary = new(), _run = new();
    private readonly StackPanel _problems = new(), _steps = new();
    private readonly List<string> _reportLines = [];
}
