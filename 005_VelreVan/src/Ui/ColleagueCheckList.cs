using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Contacts;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The colleague picker's list: every colleague with a tick for a favourite, in the kept order
/// (<see cref="ColleagueOrder"/>); with a place to keep the order in, each ticked row moves up or down.</summary>
internal sealed class ColleagueCheckList : StackPanel
{
    private readonly IReadOnlyList<PhoneDirectoryEntry> _pool;
    private readonly HashSet<string> _picked;
    private readonly Func<string, bool> _toggle;
    private readonly Action<IReadOnlyList<string>>? _reorder;
    private IReadOnlyList<string> _order;

    /// <param name="toggle">Flips one colleague and answers whether it is a favourite now.</param>
    /// <param name="reorder">Keeps a new order; null when there is nowhere to keep it, and the rows don't move.</param>
    public ColleagueCheckList(IReadOnlyList<PhoneDirectoryEntry> pool, IReadOnlyList<string> order, HashSet<string> picked,
        Func<string, bool> toggle, Action<IReadOnlyList<string>>? reorder)
    {
        _pool = pool;
        _picked = picked;
        _toggle = toggle;
        _reorder = reorder;
        _order = ColleagueOrder.Arrange(order, pool.Select(e => e.Extension).ToList());
        this.TestId("favorites_list");
        Render();
    }

    /// <summary>Back to the directory's order, after the kept order was cleared.</summary>
    public void Reset()
    {
        _order = _pool.Select(e => e.Extension).ToList();
        Render();
    }

    private void Render()
    {
        Children.Clear();
        foreach (var ext in _order)
        {
            if (_pool.FirstOrDefault(e => e.Extension == ext) is not { } e) continue;
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            if (_reorder is not null && _picked.Contains(ext))
            {
                var moves = new StackPanel { Orientation = Orientation.Horizontal };
                moves.Children.Add(Kit.TextButton("↑", $"favorites_up-{ext}", () => Move(ext, -1)).A11yName(PhoneStrings.XfMoveUp));
                moves.Children.Add(Kit.TextButton("↓", $"favorites_down-{ext}", () => Move(ext, 1)).A11yName(PhoneStrings.XfMoveDown));
                DockPanel.SetDock(moves, Dock.Right);
                row.Children.Add(moves);
            }
            var box = new CheckBox
            {
                Content = $"{e.Name} · {PhoneStrings.InternalNumber(e.Extension)}",
                IsChecked = _picked.Contains(ext),
                VerticalAlignment = VerticalAlignment.Center,
            }.TestId($"favorites_pick-{ext}");
            box.Click += (_, _) =>
            {
                if (_toggle(ext)) _picked.Add(ext);
                else _picked.Remove(ext);
                Render();
            };
            row.Children.Add(box);
            Children.Add(row);
        }
    }

    private void Move(string ext, int delta)
    {
        // Only the favourites are ordered; a step skips the colleagues that aren't ticked.
        var favs = _order.Where(_picked.Contains).ToList();
        var moved = ColleagueOrder.MoveBy(favs, ext, delta);
        if (ReferenceEquals(moved, favs)) return;
        _order = [.. moved, .. _order.Where(x => !_picked.Contains(x))];
        _reorder!(moved);
        Render();
    }
}
