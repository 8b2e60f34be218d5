using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Support;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.Voip.Rtc;

namespace VelreVan.Ui;

/// <summary>Выбор микрофона и динамиков. Список перечитываем на <see cref="Window.Activated"/> после открытия настроек
/// конфиденциальности микрофона: окно на это время теряет фокус, и свежий список ловится уже возвратом сюда.</summary>
internal static class AudioDevicesUi
{
    /// <summary>
    /// The window's Activated handler is attached on Loaded and removed on Unloaded, so a closed
    /// dialog is not kept alive by its window.
    /// </summary>
    public static void AddPickers(Panel to, PhoneHost host, IReadOnlyList<AudioDevice> devices)
    {
        var panel = new StackPanel();
        to.Children.Add(panel);
        Window? window = null;
        // Не перечитывать на каждой активации окна: сразу после ответа ОС на запрос доступа активация идёт шквалом — перечитываем один раз и не параллельно.
        var pending = false;
        var refreshing = false;
        panel.Loaded += OnLoaded;
        panel.Unloaded += OnUnloaded;
        RenderPickers(panel, host, devices, OpenPrivacy);

        async void OnActivated(object? sender, EventArgs args)
        {
            if (!pending || refreshing || !panel.IsLoaded || host.Media is not { } media) return;
            // pending is cleared before the await, so activations that arrive during the refresh
            // do not start a second one.
            pending = false;
            refreshing = true;
            try
            {
                var current = await media.DevicesAsync();
                // The panel may unload while devices are being read; nothing is rendered into a
                // detached panel.
                if (!panel.IsLoaded) return;
                panel.Children.Clear();
                RenderPickers(panel, host, current, OpenPrivacy);
            }
            catch (Exception ex)
            {
                host.Log.Warn("media", "microphone settings: refresh failed", ex);
                GarvoraToasts.Show(panel, PhoneStrings.WinMicPrivacy);
            }
            finally { refreshing = false; }
        }

        /// <summary>Открыть системную страницу конфиденциальности микрофона.</summary>
        void OpenPrivacy()
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });
                // Set only once the settings page actually launched; otherwise the next activation
                // would re-read for nothing.
                pending = true;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                pending = false;
                host.Log.Warn("media", "microphone settings: could not open", ex);
                GarvoraToasts.Show(panel, PhoneStrings.WinMicPrivacy);
            }
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // GetWindow is only meaningful once the panel is in the visual tree, hence the lookup
            // on Loaded rather than at construction.
            window = Window.GetWindow(panel);
            if (window is not null) window.Activated += OnActivated;
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (window is not null) window.Activated -= OnActivated;
            window = null;
        }
    }

    /// <summary>Выбор микрофона и динамиков; без устройств записи — подсказка и кнопка настроек конфиденциальности.</summary>
    private static void RenderPickers(Panel to, PhoneHost host, IReadOnlyList<AudioDevice> devices, Action openPrivacy)
    {
        to.Children.Add(Kit.Caption(PhoneStrings.Mic));
        to.Children.Add(Picker("input", host.Prefs.AudioInput, "settings-mic", id =>
        {
            host.Prefs.AudioInput = id;
            // Если уже держим звонок — переключить запись, не заходя в него.
            host.Media?.SelectDevicesAsync(id, host.Prefs.AudioOutput);
        }));

        to.Children.Add(Kit.Caption(PhoneStrings.WinSpeaker));
        to.Children.Add(Picker("output", host.Prefs.AudioOutput, "settings-speaker", id =>
        {
            host.Prefs.AudioOutput = id;
            host.Media?.SelectDevicesAsync(host.Prefs.AudioInput, id);
        }));

        // Устройств записи нет — скорее всего, доступ к микрофону закрыт в настройках конфиденциальности Windows.
        if (!devices.Any(d => d.IsInput))
        {
            to.Children.Add(Kit.Caption(PhoneStrings.WinMicPrivacy));
            to.Children.Add(Kit.Button(PhoneStrings.OpenSettings, false, "settings-mic-privacy", openPrivacy));
        }

        // Первый элемент — системное устройство по умолчанию, без id.
        ComboBox Picker(string kind, string? selected, string testId, Action<string?> onPick)
        {
            var box = new ComboBox { MinWidth = 300, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 2, 0, 8) }.TestId(testId);
            // A null Tag stands for the system default; picking it stores null.
            box.Items.Add(new ComboBoxItem { Content = PhoneStrings.WinSystemDefault, Tag = null });
            // Devices with an empty label are shown by id.
            foreach (var d in devices.Where(d => d.Kind == kind)) box.Items.Add(new ComboBoxItem { Content = d.Label.Length > 0 ? d.Label : d.Id, Tag = d.Id });
            // A saved id no longer in the list gives -1, which Math.Max turns into the system
            // default. The selection is set before SelectionChanged is hooked, so building the
            // picker never writes prefs.
            box.SelectedIndex = Math.Max(0, box.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (string?)i.Tag == selected));
            box.SelectionChanged += (_, _) => onPick(((ComboBoxItem?)box.SelectedItem)?.Tag as string);
            return box;
        }
    }

    public static GarvoraDialog Picker(PhoneHost host, IReadOnlyList<AudioDevice> devices)
    {
        var panel = new StackPanel();
        AddPickers(panel, host, devices);
        return new GarvoraDialog { Title = PhoneStrings.Audio, Content = panel, PrimaryText = PhoneStrings.Done, ShowSecondary = false };
    }
}
