// Stand-in for the maker's view personalization library (Garvora.UiPersonalization.Wpf): a plain
// panel for the phone's view page: the view in use, a reset when it was customized, the switch to
// sync it with the account, and the sync's state with its fix.
using System.Windows;
using System.Windows.Controls;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.UiPersonalization.Wpf;

/// <summary>The panel's texts in one language, from the library's string table.</summary>
public sealed class PersonalizationStrings
{
    private static readonly GarvoraStringTable Table =
        new(typeof(PersonalizationStrings).Assembly, "Garvora.UiPersonalization.Strings", "personalization");

    private readonly string _language;

    private PersonalizationStrings(string language) => _language = language;

    public static PersonalizationStrings ForLanguage(string language) => new(language);

    public string Get(string key) => Table.Get(key, _language);

    public string Customized => Get(nameof(Customized));
    public string Reset => Get(nameof(Reset));
    public string SyncWithAccount => Get(nameof(SyncWithAccount));
    public string Synced => Get(nameof(Synced));

    /// <summary>The text of a problem, by its code.</summary>
    public string Problem(UiProblem p) => Get("Problem_" + p.Code);

    /// <summary>The label of a fix.</summary>
    public string Fix(ProblemFix f) => Get("Fix_" + f);
}

/// <param name="PresetLabel">The name of the view in use.</param>
/// <param name="IsCustomized">The view was changed from its preset.</param>
/// <param name="OptedIn">The person agreed to sync the view.</param>
/// <param name="State">Where the sync stands.</param>
/// <param name="CanOptIn">Sync may be offered on this device.</param>
public sealed record ViewPanelModel(string PresetLabel, bool IsCustomized, bool OptedIn, SyncGate.State State, bool CanOptIn);

public class ViewPersonalizationPanel : StackPanel
{
    private readonly PersonalizationStrings _strings;
    private readonly Action _reset;
    private readonly Action<bool> _setOptIn;
    private readonly Func<ProblemFix, bool> _canFix;
    private readonly Action<ProblemFix> _fix;

    public ViewPersonalizationPanel(PersonalizationStrings strings, Action reset, Action<bool> setOptIn,
        Func<ProblemFix, bool> canFix, Action<ProblemFix> fix)
    {
        _strings = strings;
        _reset = reset;
        _setOptIn = setOptIn;
        _canFix = canFix;
        _fix = fix;
        this.TestId("ui_personalization");
    }

    public void Render(ViewPanelModel m)
    {
        Children.Clear();
        var view = Controls.Text(m.IsCustomized ? m.PresetLabel + " · " + _strings.Customized : m.PresetLabel);
        Children.Add(view.TestId("uip_view"));
        if (m.IsCustomized) Children.Add(Controls.TextButton(_strings.Reset, "uip_reset", _reset));
        if (m.CanOptIn)
            Children.Add(Controls.Switch(_strings.SyncWithAccount, null, m.OptedIn, "uip_sync", _setOptIn));
        switch (m.State)
        {
            case SyncGate.State.Ready when m.OptedIn:
                Children.Add(Controls.Caption(_strings.Synced).TestId("uip_state"));
                break;
            case SyncGate.State.Blocked b:
                Children.Add(Controls.Caption(_strings.Problem(b.Problem)).TestId("uip_state"));
                if (b.Problem.Fix != ProblemFix.None && _canFix(b.Problem.Fix))
                {
                    var f = b.Problem.Fix;
                    Children.Add(Controls.TextButton(_strings.Fix(f), "uip_fix", () => _fix(f)));
                }
                break;
        }
    }
}
