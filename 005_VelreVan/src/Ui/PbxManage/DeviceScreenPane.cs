/*
 * Builds the device details view for PBX management by refilling one WPF StackPanel from a
 * PmDeviceView snapshot. Render clears Root and then appends a header, optional loading, message,
 * error and one-time blocks, and cards for verdict, registration, push, wake, permissions,
 * stability, check runs and actions, with each line's text and level taken from PbxDeviceModel.
 * Button clicks are not handled here: they call delegates on the PmDeviceActions given to the
 * constructor, which Render's local functions capture. Because Root is cleared first, a second
 * Render with a new view replaces the screen rather than adding to it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace VelreVan.Ui.PbxManage;

// Экран устройства: что сообщил телефон и что видит PBX, вердикт из трёх строк, блок «Может ли разбудить?»,
// разрешения, стабильность, история проверок, действия и одноразовый вход.
internal sealed class DeviceScreenPane
{
    /// <summary>Глиф «Назад» для заголовка.</summary>
    public const string HeaderBack = "\uE72B";

    /// <summary>
    /// Callbacks for diagnostics, retry, copy, password reset, revoke and the reason handler; set
    /// once in the constructor and used by every button Render builds.
    /// </summary>
    private readonly PmDeviceActions _a;
    /// <summary>
    /// The same panel instance lives as long as the pane; Render only swaps its children, so
    /// whoever holds Root sees each new rendering.
    /// </summary>
    public StackPanel Root { get; } = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmDeviceView));
    public DeviceScreenPane(PmDeviceActions actions) => _a = actions;

    /// <summary>Имя устройства и добавочный номер. Для легаси-устройства — строка pmKindApp, иначе метка или платформа через <see cref="PmKit.Platform"/>.</summary>
    public static string TitleOf(PbxStaffOp op, PbxDeviceRef d) =>
        (d.Legacy ? SsText.T("pmKindApp") : d.Label ?? PmKit.Platform(d.Platform)) + " · " + op.Extension;

    /// <summary>
    /// Children are appended in visual order, top to bottom, so reordering the blocks below
    /// reorders the screen.
    /// </summary>
    public void Render(PmDeviceView v)
    {
        Root.Children.Clear();
        var text = PmKit.T;
        // One timestamp per render, so every relative age (verdict, registration, events, runs,
        // wake) is measured from the same instant.
        var now = DateTimeOffset.UtcNow;
        var d = v.Device;
        var r = v.Report;

        // Заголовок: имя устройства, под ним модель, ОС и версия приложения из отчёта, затем сотрудник.
        var header = new StackPanel();
        header.Children.Add(PmKit.Title(TitleOf(v.Op, d)));
        // Пустые поля пропускаются; если полей нет, строки нет вовсе.
        var meta = string.Join(" · ", new[] { r?.OsModel, r?.OsVersion, r?.AppVersion is { } av ? "VelreVan " + av : null }.Where(x => x != null));
        // Only null fields are dropped; for example OsModel "A", OsVersion null and AppVersion "2"
        // give "A · VelreVan 2".
        if (meta.Length > 0)
            header.Children.Add(Kit.Caption(meta, 2).TestId("pm_device_model"));
        header.Children.Add(Kit.Caption(v.Op.Display, 2));
        Root.Children.Add(header);

        // The placeholder replaces the rest of the screen only while loading with neither report
        // nor stability present; once either arrives, the cards render with partial data even if
        // loading continues, and the header stays above in both cases.
        if (v.Loading && r == null && v.Stability == null)
        {
            Root.Children.Add(Kit.Caption(SsText.T("pmLoading"), 12).TestId("pm_device_loading"));
            return;
        }
        // Message, error and one-time credentials each appear only when non-null, in that order,
        // above the verdict card.
        if (v.Message is { } message)
            Root.Children.Add(Kit.Caption(message, 8).TestId("pm_device_message"));
        if (v.Error is { } error)
            Root.Children.Add(PmKit.Error(error, "pm_device_error"));
        if (v.OneTime is { } once)
            Root.Children.Add(OneTimeBlock(once));

        // Вердикт: что говорит телефон, что видит PBX и итог.
        var verdict = PbxDeviceModel.Verdict(d, r, v.Stability, text, v.Zone, now);
        var verdictBox = new StackPanel();
        verdictBox.Children.Add(Fact(SsText.T("pmDevPhoneSays"), verdict.PhoneSays, "pm_device_phone_says"));
        verdictBox.Children.Add(Fact(SsText.T("pmDevPbxSees"), verdict.PbxSees, "pm_device_pbx_sees"));
        verdictBox.Children.Add(Fact(SsText.T("pmDevVerdict"), verdict.Verdict, "pm_device_verdict_line"));
        // When the report failed, a retry link is added inside the verdict card rather than as a
        // separate block.
        if (v.ReportFailed)
            verdictBox.Children.Add(RetryLine("pm_device_report_retry"));
        Root.Children.Add(Kit.Card(verdictBox).TestId("pm_device_verdict"));

        var nowRegistered = PbxDeviceModel.Registration(d, r, v.Stability, text, v.Zone, now);
        // With an empty title and label set to false, this card shows only the dot line.
        Root.Children.Add(Info("", nowRegistered, "pm_device_reg", label: false));

        // Devices without the app get an Unknown-level "not app" line instead of a push status.
        Root.Children.Add(Info(SsText.T("pmDevPush"), d.App ? PbxDeviceModel.PushLine(v.Push, text) : new PbxDeviceLine(SsText.T("pmWhyNotApp"), PbxLevel.Unknown), "pm_device_push"));
        // The wake card needs both an app device and a non-null WakeView result; ages inside it
        // are formatted for the current Garvora UI language.
        if (d.App && PbxDeviceModel.WakeView(d, r, v.Push, text, now, age => PbxDeviceModel.WakeAge(age, GarvoraLanguage.Current)) is { } wake)
            Root.Children.Add(WakeBlock(wake).TestId(PhoneUiElements.Id(PhoneUiElement.ManageDeviceWake)));

        // Разрешения из отчёта; у устройства без приложения — одна строка «не приложение».
        var perms = new StackPanel();
        perms.Children.Add(Kit.Label(SsText.T("pmDevPermissions")));
        if (!d.App)
            perms.Children.Add(PmKit.DotLine(PbxLevel.Unknown, SsText.T("pmWhyNotApp")));
        else
        {
            // Each pair is a text key and a nullable flag; true maps to Ok with "pmDevHealthOk",
            // false to Error with "pmStateDisabled", null to Unknown with "pmWhyUnknown", and the
            // key also suffixes the test id.
            foreach (var (key, on) in PbxDeviceModel.Permissions(r, v.Push))
            {
                string state = on == true ? "pmDevHealthOk" : on == false ? "pmStateDisabled" : "pmWhyUnknown";
                perms.Children.Add(PmKit.DotLine(on == true ? PbxLevel.Ok : on == false ? PbxLevel.Error : PbxLevel.Unknown,
                    SsText.T(key) + ": " + SsText.T(state)).TestId("pm_device_perm_" + key));
            }
            // The network caption is added only when NetworkText returns a value.
            if (PbxDeviceModel.NetworkText(r, text) is { } network)
                perms.Children.Add(Kit.Caption(network, 4).TestId("pm_device_network"));
        }
        Root.Children.Add(Kit.Card(perms).TestId("pm_device_perms"));

        // Стабильность регистрации и история событий, приглушённо.
        var stability = new StackPanel();
        stability.Children.Add(Kit.Label(SsText.T("pmDevStability")));
        // StabilityLine still runs when v.Stability is null, which can happen when only the report
        // has loaded.
        var stabilityLine = PbxDeviceModel.StabilityLine(v.Stability, text);
        stability.Children.Add(PmKit.DotLine(stabilityLine.Level, stabilityLine.Text).TestId("pm_device_stability_line"));
        // A null history counts as empty; each event line is dimmed to 0.85 opacity to sit below
        // the summary line.
        foreach (var e in v.History ?? [])
        {
            var eventLine = PbxDeviceModel.EventLine(e, text, v.Zone, now);
            var dot = PmKit.DotLine(eventLine.Level, eventLine.Text);
            dot.Opacity = 0.85;
            stability.Children.Add(dot);
        }
        Root.Children.Add(Kit.Card(stability).TestId("pm_device_stability"));

        // История запусков проверки.
        var runs = new StackPanel();
        runs.Children.Add(Kit.Label(SsText.T("pmDevRuns")));
        // A missing report counts as no runs; the empty caption and the loop never both add lines,
        // because the loop adds nothing when the list is empty.
        var listing = r?.Runs ?? [];
        if (listing.Count == 0)
            runs.Children.Add(Kit.Caption(SsText.T(d.App ? "pmDevEmpty" : "pmWhyNotApp"), 4).TestId("pm_device_runs_empty"));
        foreach (var run in listing)
        {
            var line = PbxDeviceModel.RunLine(run, text, v.Zone, now);
            runs.Children.Add(PmKit.DotLine(line.Level, line.Text));
        }
        Root.Children.Add(Kit.Card(runs).TestId("pm_device_runs"));

        // Действия: проверка во всю ширину с подсказкой, ниже — новый пароль и отключение.
        var actions = new StackPanel();
        // DiagState folds device, report, phase, busy flag, context and overview into the state
        // PmKit.Action uses for the check button; during the Waiting phase its label switches to
        // the waiting text.
        var diag = PbxDeviceModel.DiagState(d, r, v.Phase, v.Busy, v.Ctx, v.Overview);
        string diagLabel = v.Phase == PbxDiagPhase.Waiting ? SsText.T("pmDevWaiting") : SsText.T("pmDevCheck");
        actions.Children.Add(PmKit.Action(diagLabel, diag, PhoneUiElements.Id(PhoneUiElement.PmDeviceDiag),
            primary: true, act: _a.Diag, why: _a.Why));
        actions.Children.Add(Kit.Caption(SsText.T("pmDevCheckHint"), 2));
        // The timeout error is shown only in the Timeout phase and clears once the phase changes.
        if (v.Phase == PbxDiagPhase.Timeout)
            actions.Children.Add(PmKit.Error(SsText.T("pmDevTimeout"), "pm_device_diag_timeout"));

        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // One action key serves both labels: an enabled device shows "pmNewPassword", a disabled
        // one "pmEnableBack", and both call ResetPassword.
        var reset = PbxDeviceModel.ActionState("device.resetPassword", v.Busy, v.Ctx, v.Overview);
        row.Children.Add(PmKit.Action(SsText.T(d.Enabled ? "pmNewPassword" : "pmEnableBack"), reset, PhoneUiElements.Id(PhoneUiElement.PmDeviceResetPassword),
            primary: false, act: _a.ResetPassword, why: _a.Why));
        // Disconnect is offered only for enabled devices, so a disabled device shows just the
        // re-enable button in this row.
        if (d.Enabled)
        {
            // «Отключить» — цветом опасного действия из ресурса Garvora.Brand.Danger.Brush.
            var revoke = PmKit.Action(SsText.T("pmDevDisconnect"), PbxDeviceModel.ActionState("device.revoke", v.Busy, v.Ctx, v.Overview), PhoneUiElements.Id(PhoneUiElement.PmDeviceRevoke),
                primary: false, act: _a.Revoke, why: _a.Why);
            // The colour is applied only when PmKit.Action returns a Button; SetResourceReference
            // keeps it following the resource if the theme changes it.
            if (revoke is Button revokeButton)
                revokeButton.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            row.Children.Add(revoke);
        }
        actions.Children.Add(row);
        Root.Children.Add(Kit.Card(actions).TestId("pm_device_actions"));

        // ── Факт вердикта: подпись слева шириной 130, точка, текст. ──
        DockPanel Fact(string label, PbxDeviceLine line, string testId)
        {
            var grid = new IdDock { Margin = new Thickness(0, 3, 0, 3) };
            // Docked-left children take space in the order added, and the last child (the value)
            // fills what remains, so the label must be added before the dot.
            var key = Kit.Caption(label); key.Width = 130;
            DockPanel.SetDock(key, Dock.Left); grid.Children.Add(key);
            var dot = PmKit.Dot(line.Level, 10); dot.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(dot, Dock.Left); grid.Children.Add(dot);
            var value = Kit.Text(line.Text, "Garvora.Text.Body");
            value.TextWrapping = TextWrapping.Wrap; grid.Children.Add(value);
            // Экранный диктор читает подпись и текст одной строкой, не завися от цвета точки.
            AutomationProperties.SetName(grid, label + ": " + line.Text);
            return grid.TestId(testId);
        }

        Border Info(string title, PbxDeviceLine line, string testId, bool label = true)
        {
            var body = new StackPanel();
            // The heading appears only when label is true and the title is non-empty; otherwise
            // the card holds just the dot line.
            if (label && title.Length > 0) body.Children.Add(Kit.Label(title));
            body.Children.Add(PmKit.DotLine(line.Level, line.Text));
            return Kit.Card(body).TestId(testId);
        }

        // ── Карточка «Может ли разбудить?»: состояние, подсказки и совет. ──
        Border WakeBlock(PbxWakeView view)
        {
            var body = new StackPanel();
            body.Children.Add(Kit.Label(SsText.T("pmDevWake")));
            var state = new IdStack { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            // An icon is drawn only when the view names a concept that resolves to a glyph,
            // coloured by LevelBrush; otherwise a 10-pixel dot like the verdict facts is used.
            if (view.Icon is { } concept && Garvora.UI.Theme.GarvoraIcons.ForConcept(concept) is { } glyph)
                state.Children.Add(new Garvora.UI.Controls.GarvoraIcon
                {
                    Glyph = glyph, Foreground = LevelBrush(view.Label.Level),
                    Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                });
            else
            {
                var dot = PmKit.Dot(view.Label.Level, 10); dot.Margin = new Thickness(0, 0, 8, 0);
                state.Children.Add(dot);
            }
            var caption = Kit.Text(view.Label.Text, "Garvora.Text.Body");
            caption.TextWrapping = TextWrapping.Wrap; state.Children.Add(caption);
            // Экранный диктор читает заголовок карточки и состояние одной строкой.
            AutomationProperties.SetName(state, SsText.T("pmDevWake") + ": " + view.Label.Text);
            body.Children.Add(state.TestId("pm_device_wake_state"));
            // Every hint shares the test id "pm_device_wake_hint"; the optional advice below is
            // dimmed to 0.8 opacity.
            foreach (var line in view.Hints)
            {
                var wrapped = Kit.Caption(line, 2).TestId("pm_device_wake_hint");
                wrapped.TextWrapping = TextWrapping.Wrap; body.Children.Add(wrapped);
            }
            if (view.Fix is { } fix)
            {
                var wrapped = Kit.Caption(fix, 4).TestId("pm_device_wake_fix");
                wrapped.TextWrapping = TextWrapping.Wrap; wrapped.Opacity = 0.8;
                body.Children.Add(wrapped);
            }
            return Kit.Card(body);
        }

        // Any level other than Ok, Warn or Error, including Unknown, maps to gray.
        static Brush LevelBrush(PbxLevel level) => level switch
        {
            PbxLevel.Ok => Kit.Green, PbxLevel.Warn => Kit.Amber, PbxLevel.Error => Kit.Red, _ => Kit.Gray,
        };

        // Кнопка повтора, когда отчёт не загрузился.
        Button RetryLine(string testId)
        {
            // The link text joins the unknown-state and retry strings with " · " and calls the
            // Retry action.
            var retry = Kit.TextButton(SsText.T("pmWhyUnknown") + " · " + SsText.T("pmRetry"), testId, _a.Retry);
            retry.HorizontalAlignment = HorizontalAlignment.Left;
            return retry;
        }

        // ── Одноразовый вход: логин, сервер и пароль, показанные один раз. ──
        Border OneTimeBlock(PmOneTime once)
        {
            var body = new StackPanel();
            body.Children.Add(Kit.Label(SsText.T("pmDeskPassword")));
            if (once.Login is { } login) body.Children.Add(Line(SsText.T("pmFieldLogin"), login, "pm_device_once_login"));
            if (once.Server is { } server) body.Children.Add(Line(SsText.T("pmFieldServer"), server, "pm_device_once_server"));
            // The password line is added only while a secret exists and is not wiped, so a later
            // Render after wiping shows login and server without it.
            if (once.Password is { IsWiped: false } secret) body.Children.Add(Line(SsText.T("pmFieldPassword"), secret.Reveal(), "pm_device_once_password"));
            body.Children.Add(Kit.Caption(SsText.T("pmDeskShownOnce"), 6));
            return Kit.Card(body).TestId("pm_device_once");
        }

        // Строка: справа «Копировать», слева подпись и поле только для чтения, которое можно выделить и скопировать.
        System.Windows.Controls.DockPanel Line(string label, string value, string testId)
        {
            var grid = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            // The copy button captures this row's value and gets the field's test id plus "_copy";
            // it is docked right and added first so the label and field fill the remaining width.
            var copy = Kit.TextButton(SsText.T("pmCopy"), testId + "_copy", () => _a.Copy(value));
            DockPanel.SetDock(copy, Dock.Right); grid.Children.Add(copy);
            var stack = new StackPanel();
            stack.Children.Add(Kit.Caption(label));
            stack.Children.Add(new TextBox { Text = value, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent }.TestId(testId));
            grid.Children.Add(stack);
            return grid;
        }
    }
}
