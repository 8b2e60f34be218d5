using System.Windows;

namespace VelreVan.Ui.PbxManage;

/// <summary>One page of the PBX manage window (<see cref="PmTwoPane"/>): its title, the list on the
/// left and the card beside it. A section swaps the card of the top page through the window's
/// ShowCard; the list stays the one the page was opened with.</summary>
internal sealed class PmDeskPage(string title, UIElement list, UIElement? card = null)
{
    public string Title { get; } = title;

    public UIElement List { get; } = list;

    public UIElement? Card { get; set; } = card;
}
