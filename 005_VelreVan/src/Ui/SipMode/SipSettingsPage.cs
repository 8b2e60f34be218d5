using System.Runtime;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.Ui.Settings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.SipMode;

/// <summary>Everything that has always been in Settings — still reachable in normal mode.</summary>
/// <remarks>
/// The credential rows and the trace rows that used to live in the soft
/// phone's own Settings are here instead: nothing is lost, and the things
/// a normal-mode operator needs (recovery codes, toggles, sign-out, language)
/// stay where they have always been.
/// </remarks>
public sealed class SipSettingsPage : PhonePage
{
    private readonly Func<Task> _signIn;
    private readonly Action _changed;

    public SipSettingsPage(PhoneHost host, Func<Task> signIn, Action changed)
        : base(host, PhoneScreen.Settings, "sip_settings")
    {
        _signIn = signIn;
        _changed = changed;
    }

    protected override void Render()
    {
        // Render may run again, for example after a language change, so the old rows are cleared
        // first to avoid duplicates.
        Body.Children.Clear();

        Body.Children.Add(Kit.Group(null, [
            Kit.NavRow(PhoneStrings.SaLinesTitle, testId: PhoneUiElements.Id(PhoneUiElement.SettingsSipLines),
                onClick: () => Stack?.Push(new SipLinesPage(Host, () =>
                {
                    _changed();
                    // When the last local line is removed and peer mode is off, nothing is left to
                    // call on, so sign-in starts.
                    if (!Host.Local.Store.Any() && !Host.Peer.Enabled)
                    {
                        _signIn();
                    }
                }))),
            VelreVan.Ui.P2p.P2pUi.SettingsRow(Host, p => Stack?.Push(p)),
            // The gesture settings live here because a shake or a tilt is
            // something the OS would otherwise swallow; see GesturesPage.
            Kit.NavRow(PhoneStrings.SaGestures, testId: PhoneUiElements.Id(PhoneUiElement.SettingsGestures),
                onClick: () => Stack?.Push(new GesturesPage(Host))),
            Kit.NavRow(PhoneStrings.LangTitle, LanguagePage.CurrentLabel(Host), "settings-language",
                () => Stack?.Push(new LanguagePage(Host, () =>
                {
                    _changed();
                    // Re-render, so switching away is immediate and not just
                    // after the next navigation.
                    Dispatcher.BeginInvoke(Render);
                }))),
        ]));

        Body.Children.Add(Kit.Group(null, [
            Kit.SwitchRow(PhoneStrings.SaErrorReports, PhoneStrings.SaErrorReportsHint,
                Host.Prefs.AnonymousErrorReports, PhoneUiElements.Id(PhoneUiElement.SettingsErrorReports),
                on => Host.Prefs.AnonymousErrorReports = on),
        ], topMargin: 12));

        {
            // The block only keeps diag local to this card.
            var diag = Kit.InfoRow(PhoneStrings.SaDiagTitle, PhoneStrings.SaTraceHint);
            diag.TestId(PhoneUiElements.Id(PhoneUiElement.SettingsLocalDiagnostics));
            Body.Children.Add(Kit.Card(diag, top: 12));
        }

        Body.Children.Add(Kit.Group(null, [
            Kit.NavRow(PhoneStrings.SaSignInGarvora, PhoneStrings.SaOnbGarvoraHint,
                "sip_settings_sign_in", () => _signIn()),
        ], topMargin: 12));

        Body.Children.Add(Kit.Caption(PhoneStrings.SaSignOutKeepsLocal, top: 12));
    }
}
