// Stand-in for the maker's WPF kit (Garvora.UI.Controls): a stack of pages over a root view. The
// root shows while the stack is empty; a pushed page shows under a bar with Back and its title.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

/// <summary>A page that a <see cref="PageStack"/> shows.</summary>
public class StackPage : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(StackPage), new PropertyMetadata(null, (d, _) => ((StackPage)d).Stack?.RefreshTexts()));

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    private FrameworkElement? _actions;

    /// <summary>The page's own buttons, shown at the right of the bar over it.</summary>
    public FrameworkElement? Actions
    {
        get => _actions;
        set { _actions = value; Stack?.RefreshTexts(); }
    }

    /// <summary>The stack the page is on, or null while it is on none.</summary>
    public PageStack? Stack { get; internal set; }

    /// <summary>Whether Back may leave the page now.</summary>
    public virtual bool CanGoBack => true;

    /// <summary>The page came to the top of its stack.</summary>
    protected virtual void OnShown() { }

    /// <summary>The page left its stack.</summary>
    protected virtual void OnClosed() { }

    internal void RaiseShown() => OnShown();

    internal void RaiseClosed() => OnClosed();
}

public class PageStack : ContentControl
{
    private readonly List<StackPage> _pages = [];
    private readonly DockPanel _frame = new();
    private readonly Button _back = new() { Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
    private readonly TextBlock _title = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ContentControl _page = new() { Focusable = false };
    private readonly ContentControl _actions = new() { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
    private UIElement? _root;

    public PageStack()
    {
        Focusable = false;
        var bar = new DockPanel();
        _back.Click += (_, _) => GoBack();
        bar.Children.Add(_back.TestId("stack_back"));
        DockPanel.SetDock(_actions, Dock.Right);
        bar.Children.Add(_actions);
        bar.Children.Add(_title.TestId("stack_title"));
        DockPanel.SetDock(bar, Dock.Top);
        _frame.Children.Add(bar);
        _frame.Children.Add(_page);
        _title.SetResourceReference(StyleProperty, "Garvora.Text.Title");
        RefreshTexts();
    }

    /// <summary>The view shown while no page is pushed.</summary>
    public UIElement? Root
    {
        get => _root;
        set { _root = value; Show(); }
    }

    public IReadOnlyList<StackPage> Pages => _pages.ToArray();

    public StackPage? Top => _pages.Count > 0 ? _pages[^1] : null;

    public bool AtRoot => _pages.Count == 0;

    /// <summary>Raised after a push or a pop.</summary>
    public event EventHandler? Changed;

    public void Push(StackPage page)
    {
        if (_pages.Contains(page)) return;
        page.Stack = this;
        _pages.Add(page);
        Show();
        page.RaiseShown();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Pops the top page.</summary>
    public void Pop()
    {
        if (Top is { } top) Pop(top);
    }

    /// <summary>Pops <paramref name="page"/> and every page above it.</summary>
    public void Pop(StackPage page)
    {
        var at = _pages.IndexOf(page);
        if (at < 0) return;
        var gone = _pages.Skip(at).Reverse().ToList();
        _pages.RemoveRange(at, _pages.Count - at);
        Show();
        foreach (var p in gone)
        {
            p.Stack = null;
            p.RaiseClosed();
        }
        Top?.RaiseShown();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void PopAll()
    {
        if (_pages.Count > 0) Pop(_pages[0]);
    }

    /// <summary>Reads the titles again (after a change of language).</summary>
    public void RefreshTexts()
    {
        _back.Content = UiStrings.Back;
        System.Windows.Automation.AutomationProperties.SetName(_back, UiStrings.Back);
        _title.Text = Top?.Title ?? "";
        var actions = Top?.Actions;
        if (!ReferenceEquals(_actions.Content, actions))
        {
            // An element shows in one place only: it leaves the page it was last shown over.
            _actions.Content = null;
            _actions.Content = actions is { Parent: null } ? actions : null;
        }
    }

    /// <summary>Back, as the Back button does it: the top page may refuse.</summary>
    public bool GoBack()
    {
        if (Top is not { } top || !top.CanGoBack) return false;
        Pop(top);
        return true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (!e.Handled && (e.Key == Key.BrowserBack || (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt)))
            e.Handled = GoBack();
    }

    private void Show()
    {
        if (Top is { } top)
        {
            _page.Content = top;
            Content = _frame;
        }
        else
        {
            _page.Content = null;
            Content = _root;
        }
        RefreshTexts();
    }
}

/// <summary>A screen with an optional header bar (Back and a title) above its content.</summary>
public class ScreenScaffold : ContentControl
{
    private readonly DockPanel _frame = new();
    private readonly DockPanel _header = new();
    private readonly Button _back = new() { Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2), Visibility = Visibility.Collapsed };
    private readonly TextBlock _title = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
    private readonly ContentControl _body = new() { Focusable = false };

    public ScreenScaffold()
    {
        Focusable = false;
        _back.Content = UiStrings.Back;
        System.Windows.Automation.AutomationProperties.SetName(_back, UiStrings.Back);
        _back.Click += (_, _) => { if (BackCommand?.CanExecute(null) == true) BackCommand.Execute(null); };
        _title.SetResourceReference(StyleProperty, "Garvora.Text.Title");
        _header.Children.Add(_back.TestId("screen_back"));
        _header.Children.Add(_title.TestId("screen_title"));
        DockPanel.SetDock(_header, Dock.Top);
        _frame.Children.Add(_header);
        _frame.Children.Add(_body);
        base.Content = _frame;
    }

    /// <summary>The screen's content, shown under the header.</summary>
    public new object? Content
    {
        get => _body.Content;
        set => _body.Content = value;
    }

    public string? Title
    {
        get => _title.Text;
        set => _title.Text = value ?? "";
    }

    public bool ShowHeader
    {
        get => _header.Visibility == Visibility.Visible;
        set => _header.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    private ICommand? _backCommand;

    /// <summary>What Back does; the Back button shows only when one is set.</summary>
    public ICommand? BackCommand
    {
        get => _backCommand;
        set
        {
            _backCommand = value;
            _back.Visibility = value != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
