/*
 * Builds the home-screen availability row, with three status tiles between a header and a footer,
 * from a presentation projection of the phone data. Build reads PhoneData, asks it for the current
 * presence input, projects it with PresencePresentation.Project and hands the view to Compose,
 * which lays out the header, tiles and footer. Tile presses go back through Press, which asks
 * PresencePresentation.PlanPress what to do. Footer buttons go through FooterAction to the shared
 * PresenceRow. Labels are string keys resolved through Tr and Fmt. Every tile uses one template,
 * built once and cached in a static field.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using VelreVan.Api;
using VelreVan.Home;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.Ui.Settings;
using VelreVan.Ui.Tasks;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace VelreVan.Ui;

// Buttons-as-status: each availability button's own surface and icon say whether it is set.
internal static class PresenceButtonsRow
{
    /// <summary>
    /// Ids for the row and its parts; RowId names the group Build returns, and ButtonsId, FactId,
    /// OperationId, HelpId and AbsentId are set on the elements built below.
    /// </summary>
    public const string RowId = "home.presenceButtons";
    public const string ButtonsId = "presence-buttons";
    public const string OnSiteId = "home.onSite";
    public const string DndId = "home.dnd";
    public const string AutoAnswerId = "home.autoAnswer";
    public const string FactId = "presence-fact";
    public const string OperationId = "presence-operation";
    public const string HelpId = "presence-help";
    public const string AbsentId = "presence-aa-absent";

    /// <summary>
    /// Icon glyphs; Icon pairs one main glyph with an optional corner badge glyph.
    /// </summary>
    private const string Person = "\uE77B";
    private const string Moon = "\uE708";
    private const string Handset = "\uE717";  // Phone
    private const string Check = "\uE73E";
    private const string ArrowOut = "\uE72A";
    private const string Pause = "\uE769";    // Pause
    private const string Blocked = "\uE733";
    private const string Bolt = "\uE945";
    private const string Cross = "\uE711";    // Cancel
    private const string Question = "\uE897";  // Help
    private const string Clock = "\uE823";     // Recent
    private const string ErrorGlyph = "\uE783";
    private const string Dialpad = "\uE75F";

    /// <summary>
    /// The act delegate wraps an async operation and is passed on to Press and FooterAction, so all
    /// row operations started from here run through it.
    /// </summary>
    public static UIElement Build(
        PhoneShell shell,
        Func<Func<Task>, Task> act)
    {
        PhoneData data = shell.Data;
        StackPanel column = new();
        PhoneData owner = data;
        // The dial delegate is installed only when none is set, so later rebuilds keep the first
        // one; it forwards the number to shell.Dial with the three other arguments null.
        if (owner.ServiceDial == null)
        {
            owner.ServiceDial = n => {
                shell.Dial(n, null, null, null);
            };
        }

        // The absent banner is added first, so it sits above everything else while AaAbsentShown
        // is non-null.
        if (data.AaAbsentShown != null)
            column.Children.Add(AbsentBanner(data));

        PresentationInput? input = data.PresenceRowInput();
        // With no presence input the row shows only a caption, and the early return also skips the
        // waiting rows below.
        if (input is null)
        {
            column.Children.Add(Kit.Caption(PhoneStrings.StatusNotKnownYet));
            return TaskGroup.Of(column, RowId, PhoneStrings.AaRowLabel);
        }

        // The view is projected fresh on every Build, and the larger-layout flag comes from the
        // shell's current view size.
        PresencePresentationView v = PresencePresentation.Project(input);
        Compose(
            column, v, shell.View.Size == VelreVan.UiModel.PhoneUiSize.Larger,
            press: b => Press(shell, act, b),
            footer: does => FooterAction(shell, act, does),
            help: anchor => HelpAsync(shell, anchor));

        // One waiting row per unfinished intent.
        PhoneMyExtension? ext = data.Extension;
        foreach (AvailabilityIntent w in data.WaitingOutsideRow())
        {
            // For a Pause intent the fact reports stepped-away or available; for any other kind it
            // reports DND, using DndControl.On when that is non-null and ext.Dnd otherwise. If
            // DndControl is null and Dnd is true, the text is the Dnd label, ": ", then DndIsOn. A
            // missing extension reads as off.
            string fact = w.Kind != AvailabilityKind.Pause
                ? PhoneStrings.Dnd + ": " + ((ext?.DndControl?.On ?? ext?.Dnd) == true ? PhoneStrings.DndIsOn : PhoneStrings.DndIsOff)
                : ext?.SelfPause?.Paused == true ? PhoneStrings.YouSteppedAway : PhoneStrings.YouAreAvailable;
            // Each waiting row's cancel closes over its own intent, so it cancels only that one.
            column.Children.Add(Freshness.Waiting(fact, () => data.CancelWaiting(w)));
        }
        return TaskGroup.Of(column, RowId, PhoneStrings.AaRowLabel);
    }

    internal static string Tr(string key)
    {
        // Upper-cases the first character before lookup, so a key such as "aaStatusChanging" is
        // looked up as "AaStatusChanging"; an empty key throws on key[0].
        return PhoneStrings.Table.Get(char.ToUpperInvariant(key[0]) + key[1..]);
    }

    private static string Fmt(
        string key,
        IReadOnlyDictionary<string, string>? vars,
        Func<string, string, string> value)
    {
        // The template key gets the same capitalization as in Tr. Each variable value passes
        // through the value callback before formatting, and null vars give an empty argument list.
        return PhoneStrings.Table.Format(
            char.ToUpperInvariant(key[0]) + key[1..],
            (vars ?? new Dictionary<string, string>()).Select(kv => (kv.Key, (object?)value(kv.Key, kv.Value))).ToArray());
    }

    // Footer variables: only the action name is a string key.
    private static string FooterVar(string name, string value)
    {
        // Only a non-empty action value is translated; an empty value is returned as is, so Tr
        // never sees an empty key.
        if (name == "action" && value.Length > 0)
            return Tr(value);
        return value;
    }

    /// <summary>
    /// Maps each variable of a tile's accessibility template to display text before Fmt formats the
    /// item status.
    /// </summary>
    private static string A11yVar(string name, string value)
    {
        switch (name)
        {
            case "reason":
                // A reason is translated only when it starts with "aaStatus" (ordinal match); any
                // other reason is already display text.
                return value.StartsWith("aaStatus", StringComparison.Ordinal) ? Tr(value) : value;
            case "consequence":
                // Whitespace separates presentation keys only; join with exact single sentence separators.
                return string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Tr));
            case "time":
                return value;
            default:
                // Any other variable is a key unless it is empty, which is guarded because Tr
                // cannot take an empty key.
                return value.Length == 0 ? value : Tr(value);
        }
    }

    /// <summary>
    /// Read from the current UI culture on every access, so the arrow direction follows culture
    /// changes between builds.
    /// </summary>
    private static bool Rtl => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;
    private static string Arrow => Rtl ? "←" : "→";

    /// <summary>
    /// Lays the projection out without a host.
    /// </summary>
    internal static void Compose(
        Panel col,
        PresencePresentationView v,
        bool larger,
        Action<PresenceButton> press,
        Action<PresenceFooterDoes> footer,
        Action<UIElement> help)
    {
        // Header, tile strip and footer are added in that order, which sets their stacking in the
        // panel; any Panel works, so layout can be tested without a shell.
        col.Children.Add(Header(v, help));
        // Each tile's callback captures its own PresentationButton, so press learns which of the
        // buttons was used.
        ButtonBase[] tiles = v.Buttons.Select(b => Tile(b, () => press(b.Button))).ToArray();
        col.Children.Add(new PresenceTiles(larger, tiles).TestId(ButtonsId));
        col.Children.Add(Footer(v, footer));
    }

    private static void FooterAction(
        PhoneShell shell,
        Func<Func<Task>, Task> act,
        PresenceFooterDoes does)
    {
        PresenceRow row = shell.Data.Row;
        switch (does)
        {
            // Check, Apply and Retry run through act; Cancel and Discard call row.Cancel directly.
            case PresenceFooterDoes.Check:
                act(() => row.CheckAsync());
                break;
            case PresenceFooterDoes.Cancel:
            case PresenceFooterDoes.Discard:
                row.Cancel();
                break;
            case PresenceFooterDoes.Apply:
                act(() => row.ApplyAsync());
                break;
            case PresenceFooterDoes.Retry:
                // Retry re-reads the current input and does nothing when there is none.
                if (shell.Data.PresenceRowInput() is PresentationInput original)
                    act(() => row.RetryAsync(original));
                break;
            // Any other value opens the sound page, matching Footer, where any other action gets
            // the "presence-sound" id.
            default:
                shell.Pages.Push(new SoundPage(shell));
                break;
        }
    }

    private static UIElement Header(PresencePresentationView v, Action<UIElement> onHelp)
    {
        // The help button is docked right before the title is added, so the title, as the last
        // child, fills the space left of it.
        DockPanel head = new() { Margin = new Thickness(0, 0, 0, 4) };
        Button help = new()
        {
            Content = new Garvora.UI.Controls.GarvoraIcon { Glyph = "\uE946" },
            ToolTip = PhoneStrings.AaRowLabel,
            MinWidth = 48,
            MinHeight = 48,
            VerticalAlignment = VerticalAlignment.Center
        };
        help.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        help.TestId(HelpId).A11yName(PhoneStrings.AaRowLabel);
        // The help button passes itself as the anchor for the help dialog.
        help.Click += (_, _) => onHelp(help);
        DockPanel.SetDock(help, Dock.Right);
        head.Children.Add(help);

        StackPanel title = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A stale heading gets a clock glyph before the caption.
        if (v.Heading.Stale)
            title.Children.Add(new Garvora.UI.Controls.GarvoraIcon
            {
                Glyph = Clock,
                FontSize = 14,
                Margin = new Thickness(0, 0, 6, 0)
            });
        // Only the heading key is translated; the identity callback passes its variables through
        // unchanged.
        TextBlock t = Kit.Caption(Fmt(v.Heading.Key, v.Heading.Vars, (_, x) => x));
        t.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(t);
        head.Children.Add(title);
        return head;
    }

    private static ButtonBase Tile(PresentationButton b, Action press)
    {
        TextBlock label = new() { Text = Tr(b.TitleKey), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
        // The status line is built from runs: first the state ("?" when unknown, else the
        // translated state key), then the action. With a state, an action and Arrow set, in a
        // left-to-right culture, the runs are the state, " → " and the action. Without a state, an
        // arrowed action starts with "→ "; without the arrow, a space is added only after a state.
        if (b.StateUnknown)
        {
            // An unknown state renders as "?".
            status.Inlines.Add(new Run("?") { FontWeight = FontWeights.SemiBold });
        }
        else if (b.StateKey is not null)
        {
            status.Inlines.Add(new Run(Tr(b.StateKey)) { FontWeight = FontWeights.SemiBold });
        }
        if (b.ActionKey is not null)
        {
            if (b.Arrow)
                status.Inlines.Add(new Run((status.Inlines.Count > 0 ? " " : "") + Arrow + " "));
            else if (status.Inlines.Count > 0)
                status.Inlines.Add(new Run(" "));
            status.Inlines.Add(new Run(Tr(b.ActionKey)));
        }
        // An empty status gets a non-breaking space, so the line still takes a text line's height.
        if (status.Inlines.Count == 0)
            status.Text = "\u00A0";
        status.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");

        var content = new PresenceTileContent(Icon(b), label, status);
        // A known Checked value makes a ToggleButton set before any handler is attached, so
        // construction fires no press; a null Checked gives a plain Button.
        ButtonBase tile = b.Checked is bool c
            ? new ToggleButton { IsChecked = c }
            : new Button();
        tile.Content = content;
        tile.Template = Template();
        tile.MinHeight = 64;
        tile.Padding = new Thickness(8, 10, 8, 10);
        tile.HorizontalAlignment = HorizontalAlignment.Stretch;
        tile.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // A Disabled interaction gets the arrow cursor; every other interaction gets the hand.
        tile.Cursor = b.Interaction == PresenceInteraction.Disabled ? Cursors.Arrow : Cursors.Hand;
        // Tag carries the tone, and the shared template binds its tint layer to Tag.
        tile.Tag = b.Tone;
        // An error icon draws a 2-pixel border in the default border brush.
        tile.BorderThickness = new Thickness(b.Icon == PresenceIcon.Error ? 2 : 1);
        // Accent tone uses the brand brush, Warm the warning brush, and every other tone the plain
        // border brush.
        tile.SetResourceReference(Control.BorderBrushProperty,
            b.Tone == PresenceTone.Accent ? "Garvora.Brand.Brand.Brush"
            : b.Tone == PresenceTone.Warm ? "Garvora.Brand.Warning.Brush" : "Garvora.Brand.Border.Brush");
        tile.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        tile.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        tile.TestId(b.Id);
        // The automation name comes from NameKey, the item status from the accessibility template
        // via A11yVar, and the help text from the explain key or an empty string.
        AutomationProperties.SetName(tile, Tr(NameKey(b.Button)));
        AutomationProperties.SetItemStatus(tile, Fmt(b.A11y.TemplateKey, b.A11y.Vars, A11yVar));
        AutomationProperties.SetHelpText(tile, b.ExplainKey is { } key ? Tr(key) : "");

        if (tile is ToggleButton toggle)
        {
            // Both Checked and Unchecked call press, so every flip of the toggle reports a press.
            toggle.Checked += (_, _) => press();
            toggle.Unchecked += (_, _) => press();
        }
        else
        {
            tile.Click += (_, _) => press();
        }
        return tile;
    }

    /// <summary>
    /// Any button other than OnSite and Dnd maps to the auto-answer key.
    /// </summary>
    private static string NameKey(PresenceButton b) => b switch
    {
        PresenceButton.OnSite => "aaStatusPresence",
        PresenceButton.Dnd => "aaBtnDnd",
        _ => "aaBtnAuto"
    };

    private static FrameworkElement Icon(PresentationButton b)
    {
        // While in progress the icon is a spinner wrapped in its own group; for Dnd the id is
        // "presence-progress-dnd", labelled with the translated "aaStatusChanging".
        if (b.Progress)
        {
            Garvora.UI.Controls.Spinner spinner = new() { Width = 22, Height = 22 };
            string buttonId = b.Button switch
            {
                PresenceButton.OnSite => "onSite",
                PresenceButton.Dnd => "dnd",
                _ => "autoAnswer"
            };
            return TaskGroup.Of(spinner, "presence-progress-" + buttonId, Tr("aaStatusChanging"));
        }
        (string main, string? corner) = b.Icon switch
        {
            PresenceIcon.Here => (Person, Check),
            PresenceIcon.Away => (Person, ArrowOut),
            PresenceIcon.CallsPaused => (Person, Pause),
            PresenceIcon.DndOn => (Moon, Blocked),
            PresenceIcon.DndOff => (Moon, null),
            PresenceIcon.AutoOn => (Handset, Bolt),
            PresenceIcon.AutoOff => (Handset, null),
            PresenceIcon.AutoPaused => (Handset, Pause),
            PresenceIcon.Queued => (Clock, null),
            PresenceIcon.Error => (ErrorGlyph, null),
            PresenceIcon.DeskPhone => (Dialpad, null),
            PresenceIcon.Unavailable => (Moon, Cross),
            _ => (Question, null)
        };

        Grid g = new() { Width = 28, Height = 26 };
        Garvora.UI.Controls.GarvoraIcon m = new() { Glyph = main, FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center };
        // The main glyph takes the danger brush only for the error icon.
        m.SetResourceReference(TextBlock.ForegroundProperty,
            b.Icon == PresenceIcon.Error ? "Garvora.Brand.Danger.Brush" : "Garvora.Brand.TextPrimary.Brush");
        g.Children.Add(m);
        // The corner badge is a 14×14 disc whose radius of 7 makes it round. It sits bottom-right
        // on the surface brush so it covers the main glyph, and its glyph takes the warning brush
        // for Warm tone and the brand brush otherwise.
        if (corner is not null)
        {
            Border disc = new()
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(7),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = new Garvora.UI.Controls.GarvoraIcon { Glyph = corner, FontSize = 9 }
            };
            disc.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
            ((Garvora.UI.Controls.GarvoraIcon)disc.Child)
                .SetResourceReference(TextBlock.ForegroundProperty,
                    b.Tone == PresenceTone.Warm ? "Garvora.Brand.Warning.Brush" : "Garvora.Brand.Brand.Brush");
            g.Children.Add(disc);
        }
        return g;
    }

    private static UIElement Footer(PresencePresentationView v, Action<PresenceFooterDoes> onAction)
    {
        DockPanel row = new() { Margin = new Thickness(0, 6, 0, 0) };
        StackPanel inline = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Each footer action becomes a text button with at least a 48×48 size and an id chosen by
        // what it does.
        foreach (PresenceFooterAction a in v.Footer.Actions)
        {
            string id = a.Does switch
            {
                PresenceFooterDoes.Check => "presence-check",
                PresenceFooterDoes.Cancel => "presence-cancel",
                PresenceFooterDoes.Discard => "presence-discard",
                PresenceFooterDoes.Apply => "presence-apply",
                PresenceFooterDoes.Retry => "presence-retry",
                _ => "presence-sound"
            };
            PresenceFooterDoes does = a.Does;
            Button b = Kit.TextButton(Tr(a.Key), id, () => onAction(does));
            b.MinHeight = 48;
            b.MinWidth = 48;
            inline.Children.Add(b);
        }
        // The actions panel is docked right only when it has buttons; the text lines, added last,
        // fill the rest.
        if (inline.Children.Count > 0)
        {
            DockPanel.SetDock(inline, Dock.Right);
            row.Children.Add(inline);
        }

        StackPanel lines = new() { VerticalAlignment = VerticalAlignment.Center };
        foreach (PresenceFooterLine l in v.Footer.Lines)
        {
            TextBlock t = Kit.Text(Fmt(l.Key, l.Vars, FooterVar));
            // Error lines are red and warning lines take the warning brush; other tones keep the
            // default foreground.
            if (v.Footer.Tone == PresenceFooterTone.Error)
                t.Foreground = Kit.Red;
            else if (v.Footer.Tone == PresenceFooterTone.Warning)
                t.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Warning.Brush");
            lines.Children.Add(t);
        }
        row.Children.Add(lines);

        // The accessible name joins every footer line, formatted as shown, with single spaces.
        string a11y = string.Join(" ", v.Footer.Lines.Select(l => Fmt(l.Key, l.Vars, FooterVar)));
        // The group id is FactId while idle and OperationId during an operation. Errors are
        // announced assertively and everything else politely.
        TaskGroup group = TaskGroup.Of(row, v.Phase == PresencePhase.Idle ? FactId : OperationId, a11y);
        AutomationProperties.SetLiveSetting(group,
            v.Footer.Tone == PresenceFooterTone.Error ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
        return group;
    }

    private static async Task Press(PhoneShell shell, Func<Func<Task>, Task> act, PresenceButton b)
    {
        PhoneData data = shell.Data;
        // The input is read again at press time, so the plan comes from current data rather than
        // the data the tiles were drawn from.
        PresentationInput? input = data.PresenceRowInput();
        if (input is null) return;

        PresencePlan plan = PresencePresentation.PlanPress(input, b);
        switch (plan.Kind)
        {
            // A Refresh plan only refreshes the extension; the status does not change.
            case PresencePlanKind.Refresh:
                await act(() => data.RefreshExtensionAsync());
                return;
            case PresencePlanKind.Explain:
                // An Explain plan always carries a key, which the dialog shows as the explanation.
                await InfoAsync(shell, Tr(NameKey(b)), Tr(plan.Key!));
                return;
            case PresencePlanKind.Ignored:
                return;
        }

        // The short-time text ("t" pattern) is taken in the current culture before the press
        // starts. ServiceCallAsync is passed as the callback that asks the user to confirm.
        string time = DateTime.Now.ToString("t", CultureInfo.CurrentCulture);
        await act(() => data.Row.PressAsync(input, b, () => ServiceCallAsync(shell), time));
    }

    // Stays until the user acknowledges it.
    private static Border AbsentBanner(PhoneData data)
    {
        StackPanel text = new();
        text.Children.Add(Kit.Text(PhoneStrings.AaAbsentTitle, "Garvora.Text.Title"));
        text.Children.Add(Kit.Text(PhoneStrings.AaAbsentText, "Garvora.Text.Body", 2));
        Button ok = Kit.TextButton(PhoneStrings.Done, "presence-aa-absent_ok", data.DismissAaAbsent);
        Border banner = HomeKit.Alert("\uE946", "Garvora.Brand.Warning.Brush", text, ok)
            .TestId(AbsentId);
        banner.Margin = new Thickness(0, 0, 0, 8);
        return banner;
    }

    /// <summary>
    /// Shows the continue-or-cancel dialog and hands the bool from ShowAsync back to PressAsync as
    /// the user's answer.
    /// </summary>
    private static async Task<bool> ServiceCallAsync(PhoneShell shell)
    {
        GarvoraDialog dialog = new()
        {
            Title = PhoneStrings.AaBtnDnd,
            Content = Kit.Text(PhoneStrings.AaStatusServiceConfirm),
            PrimaryText = PhoneStrings.AaStatusContinue,
            SecondaryText = PhoneStrings.AaStatusCancel
        };
        dialog.TestId("dnd_via_call_warning");
        return await GarvoraDialogs.ShowAsync(shell, dialog);
    }

    private static async Task HelpAsync(PhoneShell shell, DependencyObject anchor)
    {
        StackPanel panel = new();
        (string, string)[] entries =
        [
            (PhoneStrings.AaStatusPresence, PhoneStrings.AaStatusHelpPresence),
            (PhoneStrings.AaBtnDnd, PhoneStrings.AaStatusHelpDnd),
            (PhoneStrings.AaBtnAuto, PhoneStrings.AaStatusHelpAuto)
        ];
        foreach ((string name, string help) in entries)
        {
            panel.Children.Add(Kit.Text(name, "Garvora.Text.Title", panel.Children.Count == 0 ? 0 : 12));
            panel.Children.Add(Kit.Text(help, "Garvora.Text.Body", 2));
        }

        GarvoraDialog dialog = new()
        {
            Title = PhoneStrings.AaRowLabel,
            Content = panel,
            PrimaryText = PhoneStrings.Done,
            ShowSecondary = false
        };
        // The sound button only sets this flag and closes the dialog with true; the sound page is
        // pushed after ShowAsync completes, once the dialog is gone.
        bool sound = false;
        Button button = Kit.TextButton(PhoneStrings.AaStatusSound, "presence-help-sound", () =>
        {
            sound = true;
            dialog.RequestClose(true);
        });
        button.Margin = new Thickness(-14, 8, 0, 0);
        panel.Children.Add(button);
        dialog.TestId("availability_help");
        await GarvoraDialogs.ShowAsync(anchor, dialog);
        if (sound)
            shell.Pages.Push(new SoundPage(shell));
    }

    // Read-only disclosure of a disabled control.
    private static async Task InfoAsync(PhoneShell shell, string title, string text)
    {
        // A read-only dialog with only a Done button; it shares the "availability_help" test id
        // with the help dialog.
        GarvoraDialog dialog = new()
        {
            Title = title,
            Content = Kit.Text(text),
            PrimaryText = PhoneStrings.Done,
            ShowSecondary = false
        };
        dialog.TestId("availability_help");
        await GarvoraDialogs.ShowAsync(shell, dialog);
    }

    /// <summary>
    /// Cache for the shared tile template; it is filled on first use by Template.
    /// </summary>
    private static ControlTemplate? _template;

    // Surface, tone tint and ring; built once and shared by every tile.
    private static ControlTemplate Template()
    {
        // Returns the cached template once built, so every tile shares one sealed instance.
        if (_template is not null) return _template;

        // Grid children draw in order: the background surface, then the tone tint over it, then
        // the ring holding the content on top.
        FrameworkElementFactory root = new(typeof(Grid));
        FrameworkElementFactory surface = new(typeof(Border));
        surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        surface.SetResourceReference(Border.CornerRadiusProperty, "Garvora.Radius.Medium");
        root.AppendChild(surface);

        // The tint's tone is bound to the tile's Tag, which Tile sets to the button's tone.
        FrameworkElementFactory tint = new(typeof(PresenceTint));
        tint.SetValue(PresenceTint.ToneProperty, new TemplateBindingExtension(FrameworkElement.TagProperty));
        tint.SetResourceReference(Border.CornerRadiusProperty, "Garvora.Radius.Medium");
        root.AppendChild(tint);

        FrameworkElementFactory ring = new(typeof(Border));
        ring.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        ring.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        // Padding sits on the ring, so the content is inset by the tile's padding inside the
        // border.
        ring.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        ring.SetResourceReference(Border.CornerRadiusProperty, "Garvora.Radius.Medium");
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,
            new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        ring.AppendChild(presenter);
        root.AppendChild(ring);

        _template = new ControlTemplate(typeof(ButtonBase)) { VisualTree = root };
        // Sealing makes the template read-only, which lets one instance be shared by every tile.
        _template.Seal();
        return _template;
    }
}
