// Stand-in for the maker's WPF kit (Garvora.UI.Controls): a plain dialog. Its template puts the title
// and a close button above the content and a secondary and a primary button below it;
// GarvoraDialogs shows it in a small window owned by the caller's window.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

public class GarvoraDialog : ContentControl
{
    public static readonly DependencyProperty TitleProperty = Register(nameof(Title), typeof(string), null);
    public static readonly DependencyProperty PrimaryTextProperty = Register(nameof(PrimaryText), typeof(string), null);
    public static readonly DependencyProperty SecondaryTextProperty = Register(nameof(SecondaryText), typeof(string), null);
    public static readonly DependencyProperty ShowSecondaryProperty = Register(nameof(ShowSecondary), typeof(bool), true);
    public static readonly DependencyProperty IsPrimaryEnabledProperty = Register(nameof(IsPrimaryEnabled), typeof(bool), true);

    private static DependencyProperty Register(string name, Type type, object? initial) =>
        DependencyProperty.Register(name, type, typeof(GarvoraDialog), new PropertyMetadata(initial));

    private Button? _primary, _secondary, _close;
    private bool _closed;

    public GarvoraDialog()
    {
        Template = BuildTemplate();
        Focusable = false;
    }

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? PrimaryText { get => (string?)GetValue(PrimaryTextProperty); set => SetValue(PrimaryTextProperty, value); }
    public string? SecondaryText { get => (string?)GetValue(SecondaryTextProperty); set => SetValue(SecondaryTextProperty, value); }
    public bool ShowSecondary { get => (bool)GetValue(ShowSecondaryProperty); set => SetValue(ShowSecondaryProperty, value); }
    public bool IsPrimaryEnabled { get => (bool)GetValue(IsPrimaryEnabledProperty); set => SetValue(IsPrimaryEnabledProperty, value); }
    public string? PrimaryTestId { get; set; }
    public string? SecondaryTestId { get; set; }
    public string? CloseTestId { get; set; }

    /// <summary>The primary action cannot be undone; its button takes the danger brush.</summary>
    public bool IsDestructive { get; set; }

    /// <summary>Whether a click outside the dialog closes it (as the secondary choice).</summary>
    public bool CloseOnBackdrop { get; set; } = true;

    /// <summary>Asked on a click of the primary button; false keeps the dialog open.</summary>
    public Func<bool>? BeforePrimary { get; set; }

    /// <summary>Raised once, when the dialog is about to close.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>The answer the dialog closed with: true for the primary action.</summary>
    public bool Result { get; private set; }

    public bool IsClosed => _closed;

    internal event Action<bool>? Closing;

    /// <summary>Makes the dialog ready to be shown (again).</summary>
    internal void Opening()
    {
        _closed = false;
        Result = false;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _primary = GetTemplateChild("PART_Primary") as Button;
        _secondary = GetTemplateChild("PART_Secondary") as Button;
        _close = GetTemplateChild("PART_Close") as Button;
        if (_primary != null)
        {
            _primary.Click += (_, _) => { if (BeforePrimary?.Invoke() != false) RequestClose(true); };
            if (PrimaryTestId != null) _primary.TestId(PrimaryTestId);
            if (IsDestructive) _primary.SetResourceReference(ForegroundProperty, "Garvora.Brand.Danger.Brush");
        }
        if (_secondary != null)
        {
            _secondary.Click += (_, _) => RequestClose(false);
            if (SecondaryTestId != null) _secondary.TestId(SecondaryTestId);
        }
        if (_close != null)
        {
            _close.Click += (_, _) => RequestClose(false);
            if (CloseTestId != null) _close.TestId(CloseTestId);
            AutomationPropertiesName(_close, UiStrings.Close);
        }
    }

    private static void AutomationPropertiesName(DependencyObject d, string name) =>
        System.Windows.Automation.AutomationProperties.SetName(d, name);

    /// <summary>Closes the dialog with the answer; only the first call counts.</summary>
    public void RequestClose(bool result)
    {
        if (_closed) return;
        _closed = true;
        Result = result;
        CloseRequested?.Invoke(this, EventArgs.Empty);
        Closing?.Invoke(result);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape && !e.Handled)
        {
            RequestClose(false);
            e.Handled = true;
        }
    }

    private static ControlTemplate BuildTemplate()
    {
        static Binding Parent(string path, IValueConverter? converter = null) =>
            new(path) { RelativeSource = RelativeSource.TemplatedParent, Converter = converter };

        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.SetValue(MarginProperty, new Thickness(16));

        var head = new FrameworkElementFactory(typeof(DockPanel));
        head.SetValue(DockPanel.DockProperty, Dock.Top);
        var close = new FrameworkElementFactory(typeof(Button), "PART_Close");
        close.SetValue(ContentProperty, "×");
        close.SetValue(IsCancelProperty, false);
        close.SetValue(DockPanel.DockProperty, Dock.Right);
        head.AppendChild(close);
        var title = new FrameworkElementFactory(typeof(TextBlock), "PART_Title");
        title.SetBinding(TextBlock.TextProperty, Parent(nameof(Title)));
        title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        title.SetValue(MarginProperty, new Thickness(0, 0, 0, 12));
        title.SetResourceReference(StyleProperty, "Garvora.Text.Title");
        head.AppendChild(title);
        root.AppendChild(head);

        var buttons = new FrameworkElementFactory(typeof(StackPanel));
        buttons.SetValue(DockPanel.DockProperty, Dock.Bottom);
        buttons.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        buttons.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
        buttons.SetValue(MarginProperty, new Thickness(0, 16, 0, 0));
        var secondary = new FrameworkElementFactory(typeof(Button), "PART_Secondary");
        secondary.SetBinding(ContentProperty, Parent(nameof(SecondaryText), new TextOr(() => UiStrings.Cancel)));
        secondary.SetBinding(VisibilityProperty, Parent(nameof(ShowSecondary), new BooleanToVisibilityConverter()));
        secondary.SetValue(MinWidthProperty, 80.0);
        secondary.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
        buttons.AppendChild(secondary);
        var primary = new FrameworkElementFactory(typeof(Button), "PART_Primary");
        primary.SetBinding(ContentProperty, Parent(nameof(PrimaryText), new TextOr(() => UiStrings.Ok)));
        primary.SetBinding(IsEnabledProperty, Parent(nameof(IsPrimaryEnabled)));
        primary.SetValue(Button.IsDefaultProperty, true);
        primary.SetValue(MinWidthProperty, 80.0);
        primary.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
        buttons.AppendChild(primary);
        root.AppendChild(buttons);

        root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        return new ControlTemplate(typeof(GarvoraDialog)) { VisualTree = root };
    }

    private static readonly DependencyProperty IsCancelProperty = Button.IsCancelProperty;

    /// <summary>Shows the text, or the kit's own word when the caller set none.</summary>
    private sealed class TextOr(Func<string> fallback) : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            value as string ?? fallback();

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
