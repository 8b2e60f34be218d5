using VelreVan.CallTranslate;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelreVan.Ui;

/// <summary>
/// The dial pad's translate button:
/// <list type="bullet">
/// <item>
/// The icon, with a badge for the chosen language; the badge and the brand-coloured
/// icon show only while a language applies.
/// </item>
/// <item>
/// When the server does not allow translation the icon is dimmed, and a click
/// explains why instead of opening the picker.
/// </item>
/// <item>
/// The picker stores the choice for the signed-in user; "as PBX" clears it.
/// </item>
/// </list>
/// The UI sends the chosen codes and reads one verdict; no translation, no
/// language detection and no plan decision is re-implemented here.
/// </summary>
internal sealed class DialTranslateUi
{
    /// <summary>The icon.</summary>
    internal const string Glyph = "\uE8C1";

    /// <summary>
    /// Opacity of the dimmed icon while translation is not allowed.
    /// </summary>
    const double DisabledOpacity = 0.38;

    readonly PhoneShell _shell;
    /// <summary>
    /// Null when there is no account, the cloud is not allowed here, or the last ask failed;
    /// Available reads it as not allowed.
    /// </summary>
    TranslateStatus? _status;

    /// <summary>Last known choice; null = as PBX.</summary>
    string? _choice;

    /// <summary>Bumped on every ask - an answer to an older ask must not land.</summary>
    int _ask;

    /// <summary>The icon when no language applies.</summary>
    readonly GarvoraIcon _icon = new() { Glyph = Glyph };

    /// <summary>The same glyph in the brand colour, shown while a language applies.</summary>
    readonly GarvoraIcon _iconOn = new() { Glyph = Glyph };

    readonly TextBlock _badgeText = new()
    {
        FontSize = 9,
        FontWeight = FontWeights.SemiBold,
        Foreground = Brushes.White,
    };

    readonly Border _badge;

    public DialTranslateUi(PhoneShell shell)
    {
        this._shell = shell;

        // The negative margin lets the badge overhang the icon's top-right corner; it ignores hits
        // so clicks reach the button.
        _badge = new Border
        {
            Child = _badgeText,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(3, 0, 3, 0),
            MinWidth = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, -10, 0),
            IsHitTestVisible = false,
        };

        _badge.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Brand.Brush");
        _badgeText.HorizontalAlignment = HorizontalAlignment.Center;
        _iconOn.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");

        // Both icons and the badge share one grid cell; Render shows exactly one icon at a time.
        var canvas = new Grid();
        canvas.Children.Add(_icon);
        canvas.Children.Add(_iconOn);
        canvas.Children.Add(_badge);

        // One of the dial pad's quiet circle chips (the chips' surface tokens).
        Button = PhoneChips.FieldIcon(
            Glyph,
            PhoneStrings.DtButton,
            PhoneUiElements.Id(PhoneUiElement.DialTranslate),
            OnClick);

        // Replaces the chip's own content with the layered icon and badge.
        Button.Content = canvas;

