using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Core.Support;
using VelreVan.Calls;
using VelreVan.Platform;
using VelreVan.Strings;
using VelreVan.Transfer;
using VelreVan.UiModel;
using Garvora.Voip.Rtc;
using Garvora.UI.Settings;
using Garvora.UI.Controls;
using VelreVan.Ui.Ring;

namespace VelreVan.Ui.Settings;

/// <summary>
/// Экран «Настройки → Звук и оборудование» — как «Звук и размещение звонков»
/// у штатного Диспетчера: громкость звонка со звуком выбранного кольца, входящие
/// устройства ввода/вывода. Порядок секций фиксирован: громкость → устройства.
/// </summary>
public sealed class SoundPage : PhonePage
{
    /// <summary>
    /// Settings screen for ring volume with preview, audio devices, headset buttons, auto-answer,
    /// ring signals, translation language, system links and media options; sections are added to
    /// Body in a fixed order, volume first.
    /// </summary>
    public SoundPage(PhoneShell shell) : base(shell, PhoneScreen.SettingsSound, "settings_sound_screen") { }

    private readonly ContentControl _translateLang = Kit.Flush(new ContentControl());

    private XferHub Xfer => XferHub.Of(Shell);

    protected override void Attach()
    {
        // Subscribe before starting the refresh so a language update that arrives quickly still
        // reaches FillTranslateLang; Detach removes the same handler.
        Xfer.Changed += FillTranslateLang;
        Xfer.RefreshLangAsync();
    }

    protected override void Detach()
    {
        Xfer.Changed -= FillTranslateLang;
        // Leaving the screen cuts off any ring preview that is still playing.
        RingPreview.Stop();
    }

    protected override void Render()
    {
        // Render rebuilds the whole body, so every row reads the current preferences again instead
        // of keeping old controls.
        Body.Children.Clear();
        var autostart = Kit.Flush(new ContentControl());
        Body.Children.Add(Kit.Section(PhoneStrings.IncomingSound, "settings_incoming_sound", [RingVolume()], 0));
        // Устройства ввода/вывода идут сразу за громкостью, как у штатного
        // Диспетчера («Входящие устройства ввода/вывода»). Список — асинхронно.
        var pickers = new StackPanel();
        Body.Children.Add(Kit.Section(PhoneStrings.WinAudioDevices, "settings_audio_devices",
        [
            pickers,
            Kit.SwitchRow(PhoneStrings.WinHeadsetButtons, PhoneStrings.WinHeadsetButtonsHint, Host.Prefs.HeadsetButtons,
                "settings-headset-buttons", on => { Host.Prefs.HeadsetButtons = on; VelreVan.Platform.Headset.HeadsetHub.Current?.PrefsChanged(); }),
            Kit.SwitchRow(PhoneStrings.WinMediaKeyAnswer, PhoneStrings.WinMediaKeyAnswerHint, Host.Prefs.MediaKeyAnswer,
                "settings-media-key-answer", on => { Host.Prefs.MediaKeyAnswer = on; VelreVan.Platform.Headset.HeadsetHub.Current?.PrefsChanged(); }),
        ], 12));
        // Блок «автоответ» идёт сразу за устройствами ввода/вывода,
        // до настроек сигналов АТС.
        Body.Children.Add(AutoAnswerCard("settings.autoAnswer"));
        Body.Children.Add(Kit.Group("settings_pbx_ring",
        [
            Kit.SwitchRow(PhoneStrings.RsPbxSignalsTitle, PhoneStrings.WinRsPbxSignalsHint, Host.Prefs.PbxRingSignals,
                "settings-pbx-ring-signals",
                on =>
                {
                    Host.Prefs.PbxRingSignals = on;
                    Garvora.Core.Support.CoreLogExtensions.Info(Host.Log, "ring",
                        "«Сигналы АТС» " + (on ? "включены" : "выключены"));
                }),
            Host.Connector.Account == null ? null!
                : Kit.NavRow(PhoneStrings.RsMySignalsTitle, null!, "settings_my_ring_signals",
                    () => GarvoraDialogs.ShowAsync(Shell, new MyRingSignalsDialog(Host)), null),
        ]));
        // Язык перевода звонков на этом устройстве.
        Body.Children.Add(_translateLang);
        // Fills the row once now; later changes come through Xfer.Changed.
        FillTranslateLang();
        // «Параметры системы» — системные параметры Windows, которые Диспетчер
        // открывает ярлыками (ссылка на URI ms-settings).
        Body.Children.Add(Kit.Section(PhoneStrings.SettingsSystemTitle, "settings_system",
        [
            Kit.NavRow(PhoneStrings.NotificationSettings, null!, "open_notification_settings",
                () => OpenUri("ms-settings:notifications"), null),
            autostart,
        ], 12));
        // Параметры голосового канала — под секцией «Для опытных пользователей».
        Body.Children.Add(Kit.Group(null!, [Kit.Disclosure(PhoneStrings.AdvancedSettings, "settings_advanced", Advanced)]));
        // Devices and autostart load in the background after the layout is built; each fills its
        // own placeholder, so the section order stays the same whatever finishes first.
        _ = LoadDevicesAsync(pickers);
        _ = LoadAutostartAsync(autostart);
    }

