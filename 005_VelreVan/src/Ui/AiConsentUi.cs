using Garvora.Core.Support;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Coach;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The AI consent ask of the Coach tools: the prompt put up after a call or on Home while nothing
/// is decided, the same ask from a tap in a call, and the settings row that gives or takes the
/// consent back. The rules are VelreVan.Coach.AiConsent's, the state is AiConsentStore's.
/// </summary>
internal static class AiConsentUi
{
    /// <summary>Puts the ask up when the store says it is time (undecided, allowed, no call, not snoozed).</summary>
    public static void PromptIfNeeded(PhoneShell shell)
    {
        var consent = ContactsHub.Of(shell).Consent;
        if (consent.Prompting || !consent.ShouldPrompt) return;
        _ = AskAsync(shell, consent, inCall: false);
    }

    /// <summary>The ask from a tap in a call; true when the consent was given.</summary>
    public static Task<bool> ShowFromCallAsync(PhoneShell shell)
    {
        var consent = ContactsHub.Of(shell).Consent;
        if (consent.State == AiConsentState.Granted) return Task.FromResult(true);
        // An ask put up outside the call gives way to this one.
        consent.Open?.RequestClose(false);
        return AskAsync(shell, consent, inCall: true);
    }

    /// <summary>The settings row; null while the consent is undecided and Coach is off for this staff.</summary>
    public static FrameworkElement? SettingRow(PhoneShell shell, Action render)
    {
        var consent = ContactsHub.Of(shell).Consent;
        if (!AiConsent.SettingVisible(consent.State, consent.CoachAllowed)) return null;
        var granted = consent.State == AiConsentState.Granted;
        return Kit.SwitchRow(PhoneStrings.AiConsentTitle, granted ? PhoneStrings.AiConsentOn : PhoneStrings.AiConsentOff, granted,
            PhoneUiElements.Id(PhoneUiElement.GlobalAiConsent), async on =>
            {
                if (on) await AskAsync(shell, consent, inCall: false);
                else consent.Set(false);
                render();
            });
    }

    private static async Task<bool> AskAsync(PhoneShell shell, AiConsentStore consent, bool inCall)
    {
        if (consent.Prompting && consent.Open is not null) return false;
        var body = new StackPanel();
        body.Children.Add(Kit.Text(PhoneStrings.AiConsentLead));
        body.Children.Add(Kit.Label(PhoneStrings.AiConsentWhatTitle, 12));
        body.Children.Add(Kit.Caption(PhoneStrings.AiConsentWhat));
        body.Children.Add(Kit.Label(PhoneStrings.AiConsentWhoTitle, 12));
        body.Children.Add(Kit.Caption(consent.Yandex ? PhoneStrings.AiConsentWhoYc : PhoneStrings.AiConsentWhoAws));
        body.Children.Add(Kit.Label(PhoneStrings.AiConsentWhyTitle, 12));
        body.Children.Add(Kit.Caption(PhoneStrings.AiConsentWhy));
        var url = consent.PrivacyUrl;
        body.Children.Add(Kit.TextButton(PhoneStrings.AiConsentPolicy, "ai-consent-policy", () =>
        {
            try { using var p = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { shell.Host.Log.Warn("ai", "ссылка не открылась", e); }
        }));
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.AiConsentTitle,
            Content = body,
            PrimaryText = PhoneStrings.AiConsentAllow,
            SecondaryText = PhoneStrings.AiConsentNotNow,
            PrimaryTestId = "ai-consent-allow",
            SecondaryTestId = "ai-consent-not-now",
        }.TestId(PhoneUiElements.Id(PhoneUiElement.GlobalAiConsent));
        consent.Prompting = true;
        consent.AskedInCall = inCall;
        consent.Open = dialog;
        bool granted;
        try { granted = await GarvoraDialogs.ShowAsync(shell, dialog); }
        finally
        {
            consent.Open = null;
            consent.Prompting = false;
            consent.AskedInCall = false;
        }
        if (granted) consent.Set(true);
        // Closed by the call starting: nothing is decided and no snooze is written. Otherwise
        // "not now" only defers the ask; a "no" is never remembered from here.
        else if (!consent.ClosedForCall(dialog)) consent.Snooze();
        return granted;
    }
}
