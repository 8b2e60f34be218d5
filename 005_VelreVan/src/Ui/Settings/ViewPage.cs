/*
 * Builds the view settings screen from the current preference value and rebuilds the whole body
 * after every change. Each preset, segment and toggle creates a new preference value and passes it
 * to Set, which stores it through the host, renders again and raises a toast whose undo puts the
 * earlier value back. The list of controls and the preview use the same Supported filter, so the
 * preview never lists an element the screen does not offer. The colourful call background switch
 * is the exception: it writes its own host preference directly, so it gets no re-render and no
 * undo toast.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Settings;

/// <summary>What the app shows: a few pre-made sets and the knobs underneath,
/// with a preview built from the same model. Every change can be taken back
/// from the toast it raises.</summary>
public sealed class ViewPage : PhonePage
{
    public ViewPage(PhoneShell shell) : base(shell, PhoneScreen.View, "view_settings")
    {
    }

    /// <summary>
    /// Read fresh on each access. Click handlers use P instead of the snapshot p taken in Render,
    /// so they build on the value current at click time.
    /// </summary>
    private PhoneUiPrefs P => Host.View;

    /// <summary>
    /// Only the "done" action closes the page. Every other header action gets null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a) =>
        a.Action == "done" ? () => Stack?.Pop(this) : null;

    /// <summary>One change, always the whole preference value. The toast takes it
    /// back.</summary>
    private void Set(PhoneUiPrefs next)
    {
        // An unchanged value does nothing, so no toast appears whose undo would have no effect.
        if (next == P)
            return;

        // Captured before the write so the toast can restore it. Undo writes this whole value,
        // which also drops any changes made after this toast was raised.
        var before = P;
        Host.SetView(next);
        // The controls were built from an older snapshot, so they must be rebuilt to show the new
        // value.
        Render();

        GarvoraToasts.Show(
            this,
            PhoneStrings.ViewChanged,
            PhoneStrings.Undo,
            () =>
            {
                Host.SetView(before);
                Render();
            });
    }

    protected override void Render()
    {
        Body.Children.Clear();

        var p = P;

        // ---- the sets ---------------------------------------------------------
        Body.Children.Add(Kit.Text(PhoneStrings.PresetSection, "Garvora.Text.Headline"));
        // A customized view keeps its base preset and names it, for example "customized from" plus
        // that preset's label.
        if (p.IsCustomized)
        {
            var customized = Kit.Text(
                PhoneStrings.CustomizedByYou(PhoneStrings.Table.Get(PhoneUiPresets.LabelKey(p.Preset))),
                "Garvora.Text.Title",
                4);
            customized.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            Body.Children.Add(customized.TestId("view_customized"));
        }

        // Adds one radio per preset enum value, with test ids such as "preset_" plus the preset
        // id.
        Body.Children.Add(Kit.Group(null, System.Enum.GetValues<PhoneUiPreset>()
            .Select(x => Preset(x, p, "preset_" + PhoneUiPresets.Id(x))), 8));
        // The saved custom view is offered only while one exists and the current view is not
        // already customized.
        if (p.Saved is not null && !p.IsCustomized)
        {
            var restore = Kit.Button(
                PhoneStrings.MyCustomView,
                wide: false,
                testId: "view_restore_saved",
                onClick: () => Set(P.RestoreSaved()));
            restore.HorizontalAlignment = HorizontalAlignment.Stretch;
            restore.MinHeight = 48;
            restore.Margin = new Thickness(0, 8, 0, 0);
            Body.Children.Add(restore);
        }

        // ---- the two ways of working with the size of things ------------------
        Body.Children.Add(Kit.Text(PhoneStrings.ComfortTitle, "Garvora.Text.Headline", top: 20));

        Body.Children.Add(Kit.Label(PhoneStrings.SizeTitle));
        // The arguments are the values, the current value, a label per value, the change handler,
        // the control's test id and a test id per value.
        Body.Children.Add(Kit.Segmented(
            System.Enum.GetValues<PhoneUiSize>(),
            p.Size,
            x => PhoneStrings.Table.Get(PhoneUiSizes.LabelKey(x)),
            x => Set(P with { Size = x }),
            "view-size",
            x => "size_" + PhoneUiSizes.Id(x)));

        Body.Children.Add(Kit.Label(PhoneStrings.ZoomTitle));
        Body.Children.Add(Kit.Caption(PhoneStrings.ZoomHint).TestId("view_scale"));
        // Each percent is divided by 100 and shown as a culture-formatted whole percentage. For
        // example, 125 becomes 1.25 and is shown as "125 %" or "125%", depending on the UI
        // culture.
        Body.Children.Add(Kit.Segmented(
            System.Enum.GetValues<PhoneUiScale>(),
            p.Scale,
            x => (PhoneUiScales.Percent(x) / 100d).ToString("P0", CultureInfo.CurrentUICulture),
            x => Set(P with { Scale = x }),
            "view-scale",
            x => "scale_" + PhoneUiScales.Id(x)));

        Body.Children.Add(Kit.Label(PhoneStrings.ThemeTitle));
        Body.Children.Add(Kit.Segmented(
            System.Enum.GetValues<PhoneUiTheme>(),
            p.Theme,
            x => PhoneStrings.Table.Get(PhoneUiThemes.LabelKey(x)),
            x => Set(P with { Theme = x }),
            "view-theme",
            x => "theme_" + PhoneUiThemes.Id(x)));

        Body.Children.Add(Kit.Label(PhoneStrings.StartTabTitle));
        Body.Children.Add(Kit.Segmented(
            PhoneTabs.All,
            p.StartTab,
            x => PhoneStrings.Table.Get(PhoneTabs.LabelKey(x)),
            x => Set(P with { StartTab = x }),
            "view-start",
            x => "start_" + PhoneTabs.Id(x)));

        var colorfulCallBg = new StackPanel();
        colorfulCallBg.Children.Add(Kit.Label(PhoneStrings.SettingsCallScreenTitle));
        // This switch bypasses Set. The toggle is saved to Host.Prefs at once, with no re-render
        // and no undo toast.
        colorfulCallBg.Children.Add(Kit.Group(null, [Kit.SwitchRow(
            PhoneStrings.SettingsColorfulBackground,
            PhoneStrings.SettingsColorfulBackgroundHint,
            Host.Prefs.ColorfulCallBackground,
            "view_colorful_call_background_switch",
            on => Host.Prefs.ColorfulCallBackground = on)], 0));
        Body.Children.Add(colorfulCallBg.TestId("view_colorful_call_background"));

        Body.Children.Add(Preview(p, "view_preview"));

        // ---- what to show -----------------------------------------------------
        Body.Children.Add(Kit.Text(PhoneStrings.WhatToShow, "Garvora.Text.Headline", top: 20));
        // Groups appear in enum order. A group whose elements are all unsupported is left out
        // entirely, title included.
        foreach (var g in System.Enum.GetValues<PhoneUiGroup>())
        {
            // Only what this app supports is offered.
            var controls = PhoneUiElements.Adjustable(g).Where(Supported).ToList();
            if (controls.Count == 0)
                continue;

            // A group without a label key gets its controls but no heading.
            var title = PhoneUiGroups.LabelKey(g) switch
            {
                {} key => PhoneStrings.Table.Get(key),
                _ => null,
            };
            if (title is not null)
                Body.Children.Add(Kit.GroupLabel(title, 16));

            // Call screen changes take effect with the next call.
            if (g == PhoneUiGroup.Call)
                Body.Children.Add(Kit.Caption(PhoneStrings.CallChangesNextCall));

            Body.Children.Add(Kit.Group(null, controls.Select(
                e => Control(e, p, "toggle_" + PhoneUiElements.Id(e))), 4));
        }

        var reset = Kit.Button(
            PhoneStrings.ResetPreset,
            wide: false,
            testId: "view_reset",
            onClick: () => Set(P.ResetToPreset()));
        // A reset only makes sense once the view differs from its preset, so the button stays
        // disabled until then.
        reset.IsEnabled = p.IsCustomized;
        reset.HorizontalAlignment = HorizontalAlignment.Stretch;
        reset.MinHeight = 48;
        reset.Margin = new Thickness(0, 16, 0, 0);
        Body.Children.Add(reset);
    }

    /// <summary>A preset as a radio button: its name with its hint below.</summary>
    private UIElement Preset(PhoneUiPreset x, PhoneUiPrefs p, string testId)
    {
        var title = PhoneStrings.Table.Get(PhoneUiPresets.LabelKey(x));
        var hint = PhoneStrings.Table.Get(PhoneUiPresets.HintKey(x));

        var face = new StackPanel();
        face.Children.Add(Kit.Text(title, "Garvora.Text.Title"));
        face.Children.Add(Kit.Caption(hint));

        // While the view is customized, no preset is checked. That way, clicking the base preset
        // again still raises Checked and reapplies it.
        var r = new RadioButton
        {
            Content = face,
            GroupName = "view-preset",
            IsChecked = x == p.Preset && !p.IsCustomized,
            MinHeight = 64,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 4, 16, 4),
        };
        // Kit.Radio is applied before the Checked handler is attached at 323. Setting IsChecked in
        // the initializer therefore never triggers a change.
        Kit.Radio(r);
        // Screen readers hear the name and the hint together, because the visual content is a
        // panel rather than plain text.
        AutomationProperties.SetName(r, title + ", " + hint);

        r.Checked += (_, _) => Set(P.SelectPreset(x));

        return r.TestId(testId);
    }

    /// <summary>One element, with the same labels and hints the preview uses.</summary>
    private UIElement Control(PhoneUiElement e, PhoneUiPrefs p, string testId)
    {
        // Falls back to the raw element id when the model has no label key.
        var name = PhoneUiElements.LabelKey(e) is { } k ? PhoneStrings.Table.Get(k) : PhoneUiElements.Id(e);
        var setting = p.Setting(e);
        var hidden = PhoneUiElements.HiddenKey(e) is { } h ? PhoneStrings.Table.Get(h) : null;
        var block = new StackPanel();

        if (PhoneUiElements.Control(e) == PhoneUiControl.Toggle)
        {
            // A limit is appended only while the toggle is on, for example "name · 3". An off
            // toggle shows the hidden hint instead.
            var label = name + (setting.On && setting.Limit is { } l ? " · " + l : "");
            block.Children.Add(Kit.SwitchRow(
                label,
                hintText: setting.On ? null : hidden,
                value: setting.On,
                testId: "view-" + PhoneUiElements.Id(e),
                onChanged: on => Set(P.SetToggle(e, on))));
        }
        else
        {
            var rows = new StackPanel { Margin = new Thickness(16, 8, 16, 8) };
            rows.Children.Add(Kit.Text(name, "Garvora.Text.Body"));

            // An element with no stored mode shows the first mode the model lists for it as
            // selected.
            rows.Children.Add(Kit.Segmented(
                PhoneUiElements.Modes(e),
                setting.Mode ?? PhoneUiElements.Modes(e)[0],
                m => PhoneStrings.Table.Get(PhoneUiModes.LabelKey(m)),
                m => Set(P.SetMode(e, m)),
                "view-" + PhoneUiElements.Id(e)));
            // The hidden text is shown for mode controls whatever mode is chosen, unlike toggles,
            // which show it only when off.
            if (hidden is not null)
                rows.Children.Add(Kit.Caption(hidden));

            block.Children.Add(rows);
        }

        return block.TestId(testId);
    }

    /// <summary>Every previewed line, named from the model rather than copied
    /// from the controls.</summary>
    private static UIElement Preview(PhoneUiPrefs p, string testId)
    {
        var box = new StackPanel();
        // Adds a heading and then one bullet line per previewed element to the shared box.
        void Group(string title, IReadOnlyList<PhoneUiPreview.Line> lines)
        {
            box.Children.Add(Kit.Text(title, "Garvora.Text.Body", 6));
            foreach (var l in lines)
            {
                var name = PhoneUiElements.LabelKey(l.Element) is { } k
                    ? PhoneStrings.Table.Get(k)
                    : PhoneUiElements.Id(l.Element);

                // Lines carrying a limit show it after the name, as "• name · 5".
                box.Children.Add(Kit.Caption("• " + name + (l.Limit is { } n ? " · " + n : "")));
            }
        }

        box.Children.Add(Kit.Text(PhoneStrings.PreviewTitle, "Garvora.Text.Title"));
        // The preview takes the same Supported filter as the controls, so both lists stay in step.
        Group(PhoneStrings.TabHome, PhoneUiPreview.Home(p, Supported));
        Group(PhoneStrings.GroupCall, PhoneUiPreview.Call(p, Supported));

        return Kit.Card(box, 16).TestId(testId);
    }

    /// <summary>An element is offered unless the model lists an exception for it
    /// on this platform.</summary>
    private static bool Supported(PhoneUiElement e) =>
        PhoneUiModel.Exception(PhoneUiElements.Id(e), PhoneUiPlatform.Windows) is null;
}