    private void FillTranslateLang()
    {
        var lang = Xfer.Lang;
        // With no language data yet, the section stays empty instead of showing a stale value.
        if (lang is null) { _translateLang.Content = null; return; }
        var hub = CallTranslateHub.Of(Shell);
        // When no language is chosen, the default is shown as "set by location"; otherwise the
        // effective language is shown, with the admin mark added when By is "admin".
        var value = lang.Lang is null ? PhoneStrings.CtrSetLangAsLocation(hub.LangName(lang.Default))
            : hub.LangName(lang.Effective);
        if (lang.Lang is not null && lang.By == "admin") value += " · " + PhoneStrings.CtrSetLangByAdmin;
        // Строка нужна и при запрете смены — чтобы пользователь видел, на каком языке он
        // говорит и что его не меняют.
        UIElement row = lang.Editable
            ? Kit.NavRow(PhoneStrings.CtrSetLangTitle, value, PhoneUiElements.Id(PhoneUiElement.RowTranslateLang),
                () => Open(new TranslateLangPage(Shell)),
                title => LanguageFlag.WithText(lang.Effective, title))
            : Kit.InfoRow(PhoneStrings.CtrSetLangTitle, value + " · " + PhoneStrings.CtrSetLangReadOnly).TestId("translate-lang-readonly");
        // Секция без заголовка: ряд и подпись под ним.
        _translateLang.Content = Kit.Section(null!, null!,
        [
            row,
            Garvora.UI.Controls.TestIdExtensions.TestId(Kit.Caption(PhoneStrings.CtrSetLangSoundHint), "translate-lang-sound-hint"),
        ]);
    }

