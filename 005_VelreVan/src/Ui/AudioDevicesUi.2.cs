/*
 * Builds WPF pickers for the call microphone and output device. AddPickers adds a caption and a
 * combo box for each direction to a panel. Each combo lists a system-default item with a null tag,
 * followed by the devices of that kind. A pick stores the id in Prefs and sends both current ids
 * to Media when one is present. The public Picker wraps the same controls in a dialog.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Support;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Rtc;

namespace VelreVan.Ui;

/// <summary>Выбор устройств разговора: микрофон и динамики/наушники.
/// Выбор сразу сохраняется и передаётся медиа.</summary>
internal static class AudioDevicesUi
{
    public static void AddPickers(Panel to, PhoneHost host, IReadOnlyList<AudioDevice> devices)
    {
        to.Children.Add(Kit.Caption(PhoneStrings.Mic));
        to.Children.Add(Picker(devices, "input", host.Prefs.AudioInput, "settings-mic", id =>
        {
            // Prefs is written first, so the media call gets the new input together with the
            // stored output. The returned task is not awaited.
            host.Prefs.AudioInput = id;
            host.Media?.SelectDevicesAsync(id, host.Prefs.AudioOutput);
        }));
        to.Children.Add(Kit.Caption(PhoneStrings.WinSpeaker));
        to.Children.Add(Picker(devices, "output", host.Prefs.AudioOutput, "settings-speaker", id =>
        {
            host.Prefs.AudioOutput = id;
            host.Media?.SelectDevicesAsync(host.Prefs.AudioInput, id);
        }));
        // With no input device in the list, a privacy hint is added below the pickers.
        if (!devices.Any(d => d.IsInput))
            to.Children.Add(Kit.Caption(PhoneStrings.WinMicPrivacy));
    }

    /// <summary>Диалог выбора устройств.</summary>
    public static GarvoraDialog Picker(PhoneHost host, IReadOnlyList<AudioDevice> devices)
    {
        var panel = new StackPanel();
        AddPickers(panel, host, devices);
        return new GarvoraDialog
        {
            Title = PhoneStrings.Audio,
            Content = panel,
            PrimaryText = PhoneStrings.Done,
            ShowSecondary = false,
        };
    }

    static ComboBox Picker(IReadOnlyList<AudioDevice> devices, string kind, string? selected, string testId, Action<string?> onPick)
    {
        var box = new ComboBox { MinWidth = 300, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 2, 0, 8) };
        box.TestId(testId);
        box.Items.Add(new ComboBoxItem { Content = PhoneStrings.WinSystemDefault, Tag = null });
        foreach (var d in devices.Where(d => d.Kind == kind))
            box.Items.Add(new ComboBoxItem { Content = d.Label.Length > 0 ? d.Label : d.Id, Tag = d.Id });
        // FindIndex gives -1 when the saved id is absent, and Math.Max turns that into 0, the
        // system default. A null saved id matches the default item's null Tag.
        box.SelectedIndex = Math.Max(0, box.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (string?)i.Tag == selected));
        // Subscribing after the initial SelectedIndex is set keeps the preselection from firing
        // onPick and rewriting prefs.
        box.SelectionChanged += (_, _) =>
        {
            // The default item yields null, which is stored as "use system default".
            onPick((box.SelectedItem as ComboBoxItem)?.Tag as string);
        };
        return box;
    }
}
