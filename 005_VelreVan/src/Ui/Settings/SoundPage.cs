/*
 * Builds the sound and notification settings: ring volume, audio devices and headset keys,
 * auto-answer, PBX ring signals, translation language, Windows settings with autostart, and a
 * collapsed advanced section. Switches write straight into Host.Prefs, while sliders commit only
 * when released, on a key press or on focus loss. Device pickers and the autostart row are filled
 * asynchronously into placeholders after Render returns. The translation-language row lives in a
 * persistent container that Xfer.Changed redraws on its own. Attach starts a language refresh, and
 * Detach unsubscribes and stops any ring preview.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.Platform;
using VelreVan.Platform.Headset;
using VelreVan.Strings;
using VelreVan.Transfer;
using VelreVan.Ui.Ring;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Rtc;

namespace VelreVan.Ui.Settings;

/// <summary>
/// «Звук и уведомления»: громкость звонка, аудиоустройства и кнопки гарнитуры, автоответ,
/// сигналы АТС, язык перевода, системные настройки и дополнительные параметры медиа.
/// </summary>
public sealed class SoundPage(PhoneShell shell) : PhonePage(shell, PhoneScreen.Sound, "settings_sound_screen")
{
    /// <summary>
    /// Kept as a field across renders, so FillTranslateLang can swap just its content when Xfer
    /// changes without rebuilding the page.
    /// </summary>
    private readonly ContentControl _translateLang = Kit.Flush(new ContentControl());
    /// <summary>
    /// Looked up through XferHub.Of(Shell) on every access rather than cached.
    /// </summary>
    private XferHub Xfer => XferHub.Of(Shell);

    protected override void Attach()
    {
        Xfer.Changed += FillTranslateLang;   // язык перевода обновился — строку перерисовать
        // The refresh is not awaited; the row is redrawn through the Changed handler subscribed
        // above.
        Xfer.RefreshLangAsync();
    }
    protected override void Detach()
    {
        Xfer.Changed -= FillTranslateLang;
        RingPreview.Stop();   // ушли со страницы — пробный звонок стихает
    }

    protected override void Render()
    {
        // Render rebuilds every section from scratch; only _translateLang is reused.
        Body.Children.Clear();

        // Динамики: откуда идёт вызывной и входящий звук (Windows — точный выбор вывода).
        StackPanel speakers = new();
        // Placeholder that LoadAutostartAsync fills once the autostart state is known.
        ContentControl autostart = Kit.Flush(new ContentControl());
        Body.Children.Add(Kit.Section(PhoneStrings.IncomingSound, "settings_incoming_sound", [RingVolume()], 0));
        Body.Children.Add(Kit.Section(PhoneStrings.WinAudioDevices, "settings_audio_devices",
        [
            speakers,
            Kit.SwitchRow(PhoneStrings.WinHeadsetButtons, PhoneStrings.WinHeadsetButtonsHint,
                Host.Prefs.HeadsetButtons, "settings-headset-buttons", on =>
                {
                    Host.Prefs.HeadsetButtons = on;
                    // With no current HeadsetHub, the preference is still saved and nothing else
                    // is notified.
                    HeadsetHub.Current?.PrefsChanged();
                }),
            Kit.SwitchRow(PhoneStrings.WinMediaKeyAnswer, PhoneStrings.WinMediaKeyAnswerHint,
                Host.Prefs.MediaKeyAnswer, "settings-media-key-answer", on =>
                {
                    Host.Prefs.MediaKeyAnswer = on;
                    HeadsetHub.Current?.PrefsChanged();
                })
        ]));

        // The test id passed here becomes the card section's id.
        Body.Children.Add(AutoAnswerCard("settings.autoAnswer"));

        // «Сигналы АТС» и личные сигналы этого устройства.
        Body.Children.Add(Kit.Group("settings_pbx_ring",
            [
            Kit.SwitchRow(PhoneStrings.RsPbxSignalsTitle, PhoneStrings.WinRsPbxSignalsHint,
                Host.Prefs.PbxRingSignals, "settings-pbx-ring-signals", on =>
                {
                    Host.Prefs.PbxRingSignals = on;
                    Host.Log.Info("ring", "«Сигналы АТС» " + (on ? "включены" : "выключены"));
                }),
            // «Мои сигналы» видны только при подключённом аккаунте.
            Host.Connector.Account is null ? null : Kit.NavRow(PhoneStrings.RsMySignalsTitle, null,
                "settings_my_ring_signals", () => GarvoraDialogs.ShowAsync(Shell, new MyRingSignalsDialog(Host)))
            ]));

        // Язык перевода.
        Body.Children.Add(_translateLang);
        // Filled right away rather than waiting for the next Changed event, so the row shows
        // whatever Xfer already holds.
        FillTranslateLang();
        Body.Children.Add(Kit.Section(PhoneStrings.SettingsSystemTitle, "settings_system",
        [
            Kit.NavRow(PhoneStrings.NotificationSettings, null, "open_notification_settings",
                () => OpenUri("ms-settings:notifications")),
            autostart
        ]));

        // Мелкое — свёрнуто.
        Body.Children.Add(Kit.Group(null,
        [
            Kit.Disclosure(PhoneStrings.AdvancedSettings, "settings_advanced", Advanced)
        ]));

        // Both loads run without awaiting; their placeholders are already in Body, so the page
        // shows at once and fills in later.
        _ = LoadDevicesAsync(speakers);
        _ = LoadAutostartAsync(autostart);
    }

    private void FillTranslateLang()
    {
        // Значение — имя языка; без своего выбора — язык по местоположению, выбор
        // администратора помечен; без права менять — строка только для чтения.
        MyTranslateLang? l = Xfer.Lang;
        // Without language data the row is emptied and nothing is shown.
        if (l is null) { _translateLang.Content = null; return; }
        CallTranslateHub h = CallTranslateHub.Of(Shell);
        // With no own choice, the location default's name is wrapped in the "as location" text;
        // otherwise the effective language's name is shown.
        var value = l.Lang is null
            ? PhoneStrings.CtrSetLangAsLocation(h.LangName(l.Default))
            : h.LangName(l.Effective);
        // The admin marker is added only when a language is explicitly set and By is "admin".
        if (l.Lang is not null && l.By == "admin") value += " · " + PhoneStrings.CtrSetLangByAdmin;

        // Editable data gives a navigation row with a flag that opens TranslateLangPage; otherwise
        // a read-only info row with a read-only suffix.
        UIElement row = l.Editable
            ? Kit.NavRow(PhoneStrings.CtrSetLangTitle, value, PhoneUiElements.Id(PhoneUiElement.SettingsTranslateLang),
                () => Open(new TranslateLangPage(Shell)),
                tag => LanguageFlag.WithText(l.Effective, tag))
            : Kit.InfoRow(PhoneStrings.CtrSetLangTitle, value + " · " + PhoneStrings.CtrSetLangReadOnly)
                .TestId("translate-lang-readonly");
        _translateLang.Content = Kit.Section(null, null,
        [
            row,
            Kit.Caption(PhoneStrings.CtrSetLangSoundHint).TestId("translate-lang-sound-hint")
        ]);
    }

    /// <summary>
    /// Автоответ: режим (выключен / на все звонки), задержка перед ответом (0 — сразу)
    /// и интерком.
    /// </summary>
    private UIElement AutoAnswerCard(string testId)
    {
        // The snapshot only sets initial values; each handler re-reads Host.Prefs.AutoAnswer and
        // copies it with "with", so changing one field never restores another from this stale
        // copy.
        var model = Host.Prefs.AutoAnswer;
        var delayText = Kit.Text(DelayText(model.DelaySec), "Garvora.Text.Body", 4);
        // The delay controls are visible only in All mode, and the mode switch toggles them.
        var delayBox = new StackPanel { Visibility = model.Mode is AutoAnswerMode.All
            ? Visibility.Visible : Visibility.Collapsed };
        // Snapping to ticks keeps the delay in whole seconds from 0 to 10.
        var slider = new Slider { Minimum = 0, Maximum = 10, Value = model.DelaySec,
            SmallChange = 1, LargeChange = 1, TickFrequency = 1, IsSnapToTickEnabled = true,
            Margin = new Thickness(0, 2, 8, 0) };
        slider.TestId("auto-answer-delay");
        AutomationProperties.SetName(slider, PhoneStrings.AaDelay(10));
        // The label follows the slider live; a value of 3.6 rounds to 4, and 0 shows the "answer
        // now" text.
        slider.ValueChanged += (_, e) => delayText.Text = DelayText((int)Math.Round(e.NewValue));

        // Задержка сохраняется один раз — по отпусканию мыши, клавише или потере фокуса.
        void ApplyDelay() => Host.Prefs.AutoAnswer = Host.Prefs.AutoAnswer with
            { DelaySec = (int)Math.Round(slider.Value) };
        // Unlike the ring volume, ApplyDelay has no last-saved check, so each trigger writes the
        // preference again.
        slider.LostMouseCapture += (_, _) => ApplyDelay();
        slider.KeyUp += (_, _) => ApplyDelay();
        slider.LostFocus += (_, _) => ApplyDelay();

        delayBox.Children.Add(delayText);
        delayBox.Children.Add(slider);

        bool modeOn = model.Mode is AutoAnswerMode.All;
        // Declared before the switch so its callback can capture it; it is assigned only after the
        // switch exists.
        TextBlock? modeState = null;
        var modeCard = Kit.SwitchRow(PhoneStrings.AaMode, modeOn
                ? PhoneStrings.AaModeAll : PhoneStrings.AaModeOff, modeOn, "auto-answer-mode",
            on =>
            {
                Host.Prefs.AutoAnswer = Host.Prefs.AutoAnswer with
                { Mode = on ? AutoAnswerMode.All : AutoAnswerMode.Off };
                Host.Log.Info("call", "автоответ " + (on ? "на все звонки" : "выключен"));
                delayBox.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                // The label lookup can find nothing, in which case only the preference and
                // visibility change.
                if (modeState is not null)
                    modeState.Text = on ? PhoneStrings.AaModeAll : PhoneStrings.AaModeOff;
            });
        // Подпись под заголовком переключателя — второй TextBlock в его StackPanel.
        modeState = modeCard.Children.OfType<StackPanel>().FirstOrDefault()
            ?.Children.OfType<TextBlock>().Skip(1).FirstOrDefault();
        // Intercom is saved by itself; it is independent of mode and delay.
        var intercom = Kit.SwitchRow(PhoneStrings.AaIntercom, PhoneStrings.AaIntercomHint,
            model.Intercom, "auto-answer-intercom",
            on => Host.Prefs.AutoAnswer = Host.Prefs.AutoAnswer with { Intercom = on });

        return Kit.Section(PhoneStrings.AaCardTitle, testId,
        [
            modeCard,
            Kit.Caption(PhoneStrings.AaModeHint),
            delayBox,
            intercom,
            Kit.Caption(PhoneStrings.AaAllPlaces)
        ]);
    }

    /// <summary>0 с — сразу; ненулевое — обратный отсчёт перед принятием.</summary>
    private static string DelayText(int sec) => sec > 0 ? PhoneStrings.AaDelay(sec) : PhoneStrings.AaDelayNow;

    /// <summary>
    /// Ползунок громкости звонка: 0..100, шаг 5, значение справа. Сохраняется один раз —
    /// по отпусканию мыши, клавише или потере фокуса, — чтобы перетаскивание не писало
    /// в настройки беспрерывно; после сохранения звучит пробный звонок.
    /// </summary>
    private UIElement RingVolume()
    {
        // Initial text comes from the stored preference, not from the slider.
        var display = Kit.Caption(Host.Prefs.RingVolume + " %");
        var track = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        track.Children.Add(Kit.Text(PhoneStrings.WinRingVolume, "Garvora.Text.Body"));
        // Not snapped to ticks, so values are rounded when shown and saved.
        var slider = new Slider
        {
            Minimum = 0, Maximum = 100, Value = Host.Prefs.RingVolume,
            SmallChange = 5, LargeChange = 10, TickFrequency = 10,
            Margin = new Thickness(0, 2, 8, 0), VerticalAlignment = VerticalAlignment.Center
        };
        slider.TestId("settings-ring-volume");
        AutomationProperties.SetName(slider, PhoneStrings.WinRingVolume);
        slider.ValueChanged += (_, e) =>
            display.Text = ((int)Math.Round(e.NewValue)) + " %";
        // Last saved value, so that several triggers for one change save and preview only once:
        // dragging 40→65 and releasing saves 65 and plays it, and a later focus loss finds 65
        // equal and returns.
        int committed = Host.Prefs.RingVolume;

        void ApplyVolume()
        {
            int v = (int)Math.Round(slider.Value);
            if (v == committed) return;
            committed = v;
            Host.Prefs.RingVolume = v;
            // The preview plays at the volume just saved.
            RingPreview.Play(Host, v);
        }
        slider.LostMouseCapture += (_, _) => ApplyVolume();
        slider.KeyUp += (_, _) => ApplyVolume();
        slider.LostFocus += (_, _) => ApplyVolume();
        // The percent label is docked right and added first, so the slider takes the remaining
        // width.
        var row = new DockPanel();
        DockPanel.SetDock(display, Dock.Right);
        display.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(display);
        row.Children.Add(slider);
        track.Children.Add(row);
        track.Children.Add(Kit.Caption(PhoneStrings.WinRingVolumeHint));
        return track;
    }

    /// <summary>
    /// Дополнительные параметры: медиа только через TURN и строка о текущем пути медиа.
    /// </summary>
    private UIElement Advanced()
    {
        StackPanel panel = new();

        panel.Children.Add(Kit.SwitchRow(PhoneStrings.MediaTurnsOnly,
            PhoneStrings.MediaTurnsOnlyHint, Host.Prefs.ForceTurnsOnly,
            "settings-media-turns-only", on =>
            {
                Host.Prefs.ForceTurnsOnly = on;
                // The preference is always saved; a running engine, when present, also gets the
                // new setting immediately.
                if (Host.Engine is { } engine) engine.ForceTurnsOnly = on;
            }));
        // The media-path line is computed once when the section is built and is not refreshed
        // afterwards.
        var media = Kit.Caption(TransportFallbackLine.MediaTechLine(Host.Engine?.LastMediaPath));
        media.Margin = new Thickness(16, 0, 16, 8);
        panel.Children.Add(media.TestId("transport-media"));

        return panel;
    }

    /// <summary>
    /// Выбор аудиоустройств; если список получить не удалось — подсказка о доступе
    /// к микрофону.
    /// </summary>
    private async Task LoadDevicesAsync(StackPanel into)
    {
        RtcMediaFactory? media = Host.Media;
        // Without a media factory nothing is added, and the devices section shows only the headset
        // switches.
        if (media is null) return;
        // Any failure while listing or adding devices is logged, and the microphone-privacy hint
        // takes the pickers' place.
        try { AudioDevicesUi.AddPickers(into, Host, await media.DevicesAsync()); }
        catch (Exception ex)
        {
            Host.Log.Warn("media", "устройства: " + ex.Message);
            into.Children.Add(Kit.Caption(PhoneStrings.WinMicPrivacy));
        }
    }

    /// <summary>Автозапуск: переключатель недоступен, если состояние менять нельзя.</summary>
    private async Task LoadAutostartAsync(ContentControl into)
    {
        // Both the hint and whether the switch can be used come from this one state.
        AutostartState state = await PhoneAutostart.GetAsync();
        var row = Kit.SwitchRow(PhoneStrings.WinAutostart,
            state.CanChange ? PhoneStrings.WinAutostartHint : PhoneStrings.WinAutostartLocked,
            state.Enabled, "settings-autostart", on => PhoneAutostart.SetAsync(on));
        // When the state cannot be changed, the switch is disabled and the locked hint is shown.
        Kit.SwitchOf(row).IsEnabled = state.CanChange;
        into.Content = row;
    }

    private void OpenUri(string uri)
    {
        // Shell execution lets Windows open an ms-settings URI. Only Win32Exception and
        // InvalidOperationException are logged here; any other exception propagates.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Host.Log.Warn("settings", "параметры Windows не открылись: " + ex.Message);
        }
    }
}