    /// <summary>
    /// «Автоответ» — копия блока штатного Диспетчера: переключатель режима
    /// (автоответ выключен / автоответ на все звонки), пауза до ответа (слайдер
    /// 0–10 сек.), переключатель внутренней связи и пояснение.
    /// </summary>
    private UIElement AutoAnswerCard(string testId)
    {
        var cfg = Host.Prefs.AutoAnswer;
        var delayText = Kit.Text(DelayText(cfg.DelaySec), "Garvora.Text.Body", 4);
        var delaySlider = new Slider
        {
            Minimum = 0, Maximum = 10,
            Value = cfg.DelaySec, SmallChange = 1, LargeChange = 1, TickFrequency = 1,
            IsSnapToTickEnabled = true, Margin = new Thickness(0, 2, 8, 0),
        };
        // The delay only matters when auto-answer is on for all calls, so its block is hidden
        // otherwise and shown or hidden by the mode switch.
        var delayBox = new StackPanel { Visibility = cfg.Mode == AutoAnswerMode.OnAllCalls ? Visibility.Visible : Visibility.Collapsed };
        delaySlider.TestId("auto-answer-delay");
        // The accessible name is built with 10, the slider maximum, and not with the current
        // value.
        AutomationProperties.SetName(delaySlider, PhoneStrings.AaDelay(10));
        // While dragging, only the label changes; the preference is written by CommitDelay.
        // Rounding matches the snapped ticks, so 3.0 shows as 3.
        delaySlider.ValueChanged += (_, e) => delayText.Text = DelayText((int)Math.Round(e.NewValue));
        void CommitDelay() => Host.Prefs.AutoAnswer
            = Host.Prefs.AutoAnswer with { DelaySec = (int)Math.Round(delaySlider.Value) };
        // Saving is tied to mouse release, key up and focus loss, so one change can save several
        // times; saving the same value again does no harm.
        delaySlider.LostMouseCapture += (_, _) => CommitDelay();
        delaySlider.KeyUp += (_, _) => CommitDelay();
        delaySlider.LostFocus += (_, _) => CommitDelay();
        delayBox.Children.Add(delayText);
        delayBox.Children.Add(delaySlider);
        var on = cfg.Mode == AutoAnswerMode.OnAllCalls;
        TextBlock? modeState = null;
        var modeRow = Kit.SwitchRow(PhoneStrings.AaMode, on ? PhoneStrings.AaModeAll : PhoneStrings.AaModeOff, on,
            "auto-answer-mode", v =>
            {
                // AutoAnswer is a record replaced through with, so the delay and intercom keep
                // their values when only the mode changes.
                Host.Prefs.AutoAnswer = Host.Prefs.AutoAnswer with
                {
                    Mode = v ? AutoAnswerMode.OnAllCalls : AutoAnswerMode.Off,
                };
                Garvora.Core.Support.CoreLogExtensions.Info(Host.Log, "call", "автоответ " + (v ? "на все звонки" : "выключен"));
                delayBox.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
                // Статус-строка выключателя следует за ним:
                if (modeState is not null) modeState.Text = v ? PhoneStrings.AaModeAll : PhoneStrings.AaModeOff;
            });
        // Finds the switch's status line as the second TextBlock in the row's first StackPanel; if
        // the layout is different, modeState stays null and only the status update is skipped.
        var modeStack = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<StackPanel>(modeRow.Children));
        modeState = modeStack is null ? null : System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Skip(
            System.Linq.Enumerable.OfType<TextBlock>(modeStack.Children), 1));
        var intercom = Kit.SwitchRow(PhoneStrings.AaIntercom, PhoneStrings.AaIntercomHint, cfg.Intercom,
            "auto-answer-intercom", v => Host.Prefs.AutoAnswer = Host.Prefs.AutoAnswer with { Intercom = v });
        return Kit.Section(PhoneStrings.AaCardTitle, testId,
        [
            modeRow,   // статус живёт внутри выключателя
            Kit.Caption(PhoneStrings.AaModeHint),
            delayBox,
            intercom,
            Kit.Caption(PhoneStrings.AaAllPlaces),
        ], 12);
    }

    /// <summary>
    /// A delay of 0 shows the "answer at once" text instead of "0 seconds".
    /// </summary>
    private static string DelayText(int sec) => sec > 0 ? PhoneStrings.AaDelay(sec) : PhoneStrings.AaDelayNow;

    /// <summary>
    /// «Громкость звонка со звуком выбранного кольца» — бегунок и число процентов.
    /// Пробование — штатное: короткое кольцо выбранным набором при отпускании.
    /// </summary>
    private UIElement RingVolume()
    {
        var box = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var value = Kit.Caption(Host.Prefs.RingVolume + " %");
        box.Children.Add(Kit.Text(PhoneStrings.WinRingVolume, "Garvora.Text.Body"));
        var slider = new Slider
        {
            Minimum = 0, Maximum = 100, Value = Host.Prefs.RingVolume, SmallChange = 5, LargeChange = 10,
            TickFrequency = 10, Margin = new Thickness(0, 2, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        slider.TestId("settings-ring-volume");
        AutomationProperties.SetName(slider, PhoneStrings.WinRingVolume);
        // The percent label follows the slider live; nothing is saved or played until Commit.
        slider.ValueChanged += (_, e) => value.Text = ((int)Math.Round(e.NewValue)) + " %";
        // Пробование — по отпущению или смене с клавиатуры, одним кольцом,
        // когда число реально изменилось. Повторные попадания возможны:
        // у Slider LostFocus приходит не только при отпущении ползунка, но и
        // при потере фокуса программно (перерисовка секции, диалог) — без
        // сравнения первое внешнее LostFocus запускало кольцо с громкостью,
        // которую пользователь и не выбирал.
        int committed = Host.Prefs.RingVolume;   // громкость, при которой уже сыграли (или решили не играть)
        // Saves and plays the preview only when the rounded value differs from the last committed
        // one. For example, dragging 40 to 60 plays once at 60; a later focus loss at 60 does
        // nothing.
        void Commit()
        {
            var v = (int)Math.Round(slider.Value);
            // Without this check, LostFocus from a redraw or a dialog would play a ring at a
            // volume the user never picked.
            if (v == committed) return;            // отпустили без смены — не дёргаем кольцо
            committed = v;
            Host.Prefs.RingVolume = v;
            RingPreview.Play(Host, v);
        }
        slider.LostMouseCapture += (_, _) => Commit();
        slider.KeyUp += (_, _) => Commit();
        slider.LostFocus += (_, _) => Commit();
        var row = new DockPanel();
        // The percent label is docked right before the slider is added, so the slider fills the
        // remaining width.
        DockPanel.SetDock(value, Dock.Right);
        value.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(value);
        row.Children.Add(slider);
        box.Children.Add(row);
        box.Children.Add(Kit.Caption(PhoneStrings.WinRingVolumeHint));
        return box;
    }

    private UIElement Advanced()
    {
        var panel = new StackPanel();
        panel.Children.Add(Kit.SwitchRow(PhoneStrings.MediaTurnsOnly, PhoneStrings.MediaTurnsOnlyHint, Host.Prefs.ForceTurnsOnly,
            "settings-media-turns-only", on =>
            {
                Host.Prefs.ForceTurnsOnly = on;
                var engine = Host.Engine;
                // The engine may not exist yet; then only the preference is saved, for the engine
                // to read when it starts.
                if (engine is not null) engine.ForceTurnsOnly = on;
            }));
        // Последний выбор способа канала — под переключателем
        // (строка отмечена testId transport-media для сценариев проверки).
        var media = Kit.Caption(TransportFallbackLine.MediaTechLine(Host.Engine?.LastMediaPath));
        media.Margin = new Thickness(16, 0, 16, 8);
        panel.Children.Add(media.TestId("transport-media"));
        return panel;
    }

    /// <summary>
    /// Выбор устройств — ровным блоком, как у штатного Диспетчера
    /// («Входные/Выходные устройства»), через <see cref="AudioDevicesUi.AddPickers"/>.
    /// </summary>
    private async Task LoadDevicesAsync(StackPanel into)
    {
        var media = Host.Media;
        // With no media service, the pickers area stays empty.
        if (media is null) return;
        try
        {
            AudioDevicesUi.AddPickers(into, Host, await media.DevicesAsync());
        }
        catch (Exception ex)
        {
            Garvora.Core.Support.CoreLogExtensions.Warn(Host.Log, "media", "устройства: " + ex.Message);
            // If loading the device list fails, it is logged and a caption is shown in place of
            // the pickers.
            into.Children.Add(Kit.Caption(PhoneStrings.WinMicPrivacy));
        }
    }

    /// <summary>
    /// Автозапуск — состояние приходит из среды
    /// (<see cref="PhoneAutostart"/>), тумблер меняет только запись в этой ОС.
    /// Считываем при каждой отрисовке: между открытиями состояние
    /// могли поменять снаружи.
    /// </summary>
    private async Task LoadAutostartAsync(ContentControl into)
    {
        // Read on every render because the state can change outside the app between visits.
        var state = await PhoneAutostart.GetAsync();
        var row = Kit.SwitchRow(PhoneStrings.WinAutostart,
            state.CanChange ? PhoneStrings.WinAutostartHint : PhoneStrings.WinAutostartLocked, state.Enabled,
            "settings-autostart", on => _ = PhoneAutostart.SetAsync(on));
        // When the system does not allow changing it, the switch shows the current state but is
        // disabled, and the hint explains why.
        Kit.SwitchOf(row).IsEnabled = state.CanChange;
        into.Content = row;
    }

    /// <summary>
    /// Прямой вызов системного приложения по URI ms-settings. Разбор URI — штатный шелл ОС.
    /// </summary>
    private void OpenUri(string uri)
    {
        // UseShellExecute hands the ms-settings URI to the Windows shell; a plain process start
        // cannot open a URI.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Garvora.Core.Support.CoreLogExtensions.Warn(Host.Log, "settings", "параметры Windows не открылись: " + ex.Message);
        }
    }
}
