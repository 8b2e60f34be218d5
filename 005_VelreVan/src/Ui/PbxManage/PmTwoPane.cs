using System.Windows;
using System.Windows.Controls;

namespace VelreVan.Ui.PbxManage;

/// <summary>The PBX manage window's body: a stack of <see cref="PmDeskPage"/>s, the top one shown as
/// its list on the left and its card on the right. Back pops the top page; the root page stays.</summary>
internal sealed class PmTwoPane : Grid
{
    private readonly List<PmDeskPage> _pages = [];
    private readonly ScrollViewer _list = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly ScrollViewer _card = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    public PmTwoPane()
    {
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 280 });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        SetColumn(_card, 1);
        Children.Add(_list);
        Children.Add(_card);
    }

    /// <summary>The top page's title, each time another page comes to the top.</summary>
    public event Action<string>? TitleChanged;

    /// <summary>A page Back took off; raised once the page under it is shown.</summary>
    public event Action<PmDeskPage>? Popped;

    public PmDeskPage? Top => _pages.Count > 0 ? _pages[^1] : null;

    /// <summary>Drops every page and starts over from <paramref name="root"/>.</summary>
    public void Reset(PmDeskPage root)
    {
        _pages.Clear();
        _pages.Add(root);
        Show();
    }

    public void Push(PmDeskPage page)
    {
        _pages.Add(page);
        Show();
    }

    /// <summary>Pops the top page; false when only the root page is left.</summary>
    public bool Back()
    {
        if (_pages.Count < 2) return false;
        var page = _pages[^1];
        _pages.RemoveAt(_pages.Count - 1);
        Show();
        Popped?.Invoke(page);
        return true;
    }

    /// <summary>Shows <paramref name="card"/> beside the top page's list (null empties the card pane).</summary>
    public void ShowCard(UIElement? card)
    {
        if (Top is not { } top) return;
        top.Card = card;
        _card.Content = card;
    }

    private void Show()
    {
        var top = _pages[^1];
        // Both panes let go first, so an element may move from one pane to the other.
        _list.Content = null;
        _card.Content = null;
        _list.Content = top.List;
        _card.Content = top.Card;
        TitleChanged?.Invoke(top.Title);
    }
}
