// Stand-in for the maker's WPF kit (Garvora.UI.Navigation): a shell with a row of navigation items
// (at the left as a rail, or along the bottom as icons), a header above the content, and the
// content. Selecting an item raises SelectionChanged; the caller swaps the content.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Garvora.UI.Controls;

namespace Garvora.UI.Navigation;

public enum NavMode
{
    /// <summary>A column of items at the left.</summary>
    Rail,

    /// <summary>A row of items along the bottom.</summary>
    Icons,
}

/// <summary>One destination: its stable id (also its test id), its title and its icon concept.</summary>
public sealed record NavItem(string TestId, string Title, string? Icon = null);

public class NavigationShell : ContentControl
{
    private readonly DockPanel _frame = new();
    private readonly StackPanel _nav = new();
    private readonly ContentControl _header = new() { Focusable = false };
    private readonly ContentControl _body = new() { Focusable = false };
    private NavMode _mode = NavMode.Rail;
    private bool _navVisible = true;

    public NavigationShell()
    {
        Focusable = false;
        Items.CollectionChanged += OnItemsChanged;
        base.Content = _frame;
        Layout();
    }

    public ObservableCollection<NavItem> Items { get; } = [];

    public NavItem? SelectedItem { get; private set; }

    /// <summary>Raised with the item left and the item selected.</summary>
    public event EventHandler<(NavItem? Previous, NavItem? Current)>? SelectionChanged;

    public NavMode Mode
    {
        get => _mode;
        set { _mode = value; Layout(); }
    }

    /// <summary>Whether the row of items shows.</summary>
    public bool IsNavVisible
    {
        get => _navVisible;
        set { _navVisible = value; _nav.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    }

    /// <summary>Shown above the content.</summary>
    public object? Header
    {
        get => _header.Content;
        set => _header.Content = value;
    }

    /// <summary>The content beside (or above) the items.</summary>
    public new object? Content
    {
        get => _body.Content;
        set => _body.Content = value;
    }

    /// <summary>Selects the item with the id (no change when there is none).</summary>
    public void Select(string? id)
    {
        var item = Items.FirstOrDefault(i => i.TestId == id);
        if (item == null) return;
        var previous = SelectedItem;
        SelectedItem = item;
        Paint();
        if (!Equals(previous, item)) SelectionChanged?.Invoke(this, (previous, item));
    }

    /// <summary>Ctrl+Tab and Ctrl+Shift+Tab move to the next and previous item.</summary>
    public void HandleKey(KeyEventArgs e)
    {
        if (e.Handled || !_navVisible || Items.Count == 0) return;
        if (e.Key != Key.Tab || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
        var at = SelectedItem == null ? -1 : Items.IndexOf(SelectedItem);
        var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1;
        Select(Items[((at + step) % Items.Count + Items.Count) % Items.Count].TestId);
        e.Handled = true;
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (SelectedItem != null && !Items.Contains(SelectedItem))
            SelectedItem = Items.FirstOrDefault(i => i.TestId == SelectedItem.TestId);
        if (SelectedItem == null && Items.Count > 0) SelectedItem = Items[0];
        Paint();
    }

    private void Layout()
    {
        _frame.Children.Clear();
        _nav.Orientation = _mode == NavMode.Rail ? Orientation.Vertical : Orientation.Horizontal;
        _nav.HorizontalAlignment = _mode == NavMode.Rail ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
        DockPanel.SetDock(_nav, _mode == NavMode.Rail ? Dock.Left : Dock.Bottom);
        DockPanel.SetDock(_header, Dock.Top);
        _frame.Children.Add(_nav);
        _frame.Children.Add(_header);
        _frame.Children.Add(_body);
        Paint();
    }

    private void Paint()
    {
        _nav.Children.Clear();
        foreach (var item in Items)
        {
            var b = new ToggleButton
            {
                Content = _mode == NavMode.Rail ? item.Title : new GarvoraIcon { Concept = item.Icon, ToolTip = item.Title },
                IsChecked = Equals(item, SelectedItem),
                Margin = new Thickness(2),
                Padding = new Thickness(8, 4, 8, 4),
            }.TestId(item.TestId);
            AutomationProperties.SetName(b, item.Title);
            var id = item.TestId;
            b.Click += (_, _) => Select(id);
            _nav.Children.Add(b);
        }
    }
}
