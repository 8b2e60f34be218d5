/*
 * Shows a settings page whose body holds one transfer favorites editor and sends the header
 * refresh action to the XferHub obtained for the shell.
 */
using System;
using System.Windows.Controls;
using VelreVan.UiModel;

namespace VelreVan.Ui.Settings;

/// <summary>
/// Settings → transfer favorites screen, hosting the
/// <see cref="TransferFavoritesEditor"/>. Refresh rehydrates the list.
/// </summary>
public sealed class TransferFavoritesPage : PhonePage
{
    public TransferFavoritesPage(PhoneShell shell)
        : base(shell, PhoneScreen.TransferFavorites, "transfer_favorites_screen")
    {
    }

    /// <summary>
    /// Any action name other than "refresh" yields null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a) => a.Action switch
    {
        "refresh" => () => XferHub.Of(Shell).RefreshFavoritesAsync(),
        _ => null,
    };

    protected override void Render()
    {
        // Clearing first keeps repeated renders from stacking editors.
        Body.Children.Clear();
        Body.Children.Add(new TransferFavoritesEditor(Shell));
    }
}
