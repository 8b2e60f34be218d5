/*
 * Builds Home-screen banners from a shared base. The base control subscribes to the shell's
 * HomeData and to the shell data while it is loaded, renders once on load, and renders again on
 * each change. Subclasses put their result in Content, and null hides the banner. ProblemBanner
 * also listens to the call engine through the dispatcher and describes a failed or blocked line
 * registration. RingPlanBanner reads the connector's last status.
 */
using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Home;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>Блок Дома: перерисовывается при изменении общего модуля данных (вызовы, линия).</summary>
internal abstract class HomeBlock : ContentControl
{
    protected HomeBlock(PhoneShell shell)
    {
        Shell = shell;
        // HomeData.For is called separately when attaching and when detaching, so both must return
        // the same instance for the handler to be removed.
        Loaded += (_, _) =>
        {
            HomeData.For(shell).Changed += OnChanged;
            shell.Data.Changed += OnChanged;
            Render();
        };
        Unloaded += (_, _) =>
        {
            HomeData.For(shell).Changed -= OnChanged;
            shell.Data.Changed -= OnChanged;
        };
    }

    protected PhoneShell Shell { get; }
    protected HomeData Home => HomeData.For(Shell);

    protected abstract void Render();

    /// <summary>Верхний отступ блока.</summary>
    public double Top { get; init; } = 12;

    /// <summary>
    /// Data changes call Render directly, while engine changes in ProblemBanner are first queued on
    /// the dispatcher.
    /// </summary>
    private void OnChanged() => Render();
}

/// <summary>
/// Проблема линии на Доме: регистрация не удалась, устройство отозвано или сертификат не совпал.
/// </summary>
internal sealed class ProblemBanner : HomeBlock
{
    public ProblemBanner(PhoneShell shell) : base(shell)
    {
        Loaded += (_, _) => { if (Shell.Host.Engine is { } e) e.Changed += OnLine; };
        Unloaded += (_, _) => { if (Shell.Host.Engine is { } e) e.Changed -= OnLine; };
    }
    /// <summary>
    /// Engine events go through BeginInvoke, so Render runs on the UI thread.
    /// </summary>
    private void OnLine() => Dispatcher.BeginInvoke(Render);

    protected override void Render()
    {
        var line = Shell.Host.Engine?.Line;
        // The banner is hidden when there is no line, or the line is registered or reconnecting.
        // It is also hidden when the state is not Failed and the device is neither revoked nor
        // mismatched. A revoked or mismatched line is shown even without a Failed state.
        if (line is null || line.Registered || line.Reconnecting || (line.State != Garvora.Voip.SipUaRegistrationState.Failed && !line.Revoked && !line.PinMismatch)) { Content = null; return; }
        // Три беды — три формулировки.
        var text = line.Revoked ? PhoneStrings.AppDeviceRevoked
                 : line.PinMismatch ? PhoneStrings.AppCertMismatchHint
                 : PhoneStrings.AppStateFailed(line.Code is { } code ? "SIP " + code : line.Reason ?? "");
        // Reconnect is offered only for a plain failure and passes a ten-second span to
        // ReregisterAsync.
        var action = !line.Revoked && !line.PinMismatch
            ? Kit.TextButton(PhoneStrings.AppReconnect, "problem_reconnect", () => Shell.Host.Engine?.ReregisterAsync(TimeSpan.FromSeconds(10)))
            // Переподключение не поможет — справка.
            : Kit.TextButton(PhoneStrings.CheckConnection, "problem_check", () => CallHelpPage.Open(Shell));
        Content = HomeKit.Alert("\uE783", "Garvora.Brand.Danger.Brush", Kit.Text(text, "Garvora.Text.Title"), action).TestId(PhoneUiElements.Id(PhoneUiElement.GlobalConnectionProblem));
    }
}

/// <summary>
/// Правило назначения линии: линия этому устройству не назначена — блок с исправлением;
/// звонит только прямой вызов — короткая заметка.
/// </summary>
internal sealed class RingPlanBanner : HomeBlock
{
    public RingPlanBanner(PhoneShell shell) : base(shell) { }

    protected override void Render()
    {
        // Without an account nothing is evaluated, and the banner stays empty.
        var notice = Shell.Host.Connector.Account == null ? RingPlanNotice.None : HomeRules.RingPlan(Shell.Host.Connector.LastStatus?.RingPlan);
        // Any notice other than the two listed clears the block.
        Content = notice switch
        {
            RingPlanNotice.NotIncluded => Blocker(),
            RingPlanNotice.GroupOnlyDirect => Kit.Caption(PhoneStrings.RpGroupOnlyDirect).TestId(PhoneUiElements.Id(PhoneUiElement.GlobalRingPlanBanner)),
            _ => null,
        };
    }

    private UIElement Blocker()
    {
        var stack = new StackPanel();
        stack.Children.Add(Kit.Text(PhoneStrings.ChkProbNotInRingPlan, "Garvora.Text.Title"));
        UIElement? fix = null;
        // Свой план можно открыть, только если его разрешено править; иначе — подсказка.
        if (Home.Connections is { CanEditPlan: true } plan && MyPlanFlow.Show(plan))
            fix = Kit.TextButton(PhoneStrings.PlanOpen, "myplan-open", () => MyPlanFlow.OpenAsync(Shell));
        else
            stack.Children.Add(Kit.Text(PhoneStrings.ChkProbNotInRingPlanFix, "Garvora.Text.Body", 4));
        return HomeKit.Alert("\uE783", "Garvora.Brand.Danger.Brush", stack, fix).TestId(PhoneUiElements.Id(PhoneUiElement.GlobalRingPlanBanner));
    }
}
