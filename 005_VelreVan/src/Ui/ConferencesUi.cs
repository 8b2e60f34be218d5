using System.Windows.Controls;
using VelreVan.Contacts;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The conference rooms of the directory (<see cref="ConferenceRooms"/>), each a row that dials the room.</summary>
internal static class ConferencesUi
{
    /// <summary>
    /// Lists the rooms that ConferenceRooms finds in the shell's directory and waits until the
    /// dialog closes.
    /// </summary>
    public static async Task OpenAsync(PhoneShell shell)
    {
        var list = new StackPanel();
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.ContactsConferences, Content = list, PrimaryText = PhoneStrings.Done, ShowSecondary = false,
        }.TestId(PhoneUiElements.Id(PhoneUiElement.ContactsConferences) + "-dialog");
        foreach (var room in ConferenceRooms.FromDirectory(shell.Data.Directory))
            list.Children.Add(Kit.NavRow(room.Name, PhoneStrings.InternalNumber(room.Extension), "conference_" + room.Extension, () =>
            {
                // The list is asked to close before the dial starts, so the call does not open
                // behind a dialog that is still showing.
                dialog.RequestClose(true);
                shell.Dial(room.Extension, room.Name);
            }));
        await GarvoraDialogs.ShowAsync(shell, dialog);
    }
}
