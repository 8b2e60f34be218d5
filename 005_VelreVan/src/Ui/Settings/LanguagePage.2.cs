/*
 * Lets the user pick the app language from a searchable list. The "system" option appears only
 * while the search is empty. Typing re-renders just the list through a property-change hook set in
 * Init. Picking a row closes the page and applies the language when it differs from the stored
 * preference. It then runs the optional callback.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Brand;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Strings;

namespace VelreVan.Ui.Settings;

/// Выбор языка приложения. `Language == null` — «Как в системе».
public sealed class LanguagePage : PhonePage
{
    /// <summary>
    /// Test id of the "as in system" row; that row's flag uses the system language tag.
    /// </summary>
    const string SystemId = "settings-language-system";

    /// <summary>
    /// Set only by the host constructor; null when the page is opened from the shell.
    /// </summary>
    readonly Action? _picked;
    readonly SearchBox _search = new();
    readonly StackPanel _list = new();

    public LanguagePage(PhoneShell shell) : base(shell, PhoneScreen.Language, "settings-language-sheet") => Init();

    /// `picked` зовётся ПОСЛЕ ухода с этой страницы и смены языка.
    public LanguagePage(PhoneHost host, Action picked) : base(host, PhoneScreen.Language, "settings-language-sheet")
    {
        _picked = picked;
        Init();
    }

    void Init()
    {
        _search.TestId("settings-language-search");
        // Only the list is rebuilt on each text change, so the search box itself stays in place
        // while typing.
        DependencyPropertyDescriptor.FromProperty(SearchBox.TextProperty, typeof(SearchBox))
            .AddValueChanged(_search, (_, _) => RenderList());
    }

    /// Подпись для строки настроек: название выбранного языка, для «Как в системе» — эта подпись
    /// вместе с названием системного языка.
    public static string CurrentTag(PhoneHost host) => host.Prefs.Language ?? GarvoraLanguage.System;
    /// <summary>
    /// If no name is found for the stored language, the label joins the system-option text with the
    /// system language's name, dropping either part when empty.
    /// </summary>
    public static string CurrentLabel(PhoneHost host) =>
        GarvoraLanguage.Of(host.Prefs.Language)?.Name
        ?? string.Join(" · ", new[] { PhoneStrings.LangSystem, GarvoraLanguage.Of(GarvoraLanguage.System)?.Name }
            .Where(s => !string.IsNullOrEmpty(s)));

    protected override void Render()
    {
        Body.Children.Clear();
        Body.Children.Add(Kit.Caption(PhoneStrings.LangHint));
        _search.Margin = new(0, 12, 0, 8);
        AutomationProperties.SetName(_search, UiStrings.Search);
        Body.Children.Add(_search);
        Body.Children.Add(_list);
        RenderList();
    }

    /// Строки языков по запросу поиска; выбранная — текущий язык из настроек.
    void RenderList()
    {
        _list.Children.Clear();
        var current = Host.Prefs.Language;
        // Whitespace-only input counts as empty, so the system row comes back.
        var q = _search.Text?.Trim() ?? "";
        var rows = new List<UIElement>();
        if (q.Length == 0)
            rows.Add(Option(PhoneStrings.LangSystem, GarvoraLanguage.Of(GarvoraLanguage.System)?.Name,
                current is null, SystemId, null, GarvoraLanguage.System));
        // Sorting by self-name with invariant, case-insensitive order keeps the list order
        // independent of the current UI culture.
        foreach (var l in GarvoraLanguages.All
                     .Where(l => Matches(l, q))
                     .OrderBy(l => l.Name, StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase)))
            rows.Add(Option(l.Name, null, current == l.Code, "settings-language-" + l.Code, l.Code, l.Code));
        // When nothing matches and the system row is hidden by a query, an empty state replaces
        // the group.
        if (rows.Count == 0) { _list.Children.Add(new EmptyState { Title = UiStrings.NothingFound }); return; }
        _list.Children.Add(Kit.Group(null, rows, 0));
    }

    // `l.Name` — самоназвание языка; запрос по-английски должен находить и такое
    // («German» → Deutsch), поэтому ищем и по английскому имени культуры тега.
    static bool Matches(GarvoraLanguageInfo l, string q) =>
        q.Length == 0
        || l.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
        || l.Code.StartsWith(q, StringComparison.OrdinalIgnoreCase)
        || SafeEnglishName(l.Tag)?.Contains(q, StringComparison.OrdinalIgnoreCase) == true;

    /// Неизвестный тег локали даёт null, а не падение экрана настроек.
    static string? SafeEnglishName(string tag)
    {
        try { return CultureInfo.GetCultureInfo(tag).EnglishName; }
        catch (CultureNotFoundException) { return null; }
    }

    UIElement Option(string title, string? subtitle, bool selected, string testId, string? code, string flagTag)
    {
        // IsChecked is set before the Checked handler is attached, so building the list does not
        // trigger Pick.
        var radio = Kit.Radio(new()
        {
            IsChecked = selected,
            GroupName = "phone-language",
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 48,
            Margin = new(16, 2, 16, 2)
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Text(title, "Garvora.Text.Body"));
        if (subtitle is not null) text.Children.Add(Kit.Caption(subtitle));
        // Флаг перед самоназванием языка.
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var flag = LanguageFlag.Of(flagTag, 24, 18);
        flag.Margin = new(0, 0, 12, 0);
        content.Children.Add(flag);
        content.Children.Add(text);
        radio.Content = content;
        radio.TestId(testId);
        AutomationProperties.SetName(radio, subtitle is null ? title : title + ", " + subtitle);
        // Checked fires only when a radio becomes checked, so clicking the already selected row
        // does not call Pick.
        radio.Checked += (_, _) => Pick(code);
        return radio;
    }

    void Pick(string? code)
    {
        Stack?.Pop(this);                 // выбор строки закрывает лист
        // Picking the language that is already stored skips ApplyLanguage, but the callback still
        // runs. If Stack is null, the page is not popped.
        if (code != Host.Prefs.Language)
            SettingsPage.ApplyLanguage(Host, code);
        _picked?.Invoke();
    }
}
