using System.Windows;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// The schedule link's own screen: the shared hours panel and the shared voicemail
/// greeting panel, both fed by the one setup store.
/// </summary>
internal sealed class RuleHoursScreenPane
{
    private readonly PmRuleActions _a;
    private readonly PmSetupStore _store;
    private readonly PmHoursForm _hours;
    private readonly PmVoicemailForm _voicemail;
    private bool _requested;

    /// <param name="toast">Shows a store message as text.</param>
    public RuleHoursScreenPane(PmRuleActions a, PmSetupStore store, Action<string> toast)
    {
        _a = a;
        _store = store;
        // Both forms redraw the whole screen through Draw.
        _hours = new PmHoursForm(store, false, a.Why, a.OpenWeb, Draw);
        _voicemail = new PmVoicemailForm(store, false, a.Why, Draw);
        store.Changed += Draw;
        store.Message += key => toast(SsText.T(key));
    }

    public const string HeaderBack = "\uE72B";
    public StackPanel Root { get; } = new() { Margin = new Thickness(16, 8, 16, 16) };

    public void Render(PmRuleView v)
    {
        // Asks the store once per visit, and again whenever it is not ready.
        if (!_requested || _store.Load != PbxHubLoad.Ready)
        {
            _requested = true;
            // The reload is not awaited. The Draw below shows the current load state, and the
            // store's Changed event redraws when the reload lands.
            _store.ReloadAsync();
        }
        Draw();
    }

    /// <summary>Leaving the screen clears the store; reopening fetches again.</summary>
    public void Wipe()
    {
        // Clearing the flag makes the next Render fetch again, even if the store is ready.
        _requested = false;
        _store.Wipe();
    }

    private void Draw()
    {
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmRuleHoursTitle")));
        // Loading, Offline and Revoked stop before the forms. Any other state, Ready included,
        // draws both panels.
        switch (_store.Load)
        {
            case PbxHubLoad.Loading:
                Root.Children.Add(Kit.Caption(SsText.T("pmLoading")));
                return;
            case PbxHubLoad.Unavailable:
                Root.Children.Add(Kit.Text(SsText.T("pmErrOffline"), "Garvora.Text.Body"));
                Root.Children.Add(Kit.TextButton(SsText.T("pmRetry"), "pm_rule_hours_retry",
                    () => _store.ReloadAsync()));
                return;
            case PbxHubLoad.Revoked:
                Root.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked"), "Garvora.Text.Body"));
                return;
        }
        Root.Children.Add(_hours.Build().TestId(PhoneUiElements.Id(PhoneUiElement.PmWizardHours)));
        Root.Children.Add(_voicemail.Build().TestId(PhoneUiElements.Id(PhoneUiElement.PmWizardVoicemail)));
    }
}
