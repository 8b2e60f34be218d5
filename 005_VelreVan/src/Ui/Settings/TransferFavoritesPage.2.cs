/*
 * Shows the transfer favorites screen: Render puts a single favorites editor in the body, and the
 * header's refresh action asks the shell's transfer hub to reload favorites.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.UiModel;
using VelreVan.Calls;
using VelreVan.Platform;
using VelreVan.Conversation;
using VelreVan.Transfer;
using Garvora.UI.Navigation;
using Garvora.UI.Paging;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Settings;

/// <summary>
/// «Избранное» как отдельный экран из меню «Переадресация»: заголовок
/// с командой обновления и редактор.
/// </summary>
public sealed class TransferFavoritesPage : PhonePage
{
    public TransferFavoritesPage(PhoneShell shell) : base(shell,
        PhoneScreen.Favorites, "transfer_favorites_screen")
    {
    }

    /// <summary>
    /// Only the header action named "refresh" gets a handler; any other action returns null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction action)
        => action.Action == "refresh" ? () => XferHub.Of(Shell).RefreshFavoritesAsync() : null;

    protected override void Render()
    {
        // Clearing first keeps a repeated Render from adding a second editor below the first.
        Body.Children.Clear();
        Body.Children.Add(new TransferFavoritesEditor(Shell));
    }
}
