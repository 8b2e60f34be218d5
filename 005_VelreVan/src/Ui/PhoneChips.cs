using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Programmatically-built, themed, reusable interactive parts for the phone
/// shell. Every part is a plain WPF element styled with the
/// <c>Garvora.Brand.*</c> DynamicResource tokens rather than hard-coded colours.
/// Nothing here owns call or dial state - the parts only raise callbacks, and
/// the parent view owns the rest.
/// </summary>
internal static class PhoneChips
{
    /// <summary>
    /// XamlReader.Parse sees each template as a standalone document, so every template must declare
    /// the WPF and XAML namespaces itself.
    /// </summary>
    private const string Ns =
        "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
        "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";

    /// <summary>
    /// The shared templates are authored once as XAML and parsed into a
    /// <see cref="ControlTemplate"/> that every part of that kind reuses.
    /// </summary>
    private static ControlTemplate Template(string xaml) =>
        (ControlTemplate)XamlReader.Parse(xaml);

    /// <summary>
    /// TargetType is ButtonBase so Button, RadioButton and ToggleButton chips can all share this
    /// template. The checked trigger is owner-qualified because ButtonBase has no IsChecked, and on
    /// a plain Button it never matches.
    /// </summary>
    private static readonly ControlTemplate ChipTemplate = Template(
        $$$"""
        <ControlTemplate {{{Ns}}} TargetType="ButtonBase">
          <Grid MinHeight="36" SnapsToDevicePixels="True">
            <Border x:Name="bd" CornerRadius="8" BorderThickness="1" BorderBrush="{DynamicResource Garvora.Brand.Border.Brush}" Background="Transparent"/>
            <Border x:Name="sel" CornerRadius="8" Background="{DynamicResource Garvora.Brand.Brand.Brush}" Opacity="0.16" Visibility="Collapsed"/>
            <ContentPresenter Margin="{TemplateBinding Padding}" VerticalAlignment="Center" HorizontalAlignment="Center" RecognizesAccessKey="False"/>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="bd" Property="Background" Value="{DynamicResource Garvora.Brand.SurfaceAlt.Brush}"/></Trigger>
            <Trigger Property="ToggleButton.IsChecked" Value="True">
              <Setter TargetName="sel" Property="Visibility" Value="Visible"/>
              <Setter TargetName="bd" Property="BorderBrush" Value="{DynamicResource Garvora.Brand.Brand.Brush}"/>
            </Trigger>
            <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="bd" Property="BorderThickness" Value="2"/></Trigger>
            <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.5"/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    /// <summary>
    /// The nav tab - a flat tab with a brand three-pixel bottom bar on the
    /// active one.
    /// </summary>
    private static readonly ControlTemplate TabTemplate = Template(
        $$$"""
        <ControlTemplate {{{Ns}}} TargetType="RadioButton">
          <Grid MinHeight="44" Background="Transparent" SnapsToDevicePixels="True">
            <Border x:Name="hover" Background="{DynamicResource Garvora.Brand.SurfaceAlt.Brush}" Visibility="Collapsed"/>
            <ContentPresenter Margin="12,8" VerticalAlignment="Center" HorizontalAlignment="Center" RecognizesAccessKey="False"/>
            <Border Height="1" VerticalAlignment="Bottom" Background="{DynamicResource Garvora.Brand.Border.Brush}"/>
            <Border x:Name="bar" Height="3" VerticalAlignment="Bottom" Background="{DynamicResource Garvora.Brand.Brand.Brush}" Visibility="Collapsed"/>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="hover" Property="Visibility" Value="Visible"/></Trigger>
            <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="hover" Property="Visibility" Value="Visible"/></Trigger>
            <Trigger Property="IsChecked" Value="True"><Setter TargetName="bar" Property="Visibility" Value="Visible"/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    /// <summary>The circular call / dial-key template; a brand ring marks keyboard focus.</summary>
    private static readonly ControlTemplate RoundTemplate = Template(
        $$$"""
        <ControlTemplate {{{Ns}}} TargetType="Button">
          <Grid Background="Transparent" SnapsToDevicePixels="True">
            <Ellipse x:Name="c" Stretch="Uniform" Fill="{DynamicResource Garvora.Brand.SurfaceAlt.Brush}"/>
            <Ellipse x:Name="f" Stretch="Uniform" StrokeThickness="2" Stroke="{DynamicResource Garvora.Brand.Brand.Brush}" Visibility="Collapsed"/>
            <ContentPresenter VerticalAlignment="Center" HorizontalAlignment="Center" RecognizesAccessKey="False"/>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="c" Property="Fill" Value="{DynamicResource Garvora.Brand.Border.Brush}"/></Trigger>
            <Trigger Property="IsPressed" Value="True"><Setter TargetName="c" Property="Fill" Value="{DynamicResource Garvora.Brand.TextFaint.Brush}"/></Trigger>
            <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="f" Property="Visibility" Value="Visible"/></Trigger>
            <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.45"/></Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    /// <summary>
    /// The wide green call pill: success-coloured at rest; a white overlay
    /// lights up for pointer over and press, a ring shows keyboard focus, and
    /// it greys out when disabled.
    /// </summary>
    private static readonly ControlTemplate PillTemplate = Template(
        $$$"""
        <ControlTemplate {{{Ns}}} TargetType="Button">
          <Grid SnapsToDevicePixels="True">
            <Border x:Name="bd" CornerRadius="26" Background="{DynamicResource Garvora.Brand.Success.Brush}"/>
            <Border x:Name="hi" CornerRadius="26" Background="White" Opacity="0"/>
            <Border x:Name="f" CornerRadius="26" BorderThickness="2" BorderBrush="{DynamicResource Garvora.Brand.TextPrimary.Brush}" Visibility="Collapsed"/>
            <ContentPresenter Margin="16,0" VerticalAlignment="Center" HorizontalAlignment="Center" RecognizesAccessKey="False"/>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="hi" Property="Opacity" Value="0.12"/></Trigger>
            <Trigger Property="IsPressed" Value="True"><Setter TargetName="hi" Property="Opacity" Value="0.24"/></Trigger>
            <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="f" Property="Visibility" Value="Visible"/></Trigger>
            <Trigger Property="IsEnabled" Value="False">
              <Setter TargetName="bd" Property="Background" Value="{DynamicResource Garvora.Brand.SurfaceAlt.Brush}"/>
              <Setter Property="Foreground" Value="{DynamicResource Garvora.Brand.TextFaint.Brush}"/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
        """);

    /// <summary>How long a responsive field icon must be held before it fires its hold action instead.</summary>
    private static readonly TimeSpan HoldDelay = TimeSpan.FromMilliseconds(600);

    /// <summary>A ToggleButton whose checked state stays what its owner set; a toggle only reports the activation.</summary>
    private sealed class OwnedToggle : ToggleButton
    {
        /// <summary>
        /// The checked state is fixed at construction and restored on every toggle.
        /// </summary>
        private readonly bool _on;
        private readonly Action _onToggle;

        public OwnedToggle(bool on, Action onToggle)
        {
            _on = on;
            _onToggle = onToggle;
        }

        protected override void OnToggle()
        {
            // Resetting IsChecked to the owner's value, and not calling the base toggle, means a
            // click never flips the chip's state. The chip only reports the activation, and the
            // owner shows a new state by building a new chip with a different `on`.
            IsChecked = _on;
            _onToggle();
        }
    }

    /// <summary>
    /// A selectable filter chip - rounded, single-select, highlighted when
    /// selected. RadioButtons in a group give single-select, arrow-key
    /// navigation and screen-reader state; the template is parsed once and
    /// shared by every chip. A null testId skips test-id tagging.
    /// </summary>
    public static RadioButton Filter(string label, bool selected, string? testId, string group, Action onClick)
    {
        RadioButton chip = new()
        {
            Content = label, GroupName = group, IsChecked = selected, Template = ChipTemplate,
            Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // A resource reference, not a fixed brush, lets the text follow theme changes at runtime.
        chip.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        if (testId is not null) chip.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(chip, label);
        bool fired = false;
        // Checked is raised only when an unchecked chip becomes checked, so a click on an
        // unselected chip arrives here first. Setting `fired` stops the Click handler that follows
        // from reporting the same activation a second time.
        chip.Checked += (_, _) => { fired = true; onClick(); };
        // A click on an already-checked RadioButton raises no Checked event, so Click is the only
        // signal for it. It reports only when the chip was built with `selected` true. `fired` is
        // then cleared so the next activation starts fresh.
        chip.Click += (_, _) => { if (!fired && selected) onClick(); fired = false; };
        return chip;
    }

    /// <summary>An on/off chip drawn from the same template as <see cref="Filter"/>; a check mark prefixes the label when on.</summary>
    public static ToggleButton Toggle(string label, bool on, string? testId, string? a11y, Action onClick)
    {
        // The check mark is part of the content, so on/off still reads when the highlight colours
        // are hard to tell apart.
        OwnedToggle chip = new(on, onClick)
        {
            Content = (on ? "✓ " : "") + label, IsChecked = on, Template = ChipTemplate, Padding = new Thickness(12, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 6), Cursor = System.Windows.Input.Cursors.Hand,
        };
        chip.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        if (testId is not null) chip.TestId(testId);
        // The accessible name falls back to the plain label, so the check mark glyph is not read
        // aloud.
        System.Windows.Automation.AutomationProperties.SetName(chip, a11y ?? label);
        return chip;
    }

    /// <summary>One themed suggestion chip with a brand lead icon.</summary>
    public static Button Assist(string label, string? concept, string? testId, Action onClick)
    {
        Button chip = new()
        {
            Content = WithIcon(label, concept),
            Template = ChipTemplate,
            Padding = new Thickness(12, 6, 14, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        chip.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        if (testId is not null) chip.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(chip, label);
        chip.Click += (_, _) => onClick();
        return chip;
    }

    /// <summary>A suggestion chip (optional lead element + trimmed name).</summary>
    public static Button Suggestion(string label, UIElement? lead, string? testId, Action onClick)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal };
        if (lead is not null) content.Children.Add(lead);
        // Long names are cut to 200 pixels with an ellipsis, so a single suggestion cannot stretch
        // the row.
        content.Children.Add(new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200, VerticalAlignment = VerticalAlignment.Center });
        Button chip = new()
        {
            Content = content,
            Template = ChipTemplate,
            Padding = new Thickness(10, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        chip.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        if (testId is not null) chip.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(chip, label);
        chip.Click += (_, _) => onClick();
        return chip;
    }

    /// <summary>A themed lead icon + a text run, arranged horizontally (lead icon first).</summary>
    public static UIElement WithIcon(string label, string? concept)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        // With a null concept, the row holds only the text and no icon slot or spacing.
        if (concept is not null) row.Children.Add(Icon(concept, brand: true, right: 8));
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    public static GarvoraIcon Icon(string concept, bool brand = false, double right = 0)
    {
        GarvoraIcon icon = new() { Concept = concept, Margin = new Thickness(0, 0, right, 0) };
        // Without `brand`, the icon keeps its inherited foreground.
        if (brand) icon.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        return icon;
    }

    /// <summary>
    /// A horizontal chip row that scrolls sideways; the vertical wheel scrolls
    /// it horizontally too.
    /// </summary>
    public static ScrollViewer Row(IEnumerable<System.Windows.UIElement> chips, string? testId = null)
    {
        // Chips keep the order in which the sequence yields them. An empty sequence gives an empty
        // row that never handles the wheel.
        StackPanel panel = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (System.Windows.UIElement chip in chips) panel.Children.Add(chip);
        ScrollViewer sv = new()
        {
            Content = panel,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 4, 0, 4),
            // A chip row must never take KEYBOARD focus: scrolling moves real focus otherwise, and the
            // pointer-mirrored focus ring would light up seemingly at random while the user just wheels.
            Focusable = false,
        };
        // The wheel scrolls a chip row SIDEWAYS while it has range in the wheel's direction and consumes the
        // event; at either end, or when nothing overflows, the wheel is left to the parent.
        sv.PreviewMouseWheel += (_, e) =>
        {
            // When nothing overflows (ScrollableWidth 0), the wheel is left unhandled and the
            // parent scrolls as usual.
            if (sv.ScrollableWidth <= 0) return;
            // A positive Delta (wheel up) moves left. One standard notch of 120 shifts the row by
            // 60 pixels: offset 100 becomes 40, and wheel down from 100 gives 160.
            double target = sv.HorizontalOffset - (e.Delta / 2.0);
            // Already pinned at the end the wheel points past, the event is left to the parent so
            // an outer scroller keeps moving. For example, at offset 0 with Delta 120, the target
            // is -60 and nothing is handled here.
            if ((target < 0 && sv.HorizontalOffset <= 0) || (target > sv.ScrollableWidth && sv.HorizontalOffset >= sv.ScrollableWidth)) return;
            // A partial step near an end is clamped into range and still consumed. At offset 10
            // with Delta 120, the target is -50, so the row scrolls to 0 and the event is handled.
            sv.ScrollToHorizontalOffset(Math.Clamp(target, 0, sv.ScrollableWidth));
            e.Handled = true;
        };
        if (testId is not null) sv.TestId(testId);
        return sv;
    }

    /// <summary>
    /// Unlike the chips, a tab always needs a test id.
    /// </summary>
    public static RadioButton Tab(string label, bool selected, string testId, string group, Action onSelect)
    {
        TextBlock text = new()
        {
            Text = label, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
        };
        RadioButton tab = new()
        {
            Content = text, GroupName = group, IsChecked = selected, Template = TabTemplate,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        tab.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        tab.FontWeight = FontWeights.SemiBold;
        tab.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(tab, label);
        // Only a change to checked is reported, so choosing the tab that is already active raises
        // no callback.
        tab.Checked += (_, _) => onSelect();
        return tab;
    }

    /// <summary>The circular call badge with a green phone glyph.</summary>
    /// <param name="size">The badge's width and height.</param>
    public static Button RoundCall(string label, string? testId, Action onClick, double size = 48)
    {
        // The phone glyph takes the success colour.
        GarvoraIcon phone = new() { Concept = "phone" };
        phone.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.Success.Brush");
        Button call = new()
        {
            Content = phone,
            Template = RoundTemplate,
            Width = size, Height = size,
            Margin = new Thickness(8, 0, 4, 0),
            ToolTip = label,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        if (testId is not null) call.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(call, label);
        call.Click += (_, _) => onClick();
        return call;
    }

    /// <summary>
    /// A dial-pad key: the big digit, with a small "+" mark under "0", as one
    /// round pressable unit; a right-click runs the optional long press.
    /// </summary>
    public static Button Key(string key, string testId, Action press, Action? longPress = null)
    {
        StackPanel block = new() { VerticalAlignment = VerticalAlignment.Center };
        TextBlock digit = new() { Text = key, FontSize = 26, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        digit.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        block.Children.Add(digit);
        // Only the "0" key gets the smaller "+" mark. The negative top margin tucks it under the
        // digit.
        if (key == "0")
        {
            TextBlock plus = new()
            {
                Text = "+", FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, -4, 0, 0),
            };
            plus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
            block.Children.Add(plus);
        }

        // Keys take no keyboard focus, so clicking them leaves focus where it was, such as in the
        // number field.
        Button chip = new()
        {
            Content = block,
            Template = RoundTemplate,
            Margin = new Thickness(6, 3, 6, 3),
            Focusable = false,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        chip.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(chip, key);
        chip.Click += (_, _) => press();
        if (longPress is not null)
            chip.MouseRightButtonUp += (_, e) => { longPress(); e.Handled = true; };
        return chip;
    }

    /// <summary>The wide green call pill: a phone icon and the label in white on the success colour.</summary>
    public static Button CallPill(string label, string testId, Action onClick)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal };
        // The icon sets no foreground, so it takes the white set on the pill, or the faint text
        // colour when the pill is disabled.
        content.Children.Add(new GarvoraIcon { Concept = "phone", Margin = new Thickness(0, 0, 10, 0) });
        content.Children.Add(new TextBlock { Text = label, FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        Button pill = new()
        {
            Content = content,
            Template = PillTemplate,
            MinHeight = 52,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            // A style setter, unlike a local value, yields to the template's disabled trigger.
            Style = new Style(typeof(Button)) { Setters = { new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White) } },
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        pill.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(pill, label);
        pill.Click += (_, _) => onClick();
        return pill;
    }

    /// <summary>
    /// A round icon button beside a field, styled by the shared icon-button
    /// style. With <paramref name="onHold"/>, a press held long enough (or a
    /// right-click) fires the hold action instead of the click.
    /// </summary>
    public static Button FieldIcon(string glyph, string label, string testId, Action onClick, Action? onHold = null)
    {
        // Not focusable, so clicking the icon does not pull focus away from the field beside it.
        Button chip = new() { Content = new GarvoraIcon { Glyph = glyph }, ToolTip = label, Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        // The style is a resource reference, so a theme swap restyles existing icon buttons.
        chip.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        chip.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(chip, label);
        // Without a hold action, the button is a plain click and no timer is created.
        if (onHold is null) chip.Click += (_, _) => onClick();
        else ClickOrHold(chip, onClick, onHold);
        return chip;
    }

    /// <summary>
    /// Wires tap-vs-hold: a left press held at least <see cref="HoldDelay"/>
    /// fires <paramref name="hold"/> instead of <paramref name="click"/>. The
    /// Click event is the only click path and consumes the held flag, so each
    /// activation fires exactly once; a right-click is the same hold.
    /// </summary>
    public static void ClickOrHold(ButtonBase b, Action click, Action hold)
    {
        // State is per button, since each call captures its own flag and timer. `held` records
        // whether the timer already ran the hold action for the current press.
        bool held = false;
        DispatcherTimer timer = new() { Interval = HoldDelay };
        // The timer fires at most once per press. It stops itself, marks the press as held and
        // runs the hold action while the button is still down.
        timer.Tick += (_, _) => { timer.Stop(); held = true; hold(); };
        // Each new left press clears any earlier hold and restarts the 600 ms countdown.
        b.PreviewMouseLeftButtonDown += (_, _) => { held = false; timer.Start(); };
        // Releasing before the delay stops the timer with `held` still false, so the Click that
        // follows runs the click action.
        b.PreviewMouseLeftButtonUp += (_, _) => timer.Stop();
        // Losing capture, for example when another element takes the mouse, cancels the pending
        // hold. A press that is abandoned never fires the hold action later.
        b.LostMouseCapture += (_, _) => timer.Stop();
        // After a hold, the release still raises Click. Here it is swallowed and `held` is reset,
        // so one activation never fires both actions.
        b.Click += (_, _) => { if (held) { held = false; return; } click(); };
        // A right-click fires the hold action at once with no delay. Marking it handled keeps the
        // release from bubbling to parents.
        b.MouseRightButtonUp += (_, e) => { hold(); e.Handled = true; };
    }
}