        Render();
    }

    public Button Button {
        get;
    }

    /// <summary>
    /// Whether a call can translate now - otherwise the icon is dimmed and a click
    /// explains why.
    /// </summary>
    public bool Available => DialTranslate.Available(_status);

    PhoneHost Host => _shell.Host;

    string UiTag => CallTranslateHub.UiTagOf(Host);

    /// <summary>The language to send for a call to <paramref name="number"/>.</summary>
    public string? LangFor(string number) =>
        DialTranslate.CallLang(_choice, null, CallVia.IsExternal(number), Available);

    /// <summary>The request's header lines - none when nothing applies.</summary>
    public IReadOnlyList<(string Name, string Value)> HeadersFor(string number) =>
        DialTranslate.Headers(null, LangFor(number));

    /// <summary>Re-read the choice and ask the server whether translation is allowed.</summary>
    public void Refresh()
    {
        _choice = Host.Sub is { } sub ? Host.Prefs.TranslateDial(sub) : null;
        // The ask number is taken before any early return, so an earlier ask still in flight
        // cannot overwrite the cleared status.
        var ask = ++_ask;

        if (Host.Connector.Account is not { } account
            || !CallTranslateLogic.CloudAllowed(Host.Api.ApiRoot))
        {
            _status = null;
            Render();
            return;
        }

        // Renders with the old status right away; the answer renders again when it arrives.
        Render();
        _ = AskAsync(account.OwnerId, account.LocationId, ask);
    }

    /// <summary>Drops any answer still on its way.</summary>
    public void Forget() => _ask++;

    async Task AskAsync(string ownerId, string locationId, int ask)
    {
        TranslateStatus? status;
        try { status = await Host.Api.MyTranslateDialAsync(ownerId, locationId, UiTag); }
        catch (Exception) { status = null; }   // no answer, no status

        // Dropped if the account changed or a newer ask was made meanwhile.
        if (ask != _ask || Host.Connector.Account is not { } now
            || now.OwnerId != ownerId || now.LocationId != locationId)
            return;

        _status = status;
        Render();
    }

    void Render()
    {
        var available = Available;
        // The badge depends on Available as well as the choice, so a disallowed plan never shows a
        // chosen language.
        var badge = available ? DialTranslate.Badge(_choice) : null;

        // Empty text keeps the collapsed badge from showing a stale language.
        _badgeText.Text = badge ?? "";
        _badge.Visibility = badge == null ? Visibility.Collapsed : Visibility.Visible;
        _icon.Opacity = available ? 1 : DisabledOpacity;

        // The brand-coloured icon shows together with the badge.
        _icon.Visibility = badge == null ? Visibility.Visible : Visibility.Collapsed;
        _iconOn.Visibility = badge == null ? Visibility.Collapsed : Visibility.Visible;

        var tip = available && _choice is { } c ? PhoneStrings.DtButtonOn(ChoiceName(c))
            : PhoneStrings.DtButton;

        Button.ToolTip = tip;
        AutomationProperties.SetName(Button, tip);
    }

    string ChoiceName(string choice) => choice switch
    {
        "off" => PhoneStrings.DtOff,
        "auto" => PhoneStrings.CtrAuto,
        _ => CallTranslateLanguages.ByCode(choice) is { } l ? CallTranslateLogic.DisplayName(l, UiTag) : choice,
    };

    void OnClick()
    {
        if (Available) { _ = PickAsync(); return; }

        // Disabled: it says why, so it is not a dead button.
        _ = WarnAsync();
        // A click on a dimmed button re-asks, so a plan change is picked up without waiting for
        // another refresh.
        Refresh();
    }

    Task WarnAsync() => GarvoraDialogs.ShowAsync(_shell, new GarvoraDialog
    {
        Title = PhoneStrings.DtNotEnabled,
        Content = GarvoraDialogs.Message(PhoneStrings.DtNotEnabledHint),
        PrimaryText = PhoneStrings.DtGotIt,
        ShowSecondary = false,
    }.TestId("dial-translate-unavailable"));

    async Task PickAsync()
    {
        if (Host.Sub is not { } sub) return;

        var ui = UiTag;

        var names = CallTranslateLanguages.All
            .ToDictionary(l => l.Code, l => CallTranslateLogic.Label(l, ui));

        var recent = Host.Prefs.TranslateRecent(sub);
        var selected = _choice;

        string? picked = null;
        // The dialog's only button is Cancel, and closing without a row leaves done false, so the
        // stored choice is left alone.
        bool done = false;      // set only when a row is picked; Cancel leaves it false
        var dialog = new GarvoraDialog { Title = PhoneStrings.DtTitle, PrimaryText = PhoneStrings.Cancel, ShowSecondary = false };
        var search = new TextBox { FontSize = 16, MinHeight = 36, Margin = new Thickness(0, 4, 0, 4) }.TestId("dial-translate-search").A11yName(PhoneStrings.CtrSearch);
        var list = new StackPanel();

        search.TextChanged += (_, _) => Fill();

        void Fill()
        {
            list.Children.Clear();

            // The as-PBX, off and auto rows appear only with an empty search; typed text shows
            // matching languages only.
            if (search.Text.Trim().Length == 0)
            {
                list.Children.Add(Swatch(PhoneStrings.DtAsPbx, selected == null, "dial-translate-as-pbx", flag: "", value: null));
                list.Children.Add(Swatch(PhoneStrings.DtOff, selected == "off", "dial-translate-off", flag: "", value: "off"));
                list.Children.Add(Swatch(PhoneStrings.CtrAuto, selected == "auto", "translate-lang-auto", flag: "", value: "auto"));
            }

            // The names dictionary is keyed by every language code, so indexing it assumes Pick
            // returns only languages from All.
            var pick = CallTranslateLogic.Pick(recent, search.Text, l => names[l.Code]);

            if (pick.Recent.Count > 0)
            {
                list.Children.Add(Kit.Label(PhoneStrings.CtrRecent, top: 12));

                foreach (var l in pick.Recent)
                    list.Children.Add(Swatch(names[l.Code], l.Code == selected, PhoneTranslateModel.AnchorLang(l.Code) + "-recent", l.Code, l.Code));

                list.Children.Add(Kit.Label(PhoneStrings.CtrAllLangs, top: 12));
            }

            foreach (var l in pick.All)
                list.Children.Add(Swatch(names[l.Code], l.Code == selected, PhoneTranslateModel.AnchorLang(l.Code), l.Code, l.Code));

            if (pick.All.Count == 0)
                list.Children.Add(Kit.Caption(PhoneStrings.CtrNoMatch, top: 12));
        }

        UIElement Swatch(string title, bool on, string testId, string flag, string? value) =>
            CallTranslateSheet.LangRow(title, on, testId, flag, () => { picked = value; done = true; dialog.RequestClose(false); });

        var content = new StackPanel()
            .TestId("dial-translate-sheet");

        var hint = Kit.Caption(PhoneStrings.DtHint);
        hint.TextWrapping = TextWrapping.Wrap;

        content.Children.Add(hint);
        content.Children.Add(Kit.Caption(PhoneStrings.CtrSearch, top: 8));
        content.Children.Add(search);

        content.Children.Add(new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Fill();
        dialog.Content = content;

        await GarvoraDialogs.ShowAsync(_shell, dialog);

        // If the user signed out or switched while the picker was open, the pick is dropped rather
        // than stored for someone else.
        if (!done || Host.Sub != sub) return;

        // Stored for the signed-in user, then read back so the icon shows what was kept.
        Host.Prefs.SetTranslateDial(sub, picked);
        // Reading back means the icon reflects what Prefs actually kept, not what was picked.
        _choice = Host.Prefs.TranslateDial(sub);
        Render();
    }
}
