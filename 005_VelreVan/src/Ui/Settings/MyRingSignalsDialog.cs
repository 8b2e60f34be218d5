/*
 * Shows and edits the caller's own set of incoming ring signals, keyed either by "all" or by each
 * kind in PbxRing.Kinds, with a picker that can preview sounds in place. On Loaded the dialog
 * subscribes to ring-state changes, draws at once from whatever state is cached, and then
 * refreshes. Every action (load, save, opening or closing the picker, preview) updates fields and
 * then calls Render, which rebuilds the whole body from those fields and _host.Rings.Current.
 * Clicking a row sets _picking, and Render then draws the picker instead of the rows. A pick
 * closes the picker, and ChooseAsync builds and saves the next set through RingPick, turns a
 * failure into a message and reloads when the state is stale. One PreviewPlayer owns playback and
 * is stopped when the picker closes or the dialog unloads.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Ring.Signals;
using VelreVan.Strings;
using VelreVan.Ui.Ring;
using Garvora.UI.Controls;
using Garvora.Voip;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;

namespace VelreVan.Ui.Settings;

/// <summary>
/// «Сигналы моих звонков» — собственный набор сигналов входящего состояния пользователя (PBX v3.0.3) — и
/// окна выбора: один сигнал на всё или по видам фаз, возврат к наследованию и прослушивание каталога/файлов.
/// Только вызывающей стороне. Пульт в «Рингтоне»: «Мои сигналы» — к сигналам.
/// </summary>
public sealed class MyRingSignalsDialog : GarvoraDialog
{
    /// <summary>Прослушивание в один сеанс — как у «Входящего рингтона»: воспроизведение; ошибка — тихо.</summary>
    private sealed class PreviewPlayer
    {
        /// <summary>
        /// The one live player: Play replaces it and Stop clears it, so at most one preview sounds
        /// at a time.
        /// </summary>
        private global::Windows.Media.Playback.MediaPlayer? _mp;

        /// <summary>
        /// Returns true once playback has been started and false if resolving the file or setting
        /// up the player threw. onDone fires on both ended and failed playback, possibly off the UI
        /// thread, which is why the dialog's callback dispatches before touching UI state.
        /// </summary>
        public bool Play(string path, double volume, Action onDone)
        {
            // Any previous preview is torn down first, so a new Play never overlaps the old one.
            Stop();
            try
            {
                // AutoPlay is off so that playback begins only at the explicit Play call after
                // Source is assigned.
                var mp = new global::Windows.Media.Playback.MediaPlayer { AudioCategory = MediaPlayerAudioCategory.GameEffects, Volume = volume, AutoPlay = false };
                mp.MediaEnded += (_, _) => onDone();
                mp.MediaFailed += (_, _) => onDone();
                // Blocks the calling thread until the path resolves; a missing or unreadable path
                // throws here and the method returns false.
                var file = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
                mp.Source = MediaSource.CreateFromStorageFile(file);
                mp.Play();
                // Stored only after Play succeeds; on a throw _mp stays null because Stop already
                // cleared it.
                _mp = mp;
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false; // прослушивание не критично: плеер недоступен — молча.
            }
        }

        public void Stop()
        {
            // The field is cleared before teardown, so a throw during Pause or Dispose still
            // leaves no reference behind, and a repeated call returns at once.
            var mp = _mp;
            _mp = null;
            if (mp is null)
                return;
            try
            {
                mp.Pause();
                mp.Source = null;
                mp.Dispose();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }
    }

    private readonly PhoneHost _host;
    private readonly StackPanel _body;
    private readonly PreviewPlayer _player = new();

    /// <summary>
    /// While a refresh or save is in flight, Render adds a progress bar; _saving also disables the
    /// rows.
    /// </summary>
    private bool _loading;
    private bool _saving;
    /// <summary>
    /// Error text shown above the content; LoadAsync and ChooseAsync clear it when they start.
    /// </summary>
    private string? _message;
    /// <summary>
    /// Null until the first Render that has state; after that it holds the view mode the user
    /// chose, and later saves do not reset it.
    /// </summary>
    private bool? _oneForAll;
    private string? _picking; // ключ набора, для которого открыт выбор (all|kind)
    private string? _playing; // id прослушиваемого сигнала.
    /// <summary>
    /// Set when a preview could not start; opening a picker resets it so an earlier failure is not
    /// shown again.
    /// </summary>
    private bool _previewFailed;

    public MyRingSignalsDialog(PhoneHost host)
    {
        _host = host;
        Title = PhoneStrings.RsMySignalsTitle;
        PrimaryText = PhoneStrings.RsClose;
        ShowSecondary = false;
        _body = new StackPanel { MinWidth = 340 };
        var scroll = new ScrollViewer { MaxHeight = 600, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _body };
        Content = scroll;
        _body.TestId("my_ring_signals");
        // The handler is attached only while the dialog is in the tree; the first Render shows
        // cached state before the refresh finishes.
        Loaded += async (_, _) =>
        {
            _host.Rings.Changed += OnRingsChanged;
            Render();
            await LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            _host.Rings.Changed -= OnRingsChanged;
            _player.Stop();
        };
        // Esc is handled only while a picker is open; marking it Handled keeps the key from going
        // further, so only the picker closes.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || _picking is null)
                return;
            ClosePicker(); // Esc внутри выбора — закрыть выбор, окно не закрывать.
            e.Handled = true;
        };
    }

    private void OnRingsChanged() => Dispatcher.BeginInvoke(Render); // событие — из фолбэка, не из UI-потока.

    /// <summary>
    /// Without an account nothing is requested, and Render shows the no-account note. Only
    /// PhoneApiException and IOException are caught; ConfigureAwait(true) keeps the continuation on
    /// the UI thread that Render needs.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_host.Connector.Account is null)
            return;
        _loading = true;
        _message = null;
        Render();
        try
        {
            await _host.Rings.RefreshAsync(choices: true).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is PhoneApiException or IOException)
        {
            _host.Log.Warn("ring", "«Сигналы моих звонков»: " + ex.Message);
            _message = PhoneStrings.RsLoadFailed;
        }
        _loading = false;
        Render();
    }

    /// <summary>
    /// NextSet derives the new set from the saved one; if SameSet finds no change, no request is
    /// sent and nothing redraws. A null set is logged as removed.
    /// </summary>
    private async Task ChooseAsync(string setKey, string? value, bool oneForAll)
    {
        var current = _host.Rings.Current?.RingSignals;
        var next = RingPick.NextSet(current, setKey, value, oneForAll);
        if (RingPick.SameSet(next, current))
            return;
        _saving = true;
        _message = null;
        Render();
        PhoneApiException? failed = null;
        var ioFailed = false;
        try
        {
            await _host.Rings.SetMineAsync(next).ConfigureAwait(true);
            _host.Log.Info("ring", "свой набор сигналов: " + (next is null ? "снят" : string.Join(",", next.Select(static kv => kv.Key + "=" + kv.Value))));
        }
        catch (PhoneApiException ex)
        {
            failed = ex;
            _host.Log.Warn("ring", $"свой набор сигналов: {ex.Status} {ex.Code}");
        }
        catch (IOException ex)
        {
            ioFailed = true;
            _host.Log.Warn("ring", "свой набор сигналов: " + ex.Message);
        }
        _saving = false;
        // Status 403 wins over any code. Otherwise "rev_conflict" and "ring_signal_unknown" get
        // their own texts and every other API error gets RsSaveFailed. An IOException also gives
        // RsSaveFailed, and success leaves no message.
        _message = failed is null
            ? (ioFailed ? PhoneStrings.RsSaveFailed : null)
            : failed.Status == 403 ? PhoneStrings.RsCantChange
            : failed.Code == "rev_conflict" ? PhoneStrings.RsConflict
            : failed.Code == "ring_signal_unknown" ? PhoneStrings.RsErrUnknown
            : PhoneStrings.RsSaveFailed;
        Render();
        // Only these three cases mean the cached state is stale and must be re-read; other
        // failures keep the current state and just show the message.
        if (failed is { Status: 403 } or { Code: "rev_conflict" or "ring_signal_unknown" })
            await LoadAsync().ConfigureAwait(true); // устаревшее состояние — перечитать.
    }

    private void Render()
    {
        // The body is rebuilt from scratch on every call, so layout depends only on the fields and
        // the current state at that moment.
        _body.Children.Clear();
        _body.Children.Add(Kit.Caption(PhoneStrings.RsMySignalsHint, 0));
        // Without an account only the hint and this note are shown.
        if (_host.Connector.Account is null)
        {
            _body.Children.Add(Note(PhoneStrings.RsNoPlace));
            return;
        }
        if (!_host.Prefs.PbxRingSignals)
            _body.Children.Add(Note(PhoneStrings.WinRsSignalsOff)); // Сигналы выключены локально — сервер не трогается.

        var state = _host.Rings.Current;
        if (_message is not null)
        {
            // Retry appears only when there is no state at all; with cached state the error sits
            // above the old rows instead.
            _body.Children.Add(Note(_message!, error: true));
            if (state is null)
                _body.Children.Add(Kit.Button(PhoneStrings.RsRetry, false, "ring_retry", () => _ = LoadAsync()));
        }
        // Without state the dialog shows at most a progress bar while loading, then stops.
        if (state is null)
        {
            if (_loading)
                _body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 12, 0, 0) });
            return;
        }
        if (!state.FeatureReady)
            _body.Children.Add(Note(PhoneStrings.RsNeedsUpdate)); // v3.0.3 не развёрнут — факт внятно, без имени сервера.
        if (!state.CanChange)
            _body.Children.Add(Note(PhoneStrings.RsCantChange).TestId("ring_owner_required"));
        if (state.AppOverride == "pbx")
            _body.Children.Add(Note(PhoneStrings.RsAppOverridePbx)); // правило приложения «PBX» перекрывает эти сигналы.
        // --- окно выбора. Один сигнал на всё ⇄ по видам фаз; выбор — сверху итогом; прослушивание каталога. ---
        var own = state.RingSignals ?? new Dictionary<string, string>();
        var oneForAll = _oneForAll ??= !RingPick.IsByKind(own); // стартовый вид — по сохранённому: остальные ключи → по видам
        var picking = _picking;
        // The picker replaces the rows and the effective card; the notes above it stay.
        if (picking is not null)
        {
            RenderPicker(state, own, picking, oneForAll);
            return;
        }
        // Rows are disabled while a save runs or when the server refuses changes; the mode switch
        // is hidden entirely in the latter case.
        var editable = state.CanChange && !_saving;
        if (state.CanChange)
        {
            _body.Children.Add(Kit.Segmented(new[] { true, false },
                    oneForAll,
                    one => one ? PhoneStrings.RsModeOne : PhoneStrings.RsModeByKind,
                    one =>
                    {
                        if (_oneForAll == one)
                            return;
                        _oneForAll = one; // вид окна, не сохранения: «наследую все» не сбрасывается переключением вида.
                        Render();
                    },
                    testIdPrefix: "ring-mode")
                .TestId("ring_mode"));
        }
        // Окно «Как вам звонили» — карточка (.design РС-143); «Сейчас у вас» — под ней, отдельной карточкой
        // действующих сигналов по видам фаз с источником.
        var rows = new StackPanel();
        if (oneForAll)
        {
            // In one-for-all mode only the "all" key counts; if it is absent, the row reads as
            // inheriting, with the by-kind mode name in lower case.
            var current = own.TryGetValue("all", out var value);
            rows.Children.Add(SignalRow(PhoneStrings.RsAllLabel, null, current ? TitleOf(value!, state)
                    : PhoneStrings.RsInherit(PhoneStrings.RsModeByKind.ToLowerInvariant()), editable,
                "ring_row_all", "all"));
        }
        else
        {
            foreach (var key in PbxRing.Kinds)
            {
                // A kind without its own value shows the "all" value; for example own =
                // {"all":"factory"} shows RsFactory on every kind row. Only when both are missing
                // does the row fall back to the inherited text.
                var value = own.GetValueOrDefault(key) ?? own.GetValueOrDefault("all");
                rows.Children.Add(SignalRow(IncomingRingTone.KindName(key) ?? key, IncomingRingTone.KindHint(key),
                    value is not null ? TitleOf(value, state)
                        : PhoneStrings.RsInherit(InheritWhat(state.InheritedOrEmpty.GetValueOrDefault(key), state)), editable,
                    "ring_row_" + key, key));
            }
        }
        _body.Children.Add(Kit.Card(rows, 8));
        var effective = new StackPanel();
        // Kinds missing from the effective map are skipped, and the card is added only when at
        // least one kind has an effective signal.
        foreach (var key in PbxRing.Kinds)
        {
            if (!state.EffectiveOrEmpty.TryGetValue(key, out var eff))
                continue;
            var source = SourceText(eff.Source);
            effective.Children.Add(Kit.Text(IncomingRingTone.KindName(key) + ": " + TitleOf(eff.Signal, state) + (source is null ? "" : " · " + source),
                "Garvora.Text.Body", 0).TestId("ring_effective_" + key));
        }
        if (effective.Children.Count > 0)
            _body.Children.Add(Group(Kit.Card(effective, 8), "ring_effective"));
        if (_saving || _loading)
            _body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 12, 0, 0) });
    }

    /// <summary>
    /// «Как вам звонили» — строка на всю ширину: подпись, подсказка и значение цветом бренда.
    /// Строка — кнопка-контейнер (наведение, клавиатура, роль «кнопка»); щелчок открывает выбор для этого набора.
    /// </summary>
    private Button SignalRow(string title, string? hint, string value, bool enabled, string testId, string setKey)
    {
        var content = new StackPanel();
        content.Children.Add(Kit.Text(title, "Garvora.Text.Body", 0));
        if (!string.IsNullOrEmpty(hint))
            content.Children.Add(Kit.Caption(hint, 0));
        content.Children.Add(Kit.Colored(Kit.Text(value, "Garvora.Text.Body", 0), "Garvora.Brand.Brand.Brush"));
        var row = new Button
        {
            Content = content,
            IsEnabled = enabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 8, 12, 8),
            MinHeight = 56,
            Cursor = Cursors.Hand,
        };
        row.TestId(testId);
        // Screen readers get the label as the name and the displayed value as help text.
        AutomationProperties.SetName(row, title);
        AutomationProperties.SetHelpText(row, value);
        // The click only records which set is being edited; Render then draws the picker for it.
        row.Click += (_, _) =>
        {
            _picking = setKey;
            _previewFailed = false;
            Render();
        };
        return row;
    }

    private void RenderPicker(RingAssetsState state, IReadOnlyDictionary<string, string> own, string setKey, bool oneForAll)
    {
        // In by-kind mode a kind with no value of its own marks the "all" value instead. For
        // example, own = {"all":"factory"} with a kind key checks the factory radio. In
        // one-for-all mode or for "all" itself only the exact key counts.
        var current = own.GetValueOrDefault(setKey) // собственный сигнал этой фазы — он и отмечен
            ?? (setKey != "all" && !oneForAll ? own.GetValueOrDefault("all") : null);
        var title = setKey == "all" ? PhoneStrings.RsAllLabel : IncomingRingTone.KindName(setKey) ?? setKey;
        _body.Children.Add(Kit.TextButton("← " + PhoneStrings.Back, "ring_picker_back", ClosePicker)); // чипом, как «Написать»/«Шаблон».
        _body.Children.Add(Kit.Label(title, 4));
        var list = new StackPanel();
        var group = "ring-pick-" + setKey; // своя группа переключателей на каждый набор.
        // The inherit row is checked exactly when no value is marked.
        list.Children.Add(PickRow(PhoneStrings.RsInherit(
                setKey == "all" ? PhoneStrings.RsModeByKind.ToLowerInvariant()
                    : InheritWhat(state.InheritedOrEmpty.GetValueOrDefault(setKey), state)),
            current is null, null, "ring_pick_inherit", group, () => Pick(setKey, null, oneForAll)));
        list.Children.Add(PickRow(PhoneStrings.RsFactory, current == "factory", null, "ring_pick_factory", group,
            () => Pick(setKey, "factory", oneForAll)));
        // Choices are split by Source; any choice whose Source is neither "catalog" nor "custom"
        // is not listed.
        var all = state.Choices ?? System.Array.Empty<RingChoice>();
        var catalog = all.Where(static c => c.Source == "catalog").ToList();
        var custom = all.Where(static c => c.Source == "custom").ToList();
        if (catalog.Count > 0)
            list.Children.Add(Kit.Label(PhoneStrings.RsCatalogGroup, 10));
        foreach (var choice in catalog)
            list.Children.Add(PickRow(ChoiceTitle(choice), current == choice.Id, choice, "ring_pick_" + choice.Id, group,
                () => Pick(setKey, choice.Id, oneForAll)));
        if (custom.Count > 0)
            list.Children.Add(Kit.Label(PhoneStrings.RsVenueTones, 10)); // «свои»: тоны мест (без чипа).
        foreach (var choice in custom)
            list.Children.Add(PickRow(choice.Title, current == choice.Id, choice, "ring_pick_" + choice.Id, group,
                () => Pick(setKey, choice.Id, oneForAll)));
        // The progress bar shows only while the choice list has not arrived yet and a load is
        // running.
        if (state.Choices is null && _loading)
            list.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) });
        if (_previewFailed)
            list.Children.Add(Note(PhoneStrings.RsPreviewFailed, error: true));
        _body.Children.Add(Group(list, "ring_picker"));
    }

    /// <summary>
    /// Groupbox без рамки и отступов — контейнер, шаблон которого выводит только содержимое.
    /// </summary>
    private static GroupBox Group(UIElement content, string testId)
    {
        var group = new GroupBox
        {
            Content = content,
            Header = null,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            Template = GroupTemplate,
        };
        group.TestId(testId);
        return group;
    }

    private static readonly ControlTemplate GroupTemplate = BuildGroupTemplate();

    /// <summary>
    /// The template holds only a ContentPresenter, so no header or border is drawn. It is sealed
    /// once and shared by every group through the static field.
    /// </summary>
    private static ControlTemplate BuildGroupTemplate()
    {
        var template = new ControlTemplate(typeof(GroupBox));
        template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));
        template.Seal();
        return template;
    }

    /// <summary>
    /// Строка окна выбора: переключатель с заголовком и, для сигналов каталога и своих, кнопка «▶ Слушать»/«■ Стоп» справа.
    /// </summary>
    private UIElement PickRow(string title, bool selected, RingChoice? choice, string testId, string group, Action onPick)
    {
        var radio = new RadioButton { Content = title, GroupName = group, IsChecked = selected, MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
        Kit.Radio(radio).TestId(testId);
        AutomationProperties.SetName(radio, title);
        // Click and Checked can both fire for one pick; the first call closes the picker and
        // clears _picking, so Pick's guard turns the second into a no-op.
        radio.Click += (_, _) => onPick();
        radio.Checked += (_, _) => onPick();
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) }; // компактный зазор строк
        if (choice is not null)
        {
            var play = Kit.TextButton(_playing == choice.Id ? "■ " + PhoneStrings.RsStop : "▶ " + PhoneStrings.RsPlay,
                "ring_play_" + choice.Id, () => _ = TogglePreviewAsync(choice));
            // The play button is docked right before the radio is added, so the radio as last
            // child fills the remaining width.
            DockPanel.SetDock(play, Dock.Right);
            row.Children.Add(play);
        }
        row.Children.Add(radio);
        return row;
    }

    /// <summary>
    /// The key check drops picks that arrive after the picker was closed or switched to another
    /// set.
    /// </summary>
    private void Pick(string setKey, string? value, bool oneForAll)
    {
        if (_picking != setKey) // быстрый щелчок по другому выбору при начавшемся сохранении — игнорировать.
            return;
        // The picker closes immediately; ChooseAsync runs without being awaited and reports
        // through Render and _message.
        ClosePicker();
        _ = ChooseAsync(setKey, value, oneForAll);
    }

    private void ClosePicker()
    {
        _picking = null;
        _player.Stop(); // выбор закрыт — прослушивание не вправе продолжаться.
        _playing = null;
        Render();
    }

    private async Task TogglePreviewAsync(RingChoice choice)
    {
        // Clicking the playing row's button stops it instead of restarting.
        if (_playing == choice.Id) // та же строка — стоп.
        {
            _player.Stop();
            _playing = null;
            Render();
            return;
        }
        try
        {
            var path = await _host.Rings.PreviewFileAsync(choice).ConfigureAwait(true);
            // Volume is a percentage floored at 10 and scaled to 0..1: RingVolume 4 gives 0.1, and
            // 80 gives 0.8.
            var volume = Math.Max(_host.Prefs.RingVolume, 10) / 100.0; // не тише 10 %: прослушивание сигнала
            // The end callback is marshalled to the UI thread and ignored unless this choice is
            // still the one marked playing, so a late end from an older preview cannot clear a
            // newer one.
            _previewFailed = !_player.Play(path, volume, () => Dispatcher.BeginInvoke(() =>
            {
                if (_playing != choice.Id)
                    return; // уже играет другой сигнал или прослушивание остановлено.
                _playing = null;
                Render();
            }));
            // On a failed start nothing is marked playing, so the button keeps showing the play
            // label.
            _playing = _previewFailed ? null : choice.Id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _host.Log.Warn("ring", "прослушивание " + choice.Id + ": " + ex.Message);
            _previewFailed = true;
            _playing = null;
        }
        Render();
    }

    private static TextBlock Note(string text, bool error = false)
    {
        // Error notes differ from normal ones only by the danger brush.
        var block = Kit.Caption(text, 8);
        if (error)
            Kit.Colored(block, "Garvora.Brand.Danger.Brush");
        return block;
    }

    /// <summary>Название сигнала в окне выбора: для «спокойного»/«тревожного» — помета характера звука.</summary>
    private static string ChoiceTitle(RingChoice choice) => choice.Character switch
    {
        "calm" => choice.Title + " (" + PhoneStrings.RsCharacterCalm + ")",
        "urgent" => choice.Title + " (" + PhoneStrings.RsCharacterUrgent + ")",
        _ => choice.Title,
    };

    internal static string TitleOf(string id, RingAssetsState state)
    {
        // Resolution order: "factory" gives the fixed label, then the title from the server's
        // choice list, then the asset's title, and finally the raw id.
        if (id == "factory")
            return PhoneStrings.RsFactory;
        return state.Choices?.FirstOrDefault(c => c.Id == id)?.Title // каталог+свои прислал сервер — честное имя
            ?? state.Asset(id)?.Title // иначе — подтвержденный паспорт
            ?? id;
    }

    /// <summary>
    /// Sources other than these three map to null, and callers then add no suffix.
    /// </summary>
    private static string? SourceText(string source) => source switch
    {
        "connection" => PhoneStrings.RsFromConnection,
        "operator" => PhoneStrings.RsFromOperator,
        "location" => PhoneStrings.RsFromLocation,
        _ => null, // своё и фабрика — без приписки.
    };

    /// <summary>Чем наследуется значение; «фабрика» — без приписки источника.</summary>
    private static string InheritWhat(RingKindView? inh, RingAssetsState state)
    {
        // A missing inherited entry is shown the same way as an inherited factory signal.
        if (inh is null || inh.Signal == "factory")
            return PhoneStrings.RsInheritFactory;
        var source = SourceText(inh.Source);
        // Example: an inherited catalog id from "operator" reads as "Its title — " followed by
        // RsFromOperator.
        return TitleOf(inh.Signal, state) + (source is null ? "" : " — " + source);
    }
}
