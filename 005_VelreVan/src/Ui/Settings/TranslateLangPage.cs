using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelreVan.CallTranslate;
using VelreVan.Settings;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Settings;

/// <summary>Searchable picker for the language calls are translated into. The
/// choice is saved for the signed-in account; a refused write is reported
/// instead of being treated as saved.</summary>
public sealed class TranslateLangPage : PhonePage
{
    private readonly TextBox _search = new() { FontSize = 16, MinHeight = 36 };
    private readonly StackPanel _list = new();
    /// <summary>
    /// Rebuilt on every Render from the whole catalogue, keyed by code; rows look their label up
    /// here, so a code missing from the catalogue would throw.
    /// </summary>
    private Dictionary<string, string> _names = [];

    private bool _saving;

    public TranslateLangPage(PhoneShell shell)
        : base(shell, PhoneScreen.Language, "translate-picker")
    {
        _search.TestId("translate-search").A11yName(PhoneStrings.CtrSearch);
        // Each keystroke rebuilds the whole list; the query is read again from the box, never
        // cached.
        _search.TextChanged += (_, _) => RenderList();
    }

    protected override string PageTitle => PhoneStrings.CtrSetLangTitle;

    private XferHub Hub => XferHub.Of(Shell);

    protected override void Render()
    {
        Body.Children.Clear();
        var ui = CallTranslateHub.UiTagOf(Host);

        _names = CallTranslateLanguages.All.ToDictionary(
            l => l.Code,
            l => CallTranslateLogic.Label(l, ui));

        Body.Children.Add(Kit.Caption(PhoneStrings.CtrSearch));
        Body.Children.Add(_search);
        Body.Children.Add(_list);
        Body.Children.Add(Kit.Caption(PhoneStrings.CtrSetLangHint, 12));
        RenderList();

        // Focus the search box so typing filters the list right away.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Func<bool>(() => _search.Focus()));
    }

    /// <summary>Rows: the reset to the default language (only while the query is
    /// empty), then the recently chosen languages from <see cref="CallTranslateLogic.Pick"/>
    /// and the matching languages of the catalogue.</summary>
    private void RenderList()
    {
        _list.Children.Clear();
        // Without translation state there is nothing to mark as selected, so the list stays empty
        // rather than showing rows that could not be saved.
        if (Hub.Lang is not { } translate)
            return;

        var pick = CallTranslateLogic.Pick(
            new PrefsTranslateMemory(Host.Prefs, () => Host.Sub).Recent,
            _search.Text,
            l => _names[l.Code]);

        // The reset row only shows while no query is typed.
        if (_search.Text.Trim().Length == 0)
        {
            // This row passes a null code, which clears the choice; it counts as selected exactly
            // when no language is set.
            _list.Children.Add(Row(PhoneStrings.CtrSetLangAsLocation(
                    CallTranslateHub.Of(Shell).LangName(translate.Default)),
                translate.Lang is null, "translate-lang-default", translate.Default, null));
        }

        if (pick.Recent.Count > 0)
        {
            _list.Children.Add(Kit.Label(PhoneStrings.CtrRecent, 12));
            foreach (var lang in pick.Recent)
            {
                _list.Children.Add(Row(
                    _names[lang.Code],
                    lang.Code == translate.Lang,
                    PhoneTranslateModel.AnchorLang(lang.Code) + "-recent",
                    lang.Code,
                    lang.Code));
            }

            // The "all languages" heading only appears when a recent block sits above it to
            // separate from.
            _list.Children.Add(Kit.Label(PhoneStrings.CtrAllLangs, 12));
        }

        foreach (var lang in pick.All)
        {
            _list.Children.Add(Row(
                _names[lang.Code],
                lang.Code == translate.Lang,
                PhoneTranslateModel.AnchorLang(lang.Code),
                lang.Code,
                lang.Code));
        }

        // The empty-result caption depends only on the catalogue matches, so it shows even if
        // recent rows were listed.
        if (pick.All.Count == 0)
            _list.Children.Add(Kit.Caption(PhoneStrings.CtrNoMatch, 12));
    }

    private Button Row(string title, bool selected, string testId, string flag, string? code) =>
        CallTranslateSheet.LangRow(title, selected, testId, flag, () => _ = PickAsync(code));

    /// <summary>Saves the choice (<c>null</c> goes back to the default) and leaves.
    /// A 403 means the account cannot be changed from here and says so; any other
    /// failure is reported as such.</summary>
    private async Task PickAsync(string? code)
    {
        // Drops taps while a save is in flight, so a double click cannot send two writes.
        if (_saving)
            return;

        _saving = true;
        var err = await Hub.SetLangAsync(code);
        // Cleared before the result is checked, so after a failure the user can pick again at
        // once.
        _saving = false;
        if (err is null)
            Stack?.Pop(this);
        else
            GarvoraToasts.Show(Shell, err.Status == 403
                ? PhoneStrings.CtrSetLangReadOnly
                : PhoneStrings.CtrSetLangFailed);
    }
}
