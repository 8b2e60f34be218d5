/*
 * Shows a searchable, alphabetically sorted list of languages, each as a flagged radio row, plus a
 * "system language" entry while the search is empty. `Init` runs once and wires the search box so
 * typing rebuilds only the list. `Render` puts the same search box and list panel back into `Body`
 * on each call. Checking a row calls `Pick`, which closes the page, applies the language only if
 * it differs from the stored one, and then runs the optional callback. Static helpers give other
 * screens the current tag and label.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Strings;

namespace VelreVan.Ui.Settings;

/// <summary>Kielen valinta: hakukenttä ja lista kielistä lippuineen.</summary>
public sealed class LanguagePage : PhonePage
{
    /// <summary>
    /// Test id of the system-language row, which maps to a null stored language.
    /// </summary>
    private const string SystemId = "settings-language-system";

    /// <summary>
    /// Null when built through the shell constructor, in which case `Pick` runs no callback.
    /// </summary>
    private readonly Action? _picked;
    private readonly Garvora.UI.Controls.SearchBox _search = new();
    private readonly StackPanel _list = new();

    /// <summary>Valitun kielen tagi, tai järjestelmän kieli, jos kieltä ei ole valittu.</summary>
    public static string CurrentTag(PhoneHost host) => host.Prefs.Language ?? GarvoraLanguage.System;

    /// <summary>Valitun kielen nimi, tai järjestelmän kielen merkintä sen nimen kera.</summary>
    public static string CurrentLabel(PhoneHost host)
    {
        // When no language is stored or it has no name, this returns the system-language caption
        // joined with the system language's name by " · ". Null or empty parts are dropped, so
        // only the caption remains if that name is missing.
        var what = GarvoraLanguage.Of(host.Prefs.Language)?.Name;
        return what ?? string.Join(" · ",
            new[] { PhoneStrings.LangSystem, GarvoraLanguage.Of(GarvoraLanguage.System)?.Name }
                .Where(s => !string.IsNullOrEmpty(s)));
    }

    public LanguagePage(PhoneShell shell)
        : base(shell, PhoneScreen.Language, "settings-language-sheet")
    {
        Init();
    }

    /// <summary>Ruutu, joka kutsuu <paramref name="picked"/>-toimintoa kielen valinnan jälkeen.</summary>
    public LanguagePage(PhoneHost host, Action picked)
        : base(host, PhoneScreen.Language, "settings-language-sheet")
    {
        _picked = picked;
        Init();
    }

    /// <summary>
    /// The change handler is added here, not in `Render`, because `Render` can run many times and
    /// would stack duplicate handlers on the same search box.
    /// </summary>
    private void Init()
    {
        _search.TestId("settings-language-search");
        DependencyPropertyDescriptor
            .FromProperty(Garvora.UI.Controls.SearchBox.TextProperty, typeof(Garvora.UI.Controls.SearchBox))
            .AddValueChanged(_search, (_, _) => RenderList());
    }

    protected override void Render()
    {
        Body.Children.Clear();
        Body.Children.Add(Kit.Caption(PhoneStrings.LangHint));
        // `_search` and `_list` are reused across renders, which keeps the typed query when the
        // page is re-rendered.
        _search.Margin = new(0, 12, 0, 8);
        AutomationProperties.SetName(_search, UiStrings.Search);
        Body.Children.Add(_search);
        Body.Children.Add(_list);
        RenderList();
    }

    private void RenderList()
    {
        _list.Children.Clear();
        var chosen = Host.Prefs.Language;
        // A null or whitespace-only query becomes empty, which shows every language.
        var query = _search.Text?.Trim() ?? "";
        var children = new List<UIElement>();

        // The system row appears only without a query. It is selected when no language is stored,
        // and its null code clears the preference when picked.
        if (query.Length == 0)
            children.Add(Option(PhoneStrings.LangSystem, GarvoraLanguage.Of(GarvoraLanguage.System)?.Name,
                chosen == null, SystemId, null, GarvoraLanguage.System));

        // Nimet järjestetään kulttuurista riippumatta ja kirjainkoosta välittämättä.
        var comparer = StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.CompareOptions.IgnoreCase);
        foreach (var l in GarvoraLanguages.All.Where(l => Matches(l, query)).OrderBy(l => l.Name, comparer))
            children.Add(Option(l.Name, null, chosen == l.Code, "settings-language-" + l.Code, l.Code, l.Code));

        // An empty `children` list can only occur while searching, since the system row is always
        // added without a query.
        if (children.Count == 0) _list.Children.Add(new EmptyState { Title = UiStrings.NothingFound });
        else _list.Children.Add(Kit.Group(null, children, 0));
    }

    /// <summary>Haku osuu nimeen, koodin alkuun tai kielen englanninkieliseen nimeen, jotta saksan
    /// löytää hakemalla "ger" ("German").</summary>
    private static bool Matches(GarvoraLanguageInfo l, string query)
    {
        if (query.Length == 0) return true;
        // Null for tags that .NET does not recognise, which then can match only by name or code.
        var english = SafeEnglishName(l.Tag);
        return l.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || l.Code.StartsWith(query, StringComparison.OrdinalIgnoreCase)
            || (english?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static string? SafeEnglishName(string tag)
    {
        try { return System.Globalization.CultureInfo.GetCultureInfo(tag).EnglishName; }
        catch (System.Globalization.CultureNotFoundException) { return null; }
    }

    private UIElement Option(string title, string? subtitle, bool selected, string testId,
                             string? code, string flagTag)
    {
        // The shared `GroupName` keeps at most one row checked.
        var rb = Kit.Radio(new System.Windows.Controls.RadioButton
        {
            IsChecked = selected,
            GroupName = "phone-language",
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 48,
            Margin = new(16, 2, 16, 2),
        });
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Kit.Text(title, "Garvora.Text.Body"));
        if (subtitle is not null) body.Children.Add(Kit.Caption(subtitle));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var flag = LanguageFlag.Of(flagTag);
        flag.Margin = new(0, 0, 12, 0);
        row.Children.Add(flag);
        row.Children.Add(body);
        rb.Content = row;
        rb.TestId(testId);
        AutomationProperties.SetName(rb, subtitle is null ? title : $"{title}, {subtitle}");
        // `IsChecked` is set in the initializer before this handler is attached, so building the
        // list does not trigger `Pick` for the selected row.
        rb.Checked += (_, _) => Pick(code);
        return rb;
    }

    /// <summary>
    /// Pops this page off `Stack` if one exists.
    /// </summary>
    private void Pick(string? code)
    {
        Stack?.Pop(this);
        // Picking the already stored language, including null for system, skips re-applying it.
        if (code != Host.Prefs.Language) SettingsPage.ApplyLanguage(Host, code);
        _picked?.Invoke();
    }
}
