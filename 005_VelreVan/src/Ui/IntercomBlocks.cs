using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VelreVan.Intercom;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Patron de internofono: bloques de contenido del dialogo (oferta de
/// idioma, ficha de oferta, aviso de idioma, aviso de cierre por
/// inactividad, razon de parada y fallo de microfono).
/// </summary>
internal static class IntercomBlocks
{
    static string Lang(string code) => IntercomUi.LangName(code);

    /// <summary>
    /// Oferta de idioma. Sorpresa => "<hablante> habla en X"; invitacion
    /// activa => "X habla por aqui: pasar el dialogo a X".
    /// </summary>
    public static FrameworkElement Offer(LangLockOffer o, Action<bool> answer)
    {
        var stack = new StackPanel();

        var peer = Lang(o.From);
        var offerText = o.Kind == LangOfferKind.Same
            ? PhoneStrings.CtrOfferSame
            : PhoneStrings.CtrOfferSwitch(Lang(o.Lang));
        stack.Children.Add(Kit.Text(offerText, "Garvora.Text.Body"));

        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Surprise offers use the fixed same-language texts; invites name the target language on
        // yes and the speaker's language on no.
        bool sale = o.Kind == LangOfferKind.Same;
        var yes = Kit.Button(sale ? PhoneStrings.CtrOfferSameYes : PhoneStrings.CtrOfferSwitchYes(Lang(o.Lang)),
            primary: true, testId: "icom-lang-offer-yes", onClick: () => answer(true));
        // Right and bottom margins keep the buttons apart when the WrapPanel breaks them onto a
        // second line.
        yes.Margin = new Thickness(0, 0, 8, 4);
        buttons.Children.Add(yes);
        var no = Kit.Button(sale ? PhoneStrings.CtrOfferSameNo : PhoneStrings.CtrOfferSwitchNo(peer),
            primary: false, testId: "icom-lang-offer-no", onClick: () => answer(false));
        no.Margin = new Thickness(0, 0, 8, 4);
        buttons.Children.Add(no);
        stack.Children.Add(buttons);

        // The caption is shown only for an invite with a known speaker; a null or empty From drops
        // it.
        if (o.Kind == LangOfferKind.Switch && o.From is { Length: > 0 })
            stack.Children.Add(Kit.Caption(PhoneStrings.CtrOfferContinues(peer)));

        var card = Kit.Card(stack);
        // The card is named after the offer text and marked Polite, so a screen reader reads the
        // offer when it appears.
        AutomationProperties.SetName(card, offerText);
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);
        return card.TestId("icom-lang-offer");
    }

    /// <summary>Oferta minimizada: ficha "<hablante> habla en X" que vuelve a
    /// desplegar la conversacion.</summary>
    public static FrameworkElement Chip(LangLockOffer o, Action open)
    {
        // A surprise names the speaker's language, an invite the offered one.
        var name = o.Kind == LangOfferKind.Same ? Lang(o.From) : Lang(o.Lang);
        var chip = Kit.Button(PhoneStrings.CtrOfferChip(name), false, "icom-lang-offer-chip", open);
        chip.Margin = new Thickness(0, 6, 0, 0);
        AutomationProperties.SetName(chip, PhoneStrings.CtrOfferChipA11y(name));
        return new StackPanel { Children = { chip } };
    }

    /// <summary>Aviso de idioma temporal ya aplicado. X = cerrar. "Quiero de
    /// vuelta" sale cuando habia idioma anterior.</summary>
    public static FrameworkElement Notice(string text, string? prev, Action revert, Action close)
    {
        var root = new DockPanel();
        var x = Kit.TextButton("✕", "icom-lang-notice-close", close);
        AutomationProperties.SetName(x, PhoneStrings.CtrIcGuestClose);
        DockPanel.SetDock(x, Dock.Right);
        root.Children.Add(x);

        var stack = new StackPanel();
        stack.Children.Add(Kit.Text(text, "Garvora.Text.Body"));
        // Undo is offered only when there was a previous language; null or empty hides it.
        if (prev is { Length: > 0 })
        {
            var back = Kit.TextButton(PhoneStrings.CtrNoticeRevert(Lang(prev)),
                "icom-lang-notice-revert", revert);
            back.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(back);
        }

        root.Children.Add(stack);

        var card = Kit.Card(root);
        AutomationProperties.SetName(card, text);
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);
        return card.TestId("icom-lang-notice");
    }

    /// <summary>Aviso de cierre por inactividad con su cuenta atras y
    /// "Seguir".</summary>
    public static FrameworkElement AutoOffWarn(out TextBlock countdown, int sec, Action keep)
    {
        var stack = new StackPanel();
        // The text block is handed out so the caller can rewrite the remaining seconds without
        // rebuilding the card.
        countdown = Kit.Text(PhoneStrings.CtrIcAutoOffWarn(sec), "Garvora.Text.Body");
        stack.Children.Add(countdown);
        var keepBtn = Kit.Button(PhoneStrings.CtrIcKeepOn, primary: true,
            testId: "icom-keep-on", onClick: keep);
        keepBtn.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(keepBtn);
        var card = Kit.Card(stack);
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);
        return card.TestId("icom-auto-off-warn");
    }

    /// <summary>Por que el intercomunicador no arranca, en texto normal.
    /// <paramref name="fix"/>/<paramref name="fixText"/> completan el aviso
    /// cuando la razon tiene camino de arreglo.</summary>
    public static FrameworkElement StopReason(string text, string? fixText, Action? fix, Action close)
    {
        var root = new DockPanel();
        var x = Kit.TextButton("✕", "icom-stop-close", close);
        AutomationProperties.SetName(x, PhoneStrings.CtrIcGuestClose);
        DockPanel.SetDock(x, Dock.Right);
        root.Children.Add(x);

        var stack = new StackPanel();
        stack.Children.Add(Kit.Text(text, "Garvora.Text.Body").TestId("icom-stop-reason"));
        // The fix button needs both fixText and fix; if either is null the card shows only the
        // reason and the close button.
        if (fixText is not null && fix is not null)
        {
            var fixBtn = Kit.Button(fixText, primary: true, testId: "icom-stop-fix", onClick: fix);
            fixBtn.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(fixBtn);
        }

        root.Children.Add(stack);

        var card = Kit.Card(root);
        AutomationProperties.SetName(card, text);
        return card;
    }

    /// <summary>Fallo del intercomunicador, en el color de peligro.
    /// <paramref name="fix"/>/<paramref name="fixText"/> lo completan con la
    /// accion de reparar cuando la hay.</summary>
    public static FrameworkElement Issue(string text, string? fixText, Action? fix)
    {
        var stack = new StackPanel();
        stack.Children.Add(Kit.Colored(Kit.Text(text, "Garvora.Text.Body"),
            "Garvora.Brand.Danger.Brush").TestId("icom-issue"));
        // The repair link appears only when both its text and its action are given; either one
        // null leaves plain text.
        if (fixText is not null && fix is not null)
        {
            var fixBtn = Kit.TextButton(fixText, "icom-issue-fix", fix);
            fixBtn.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(fixBtn);
        }

        var card = Kit.Card(stack);
        AutomationProperties.SetName(card, text);
        // Assertive, unlike the Polite cards, so a screen reader interrupts what it is saying to
        // announce the fault.
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Assertive);
        return card;
    }

    /// <summary>Texto del fallo de microfono: ocupado, denegado o sin voz.</summary>
    public static string MicIssueText(string issue) =>
        issue == "mic_busy" ? PhoneStrings.CtrErrMicBusy :
        issue == "mic_denied" ? PhoneStrings.CtrErrMicDenied : PhoneStrings.CqMicSilent;

    /// <summary>Abre el ajuste de privacidad de microfono del sistema.</summary>
    public static void OpenMicSettings()
    {
        // UseShellExecute must be true, since .NET Core defaults it to false and an ms-settings:
        // URI only opens through the shell. Opening the settings is best effort: a Win32Exception
        // or InvalidOperationException is swallowed and nothing is shown, while any other
        // exception still propagates.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
