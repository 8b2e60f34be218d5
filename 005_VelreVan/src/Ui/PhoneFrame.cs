using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using VelreVan.Settings;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace VelreVan.Ui;

/// <summary>The window chrome: a rounded, shadowed corpus whose caption doubles as the
/// drag region, with Minimize and Close buttons of its own.</summary>
public sealed class PhoneFrame : Grid
{
    /// <summary>The caption height, in DIPs — the chrome's drag region and both title-bar buttons.</summary>
    public const double CaptionHeight = 34;

    private const double Radius = 22;

    // One pixel of painted colour: WPF's hit-test skips rows that do not paint any, so a
    // borderless window would not receive a single mouse message.
    private static readonly Brush GripBrush = Freeze(new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)));

    private readonly Window _window;
    private readonly WindowChrome _chrome;
    private readonly Border _shadow;
    private readonly Border _corpus;
    private readonly Grid _inner;
    private readonly Border _caption;
    private readonly TextBlock _title;
    private readonly Button _minimize;
    private readonly Button _close;
    private readonly ContentControl _host;

    /// <param name="window">The window the chrome wraps.</param>
    /// <param name="content">The content shown below the caption.</param>
    public PhoneFrame(Window window, UIElement content)
    {
        _window = window;

        // A transparent window: the rounded corpus is what is seen, the gap outside it
        // falls through to whatever is behind.
        window.AllowsTransparency = true;
        window.WindowStyle = WindowStyle.None;
        window.Background = Brushes.Transparent;
        Background = GripBrush;

        // A WindowChrome rather than plain borders, so the window keeps resizing and its
        // caption drag; no glass frame and no caption buttons of its own.
        _chrome = new WindowChrome
        {
            CaptionHeight = 42,
            ResizeBorderThickness = new Thickness(8),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        };
        // Set before the window is shown: the chrome turns the caption and the resize edges of the
        // transparent window into hit-test regions, and Relayout later changes CaptionHeight in
        // place.
        WindowChrome.SetWindowChrome(window, _chrome);

        // The shadow is a separate Border behind the corpus so that the drop shadow does not blur
        // the corpus content; it never takes hit tests, so clicks reach the corpus.
        _shadow = new Border
        {
            CornerRadius = new CornerRadius(Radius),
            Effect = new DropShadowEffect
            {
                BlurRadius = 10,
                ShadowDepth = 1.5,
                Direction = 270,
                Opacity = 0.35,
                Color = Colors.Black
            },
            IsHitTestVisible = false
        };
        // Both the corpus and the caption are UiaBorders, so UI Automation sees them as panes and
        // tests can find them by id.
        _corpus = new UiaBorder
        {
            CornerRadius = new CornerRadius(Radius),
            BorderThickness = new Thickness(1)
        };
        _inner = new Grid
        {
        };
        _caption = new UiaBorder { Height = CaptionHeight };
        _title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _host = new ContentControl
        {
            Focusable = false
        };

        _shadow.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Bg.Brush");
        _corpus.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Bg.Brush");
        _corpus.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        _caption.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        _title.SetResourceReference(TextBlock.FontSizeProperty, "Garvora.Density.CaptionFontSize");
        _title.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        _title.Text = PhoneWindow.AppTitle;

        // The glyph strings are icon-font code points that GarvoraIcon renders; the ids are the
        // test ids and also pick the label in CaptionButton.
        _minimize = CaptionButton("\uE921", "window_minimize", () => window.WindowState = WindowState.Minimized);
        _close = CaptionButton("\uE8BB", "window_close", window.Close);

        // The title takes what remains.
        var bar = new DockPanel();
        // Docked items fill in the order they are added, so close sits at the far right and
        // minimize to its left; the title goes last and fills what remains.
        DockPanel.SetDock(_close, Dock.Right);
        DockPanel.SetDock(_minimize, Dock.Right);
        bar.Children.Add(_close);
        bar.Children.Add(_minimize);
        bar.Children.Add(_title);
        _caption.Child = bar;
        _caption.TestId("window_caption");

        // A real Win32 caption shows the system menu on its right button; the borderless
        // window keeps that on the caption's secondary press.
        _caption.MouseRightButtonUp += (_, e) =>
        {
            // The click point is in window DIPs; PointToScreen converts it to screen pixels, which
            // are scaled back to logical units, where the system menu is placed.
            Point screen = window.PointToScreen(e.GetPosition(window));
            Matrix? fromDevice = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice;
            SystemCommands.ShowSystemMenu(window, fromDevice?.Transform(screen) ?? screen);
            e.Handled = true;
        };

        _host.Content = content;
        // The caption is added before the host so that it docks on top; the host, added last,
        // fills the rest of the body.
        DockPanel.SetDock(_caption, Dock.Top);
        var body = new DockPanel();
        body.Children.Add(_caption);
        body.Children.Add(_host);
        _inner.Children.Add(body);
        _corpus.Child = _inner;
        _corpus.TestId("phone_corpus");
        Children.Add(_shadow);
        Children.Add(_corpus);

        // The corpus is recentred and the drag region moved whenever the window is resized.
        SizeChanged += (_, _) => Relayout();
        // The clip is cut one DIP inside the corpus radius, so inner content never paints over the
        // rounded 1-DIP border at the corners.
        _inner.SizeChanged += (_, e) =>
        {
            _inner.Clip = new RectangleGeometry(new Rect(e.NewSize), Radius - 1, Radius - 1);
        };

        // The HWND does not exist at construction.
        window.SourceInitialized += (_, _) => RestoreFrameStyle(window);

        // The title dims while the window is inactive.
        window.Activated += (_, _) => _title.Opacity = 1.0;
        // Activated restores full opacity; 0.6 is the inactive dimming.
        window.Deactivated += (_, _) => _title.Opacity = 0.6;
    }

    /// <summary>Re-labels both window buttons from the current strings.</summary>
    public void Relocalize()
    {
        Label(_minimize, PhoneStrings.Minimize);
        Label(_close, UiStrings.Close);
    }

    /// <summary>A caption button — an icon glyph, no rectangle of its own.</summary>
    private Button CaptionButton(string glyph, string id, Action click)
    {
        var button = new Button
        {
            Content = new GarvoraIcon { Glyph = glyph, FontSize = 10 },
            Width = 46,
            Height = CaptionHeight,
            MinHeight = 0,
            MinWidth = 0
        };
        button.SetResourceReference(StyleProperty, "Garvora.Style.IconButton");
        button.Focusable = false;
        // A chrome caption region takes all mouse input for dragging; without this flag the
        // buttons inside it would never receive a click.
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.TestId(id);
        button.Click += (_, _) => click();
        // Only close gets the red hover. Leaving the button clears the local values, so the
        // style's own brushes apply again.
        if (id == "window_close")
        {
            button.MouseEnter += (_, _) =>
            {
                button.Background = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
                button.Foreground = Brushes.White;
            };
            button.MouseLeave += (_, _) =>
            {
                button.ClearValue(BackgroundProperty);
                button.ClearValue(Control.ForegroundProperty);
            };
        }
        // The id picks the initial label; Relocalize relabels both later.
        Label(button, id == "window_close" ? UiStrings.Close : PhoneStrings.Minimize);
        return button;
    }

    /// <summary>A caption button's screen-reader name and tooltip — the same text for both.</summary>
    private static void Label(Button b, string label)
    {
        b.A11yName(label);
        b.ToolTip = label;
    }

    /// <summary>Frozen, so the one static brush can be shared.</summary>
    private static Brush Freeze(Brush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>Centres the corpus at the size the layout gives for the window, and moves the caption to match.</summary>
    private void Relayout()
    {
        double w = ActualWidth;
        double h = ActualHeight;
        // Before the first layout the size is zero; there is nothing to centre yet.
        if (w <= 0 || h <= 0)
            return;

        (double corpusW, double corpusH) = PhoneWindowLayout.Corpus(w, h);
        foreach (Border piece in new[] { _shadow, _corpus })
        {
            piece.Width = corpusW;
            piece.Height = corpusH;
            piece.HorizontalAlignment = HorizontalAlignment.Center;
            piece.VerticalAlignment = VerticalAlignment.Center;
        }
        // The drag region is measured from the top of the window, not from the corpus. For
        // example, a 700-DIP-high window with a 640-DIP corpus leaves a 30-DIP top gap, so
        // CaptionHeight becomes 30 + 34 = 64, which ends the drag region at the bottom of the
        // visible caption.
        _chrome.CaptionHeight = ((h - corpusH) / 2) + CaptionHeight;
    }

    // ── Win32 ──────────────────────────────────────────────────────────────────

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(nint hwnd, int index, int value);

    /// <summary>Puts back the caption, system menu, sizing frame and minimize and maximize
    /// bits that a borderless window lacks, so the system treats it as a normal window.</summary>
    private static void RestoreFrameStyle(Window window)
    {
        // The handle is zero until SourceInitialized; this returns if it is called earlier.
        nint hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == 0)
            return;

        const int gwlStyle = -16;
        int style = GetWindowLong(hwnd, gwlStyle);
        // WindowStyle.None removes these bits. Without them the window has no snap, no minimize
        // animation and no system menu. The bits are ORed into the current style, so the other
        // style bits stay as they were.
        SetWindowLong(hwnd, gwlStyle,
            style
            | /*WS_CAPTION    */ 0x00C00000
            | /*WS_SYSMENU    */ 0x00080000
            | /*WS_THICKFRAME */ 0x00040000
            | /*WS_MINIMIZEBOX*/ 0x00020000
            | /*WS_MAXIMIZEBOX*/ 0x00010000);
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwcpRound = 2;

    /// <summary>Asks the desktop window manager for rounded corners and a frame matching the
    /// theme. <see cref="DwmwaWindowCornerPreference"/> is a Windows 11 attribute; on an
    /// older build the window keeps its square corners.</summary>
    public static void RoundCorners(Window window)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == 0)
            return;

        // A missing dwmapi or a missing entry point is swallowed, so the window keeps its square
        // corners and default frame. A failing HRESULT is ignored as well.
        try
        {
            int value = DwmwcpRound;
            DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref value, sizeof(int));

            // The dark-mode attribute is set only when this method runs, so a later change of
            // theme needs another call.
            int dark = GarvoraTheme.IsDark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
            // Not an operating system that has it; the frame keeps what Windows drew.
        }
    }
}

/// <summary>A border that reports itself to UI Automation as a pane named after the frame.</summary>
internal sealed class UiaBorder : Border
{
    /// <summary>
    /// The peer reports the element as a pane whose class name is PhoneFrame.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer(UiaBorder owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
        protected override string GetClassNameCore() => nameof(PhoneFrame);
    }
}
