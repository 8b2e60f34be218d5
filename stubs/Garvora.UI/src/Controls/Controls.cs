// Stand-in for the maker's WPF kit (Garvora.UI.Controls): a plain replacement written from the
// program's call sites. Each factory builds a stock WPF control; styles and brushes are looked up
// by the resource keys the callers pass, and nothing is drawn beyond what the callers set.
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Garvora.UI.Controls;

/// <summary>The kit's factory of small building blocks (the program calls it <c>Kit</c>).</summary>
public abstract class Controls
{
    private protected Controls() { }

    public static SolidColorBrush Red { get; } = Frozen(Colors.Red);
    public static SolidColorBrush Green { get; } = Frozen(Colors.Green);
    public static SolidColorBrush Gray { get; } = Frozen(Colors.Gray);
    public static SolidColorBrush Amber { get; } = Frozen(Colors.Orange);
    public static SolidColorBrush Blue { get; } = Frozen(Colors.Blue);

    /// <summary>A frozen brush of the colour given as 0xAARRGGBB.</summary>
    public static SolidColorBrush Brush(uint argb) =>
        Frozen(System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));

    private static SolidColorBrush Frozen(System.Windows.Media.Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>Small secondary text; <paramref name="padB"/> is the space under it.</summary>
    public static TextBlock Caption(string? text, double top = 0, double padB = 0) =>
        Colored(Styled(new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, padB) }, "Garvora.Text.Caption"), "Garvora.Brand.TextMuted.Brush");

    /// <summary>Text in the named text style (a resource key such as "Garvora.Text.Body").</summary>
    public static TextBlock Text(string? text, string? style = "Garvora.Text.Body", double top = 0) =>
        Styled(new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) }, style);

    /// <summary>A label above a field or a list; a size given overrides the style's font size.</summary>
    public static TextBlock Label(string? text, double top = 0, double? size = null)
    {
        var t = Styled(new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) }, "Garvora.Text.Section");
        if (size is { } s) t.FontSize = s;
        return t;
    }

    /// <summary>The heading of a group of rows.</summary>
    public static TextBlock GroupLabel(string? text, double top = 0) =>
        Styled(new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) }, "Garvora.Text.Section");

    private static TextBlock Styled(TextBlock t, string? style)
    {
        if (!string.IsNullOrEmpty(style)) t.SetResourceReference(FrameworkElement.StyleProperty, style);
        return t;
    }

    /// <summary>Paints the element's text with the brush under the resource key.</summary>
    public static T Colored<T>(T element, string? brushKey) where T : FrameworkElement
    {
        if (!string.IsNullOrEmpty(brushKey)) element.SetResourceReference(TextElement.ForegroundProperty, brushKey);
        return element;
    }

    /// <summary>A push button; a primary one is the default button of its scope, a wide one fills the row.</summary>
    public static Button Button(string? text, bool primary = false, string? testId = null, Action? onClick = null, bool wide = false)
    {
        var b = new Button { Content = text ?? "", IsDefault = primary };
        if (wide) b.HorizontalAlignment = HorizontalAlignment.Stretch;
        if (primary) b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        if (text != null) AutomationProperties.SetName(b, text);
        if (testId != null) b.TestId(testId);
        if (onClick != null) b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>A flat button that reads as a link.</summary>
    public static Button TextButton(string? text, string? testId = null, Action? onClick = null)
    {
        var b = Button(text, false, testId, onClick);
        b.Background = System.Windows.Media.Brushes.Transparent;
        b.BorderThickness = new Thickness(0);
        b.SetResourceReference(TextElement.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        return b;
    }

    /// <summary>A row that opens something: a title, an optional detail under it, and an optional
    /// trailing element built from the detail text.</summary>
    public static Button NavRow(string? title, string? detail = null, string? testId = null, Action? onClick = null,
        Func<UIElement, UIElement>? trailing = null)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title ?? "", TextWrapping = TextWrapping.Wrap });
        var dock = new DockPanel { LastChildFill = true };
        if (!string.IsNullOrEmpty(detail))
        {
            var d = Caption(detail);
            if (trailing != null)
            {
                var t = trailing(d);
                DockPanel.SetDock(t, Dock.Right);
                dock.Children.Add(t);
            }
            else text.Children.Add(d);
        }
        dock.Children.Add(text);
        var b = new Button { Content = dock, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        if (title != null) AutomationProperties.SetName(b, title);
        if (testId != null) b.TestId(testId);
        if (onClick != null) b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>A row: an optional leading icon, a title with a detail under it, and actions on the right.</summary>
    public static Grid Row(UIElement? icon, string? title, string? detail = null, params UIElement[]? actions)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (icon != null) g.Children.Add(icon);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (title != null) text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(detail)) text.Children.Add(Caption(detail));
        Grid.SetColumn(text, 1);
        g.Children.Add(text);
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var a in actions ?? []) if (a != null) right.Children.Add(a);
        Grid.SetColumn(right, 2);
        g.Children.Add(right);
        return g;
    }

    /// <summary>A title with a value under it, read-only.</summary>
    public static StackPanel InfoRow(string? title, string? value)
    {
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = title ?? "", TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(value)) p.Children.Add(Caption(value));
        return p;
    }

    /// <summary>A bordered card around the content; a padding given overrides the style's.</summary>
    public static Border Card(UIElement? content = null, double top = 0, double? padding = null)
    {
        var b = new Border { Child = content, Margin = new Thickness(0, top, 0, 0) };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Card");
        if (padding is { } p) b.Padding = new Thickness(p);
        return b;
    }

    /// <summary>A group of rows in one card; the id is its test id.</summary>
    public static Border Group(string? id, IEnumerable<UIElement>? children, double topMargin = 0)
    {
        var p = new StackPanel();
        foreach (var c in children ?? []) if (c != null) p.Children.Add(c);
        var card = Card(p, topMargin);
        if (id != null) card.TestId(id);
        return card;
    }

    public static Border Group(string? id, UIElement? first, params UIElement?[] more) => Group(id, [first!, .. more!]);

    /// <summary>A titled card of rows.</summary>
    public static Border Section(string? title, string? id, IEnumerable<UIElement>? children, double topGap = 0)
    {
        var p = new StackPanel();
        if (!string.IsNullOrEmpty(title)) p.Children.Add(GroupLabel(title));
        foreach (var c in children ?? []) if (c != null) p.Children.Add(c);
        var card = Card(p, topGap);
        if (id != null) card.TestId(id);
        return card;
    }

    public static Border Section(string? title, string? id, UIElement? first, params UIElement?[] more) => Section(title, id, [first!, .. more!]);

    /// <summary>A titled part that opens and closes; its content is built when it first opens.</summary>
    public static Expander Disclosure(string? title, string? testId, Func<UIElement> content, bool open = false, Action<bool>? onToggle = null)
    {
        var e = new Expander { Header = title ?? "", IsExpanded = open };
        if (testId != null) e.TestId(testId);
        void Fill() { if (e.Content == null) e.Content = content(); }
        if (open) Fill();
        e.Expanded += (_, _) => { Fill(); onToggle?.Invoke(true); };
        e.Collapsed += (_, _) => onToggle?.Invoke(false);
        return e;
    }

    /// <summary>One choice out of a few, as a row of toggle buttons; the row's test id is the prefix,
    /// each button's is what <paramref name="tagOf"/> gives for its item.</summary>
    public static WrapPanel Segmented<T>(IReadOnlyList<T> items, T selected, Func<T, string> label, Action<T> onPick,
        string? testIdPrefix = null, Func<T, string?>? tagOf = null)
    {
        var testId = testIdPrefix;
        var panel = new WrapPanel();
        if (testId != null) panel.TestId(testId);
        foreach (var item in items)
        {
            var b = new ToggleButton { Content = label(item), IsChecked = EqualityComparer<T>.Default.Equals(item, selected) };
            if (tagOf?.Invoke(item) is { } itemId) b.TestId(itemId);
            b.Click += (_, _) =>
            {
                foreach (var other in panel.Children.OfType<ToggleButton>()) other.IsChecked = ReferenceEquals(other, b);
                onPick(item);
            };
            panel.Children.Add(b);
        }
        return panel;
    }

    /// <summary>An on/off switch with its title and an optional hint.</summary>
    public static CheckBox Switch(string? title, string? hint, bool value, string? testId, Action<bool>? onChange)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = title ?? "", TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(hint)) content.Children.Add(Caption(hint));
        var c = new CheckBox { Content = content, IsChecked = value };
        if (title != null) AutomationProperties.SetName(c, title);
        if (testId != null) c.TestId(testId);
        c.Checked += (_, _) => onChange?.Invoke(true);
        c.Unchecked += (_, _) => onChange?.Invoke(false);
        return c;
    }

    /// <summary>A settings row: the title with the hint under it, and the switch on the right;
    /// <see cref="SwitchOf"/> finds the switch again.</summary>
    public static DockPanel SwitchRow(string? title, string? hintText, bool value, string? testId, Action<bool>? onChanged)
    {
        var c = new CheckBox { IsChecked = value, VerticalAlignment = VerticalAlignment.Center };
        if (title != null) AutomationProperties.SetName(c, title);
        if (testId != null) c.TestId(testId);
        c.Checked += (_, _) => onChanged?.Invoke(true);
        c.Unchecked += (_, _) => onChanged?.Invoke(false);
        DockPanel.SetDock(c, Dock.Right);
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title ?? "", TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(hintText)) text.Children.Add(Caption(hintText));
        var row = new DockPanel { LastChildFill = true };
        row.Children.Add(c);
        row.Children.Add(text);
        return row;
    }

    public static CheckBox SwitchOf(FrameworkElement row) => row switch
    {
        CheckBox c => c,
        Border { Child: CheckBox c } => c,
        Panel p when p.Children.OfType<CheckBox>().FirstOrDefault() is { } c => c,
        _ => throw new ArgumentException("not a switch row", nameof(row)),
    };

    /// <summary>A radio button as a choice row: its content wraps.</summary>
    public static RadioButton Radio(RadioButton radio)
    {
        radio.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        radio.Margin = new Thickness(0, 4, 0, 4);
        return radio;
    }

    /// <summary>A round badge with the initials of the name (else the last digits of the number).</summary>
    public static Border Avatar(string? name, string? number, double size)
    {
        var text = new TextBlock
        {
            Text = Initials(name, number),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var b = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Child = text, BorderThickness = new Thickness(1) };
        b.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        AutomationProperties.SetName(b, name ?? number ?? "");
        return b;
    }

    private static string Initials(string? name, string? number)
    {
        var words = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length > 0) return string.Concat(words.Take(2).Select(w => char.ToUpperInvariant(w[0])));
        var digits = new string((number ?? "").Where(char.IsDigit).ToArray());
        return digits.Length > 2 ? digits[^2..] : digits;
    }

    /// <summary>A dot for a presence state: free, engaged, or neither.</summary>
    public static Ellipse PresenceDot(string? presence, double size = 8)
    {
        var e = new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        e.SetResourceReference(Shape.FillProperty, presence switch
        {
            "available" or "online" or "open" or "free" => "Garvora.Brand.Success.Brush",
            "talking" or "busy" or "ringing" or "dnd" or "closed" => "Garvora.Brand.Danger.Brush",
            _ => "Garvora.Brand.TextMuted.Brush",
        });
        return e;
    }

    /// <summary>A running time as m:ss, or h:mm:ss from an hour on.</summary>
    public static string Duration(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>Takes the padding off a container so it sits flush with its neighbours.</summary>
    public static T Flush<T>(T control) where T : Control
    {
        control.Padding = new Thickness(0);
        control.Margin = new Thickness(0);
        return control;
    }

    /// <summary>Centres the content with at most the given width.</summary>
    public static ScrollViewer Centered(FrameworkElement content, double maxWidth)
    {
        content.MaxWidth = maxWidth;
        content.HorizontalAlignment = HorizontalAlignment.Center;
        return new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}

/// <summary>The name the program's files use for <see cref="Controls"/>.</summary>
public abstract class Kit : Controls
{
    private Kit() { }
}
