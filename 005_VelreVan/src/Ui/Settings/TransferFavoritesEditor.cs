/*
 * Shows the shared list of favourite transfer destinations and lets the user reorder, remove and
 * add entries. Render rebuilds all children from the hub's current list every time it runs. Each
 * edit builds a complete new list with TransferFavoritesLogic and passes it to CommitAsync, which
 * saves it through the hub's repository. The hub's Changed event is subscribed only between Loaded
 * and Unloaded, and while subscribed each change triggers Render. _adding and _focusKey live in
 * fields, so they carry over from one render to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Strings;
using VelreVan.Transfer;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace VelreVan.Ui.Settings;

/// <summary>
/// Редактор избранных направлений переадресации: перетаскивание ≡,
/// кнопки вверх/вниз/удалить, добавление по кнопке (коллеги и группы из
/// каталога — выбор из списка; внешний номер — диалоговым вводом,
/// необязательной подписью). Избранное берётся и сохраняется через общий
/// источник «Переадресации».
/// </summary>
internal sealed class TransferFavoritesEditor : StackPanel
{
    /// <summary>
    /// Drag payload format, whose value is the dragged favorite's Key. DragOver and Drop look only
    /// for this format, so other drags get no Move effect and are ignored on drop.
    /// </summary>
    private const string DragFormat = "velrevan/transfer-favorite";

    private readonly PhoneShell _shell;
    /// <summary>
    /// Toggled by the Add button. When true and the list is not full, Render appends the add
    /// choices.
    /// </summary>
    private bool _adding;
    // Фокус после перестановки с клавиатуры: UI перерисовывается, поэтому
    // запоминаем ключ строки и ставим на него новую кнопку.
    private string? _focusKey;
    /// <summary>
    /// Direction of the last keyboard move (true for up); Row uses it to choose which arrow button
    /// gets focus.
    /// </summary>
    private bool _focusUp;

    public TransferFavoritesEditor(PhoneShell shell)
    {
        // Render runs at once, so the panel shows the Loading caption or the current list before
        // Loaded fires.
        _shell = shell;
        this.TestId("settings.transferFavorites");
        Loaded += (_, _) =>
        {
            Hub.Changed += Render;
            // The refresh result is not awaited here; new data reaches the panel through Changed
            // and Render.
            _ = Hub.RefreshFavoritesAsync();
        };
        // Unsubscribing on Unloaded stops a detached panel from re-rendering on hub changes;
        // Loaded subscribes again if it is shown again.
        Unloaded += (_, _) => Hub.Changed -= Render;
        Render();
    }

    /// <summary>Общий источник «Переадресации» приложения.</summary>
    private XferHub Hub => XferHub.Of(_shell);

    /// <summary>
    /// A null repository or null list shows only the Loading caption. Otherwise: rows (omitted when
    /// empty), Add button, then either the max-reached caption or the add choices, then the note. A
    /// full list hides the choices even when _adding is true.
    /// </summary>
    private void Render()
    {
        Children.Clear();
        if (Hub.Favorites?.List is not { } list)
        {
            Children.Add(Kit.Caption(UiStrings.Loading));
            return;
        }
        // Each row gets its index and the total count so it can disable the move buttons at the
        // ends.
        var rows = list.Items.Select((f, i) => Row(f, i, list.Items.Count)).ToList();
        if (rows.Count > 0) Children.Add(Kit.Group(null, rows));
        Children.Add(AddButton(list));
        if (list.Full) Children.Add(Kit.Caption(PhoneStrings.XfMaxReached(list.Max), 4));
        else if (_adding) Children.Add(AddChoices(list));
        Children.Add(Note());
    }

    private Grid Row(TransferFavorite f, int index, int count)
    {
        var grid = new Grid { MinHeight = 56, Margin = new Thickness(16, 4, 8, 4), Background = System.Windows.Media.Brushes.Transparent };
        grid.TestId("xfav-row-" + f.Key);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Disabled favorites are dimmed and get an extra caption below.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Opacity = f.Disabled ? 0.55 : 1 };
        text.Children.Add(Kit.Text(f.Title, "Garvora.Text.Body"));
        text.Children.Add(Kit.Caption(f.External
            ? $"{f.Target} · {PhoneStrings.XfExternalBadge}"
            : PhoneStrings.InternalNumber(f.Target)));
        if (f.Disabled) text.Children.Add(Kit.Caption(PhoneStrings.XfExternalOff));
        grid.Children.Add(text);

        // Ручки + инструменты справа: явные кнопки «вверх/вниз/удалить»
        // — доступность без перетаскивания, ручка — только для мыши.
        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var up = Tool("▲", PhoneStrings.XfMoveUp + ": " + f.Title, "xfav-up-" + f.Key, () => Move(f, -1));
        var down = Tool("▼", PhoneStrings.XfMoveDown + ": " + f.Title, "xfav-down-" + f.Key, () => Move(f, +1));
        // Example with 3 rows: row 0 has up disabled, row 2 has down disabled. A single row has
        // both disabled.
        up.IsEnabled = index > 0;
        down.IsEnabled = index < count - 1;
        tools.Children.Add(up);
        tools.Children.Add(down);
        tools.Children.Add(Tool("✕", PhoneStrings.XfRemove + ": " + f.Title, "xfav-remove-" + f.Key, () => Remove(f)));
        if (_focusKey == f.Key)
        {
            // && binds before ||. Focus goes to up after an upward move that is not at the top, or
            // at the last row, where down is disabled. Otherwise it goes to down. Example: moving
            // an item up into index 0 of 3 focuses down.
            var target = _focusUp && index > 0 || index == count - 1 ? up : down;
            // Focus waits for Loaded because the new button is not in the visual tree yet.
            target.Loaded += (_, _) => target.Focus();
        }
        // The drag handle and drop target are added only when there is more than one row to
        // reorder.
        if (count > 1) tools.Children.Add(Handle(f));
        Grid.SetColumn(tools, 1);
        grid.Children.Add(tools);
        if (count > 1) AcceptDrop(grid, f);
        return grid;
    }

    /// <summary>Инструмент строки: знак на кнопке и имя для автоматизации.</summary>
    private static Button Tool(string glyph, string name, string testId, System.Action run)
    {
        // The glyph is the visible content. The tooltip and automation name carry the action and
        // the favorite's title.
        var b = Kit.TextButton(glyph, testId, run);
        b.MinWidth = 36;
        b.Padding = new Thickness(6, 2, 6, 2);
        b.VerticalContentAlignment = VerticalAlignment.Center;
        b.ToolTip = name;
        AutomationProperties.SetName(b, name);
        return b;
    }

    private static TextBlock Handle(TransferFavorite f)
    {
        var handle = new TextBlock
        {
            Text = "≡", FontSize = 22, Width = 36, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.SizeNS,
            ToolTip = PhoneStrings.XfDragHandle,
        };
        // A resource reference, so the handle colour follows theme changes.
        handle.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        AutomationProperties.SetName(handle, PhoneStrings.XfDragHandle);
        handle.MouseLeftButtonDown += (_, args) =>
        {
            args.Handled = true; // не запускаем клик строки — только перетаскивание
            // DragDrop.DoDragDrop blocks until the drop completes or is cancelled. The payload is
            // only the key; the target looks it up in the current list.
            DragDrop.DoDragDrop(handle, new DataObject(DragFormat, f.Key), DragDropEffects.Move);
        };
        return handle;
    }

    /// <summary>Строка как цель перетаскивания: бросок вставляет переносимый на место строки.</summary>
    private void AcceptDrop(Grid grid, TransferFavorite f)
    {
        grid.AllowDrop = true;
        grid.DragOver += (_, d) =>
        {
            // Move is offered only for this editor's payload; anything else shows the no-drop
            // effect.
            d.Effects = d.Data.GetDataPresent(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
            d.Handled = true;
        };
        grid.DragEnter += (_, _) => grid.SetResourceReference(Panel.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        grid.DragLeave += (_, _) => grid.Background = System.Windows.Media.Brushes.Transparent;
        grid.Drop += (_, d) =>
        {
            grid.Background = System.Windows.Media.Brushes.Transparent;
            // The highlight is cleared first. A missing payload, or a drop onto the dragged row
            // itself, changes nothing.
            if (d.Data.GetData(DragFormat) is not string fromKey || fromKey == f.Key) return;
            // MoveTo puts the dragged entry at the target row's position, applied to the list as
            // displayed now.
            if (Items is { } current) _ = CommitAsync(TransferFavoritesLogic.MoveTo(current, fromKey, f.Key));
        };
    }

    /// <summary>Текущий отображаемый порядок — источник для сохранения.</summary>
    private IReadOnlyList<TransferFavorite>? Items => Hub.Favorites?.List?.Items;

    private void Move(TransferFavorite f, int delta)
    {
        if (Items is not { } items) return;
        // The key is stored before the save so the next Render can put focus back on the moved
        // row.
        _focusKey = f.Key;
        _focusUp = delta < 0;
        _ = CommitAsync(TransferFavoritesLogic.MoveBy(items, f.Key, delta));
    }

    private void Remove(TransferFavorite f)
    {
        if (Items is { } items) _ = CommitAsync(TransferFavoritesLogic.Remove(items, f.Key));
    }

    private async Task CommitAsync(IReadOnlyList<TransferFavorite> next)
    {
        // Without a repository nothing is saved and no error is shown.
        var repo = Hub.Favorites;
        if (repo is null) return;
        var error = await repo.SaveAsync(next);
        // Cleared through the dispatcher queue rather than inline, so focus restoration applies
        // only to renders that run before this queued reset.
        _ = Dispatcher.BeginInvoke(() => _focusKey = null);
        if (error is null) return;
        // Failures are logged with status and code. The toast text comes from ErrorKey, with the
        // limit filled in as "max", or 30 when the list is unknown.
        _shell.Host.Log.Warn("xfer", $"избранные для переадресации: {error.Status} {error.Code}");
        GarvoraToasts.Show(_shell, PhoneStrings.Table.Format(
            TransferFavoritesLogic.ErrorKey(error),
            ("max", repo.List?.Max ?? 30)));
    }

    /// <summary>
    /// «Добавить» разворачивает виды добавления: коллегу или группу из
    /// каталога (выбор из списка — ввода телефона нет) и внешний номер — через
    /// диалог. Строка внешнего номера скрыта, если он не разрешён.
    /// </summary>
    private System.Windows.Controls.Button AddButton(TransferFavoritesList list)
    {
        var add = Kit.Button(PhoneStrings.XfAdd, primary: false, testId: "xfav-add", onClick: () =>
        {
            // Toggles the choices open or closed and re-renders at once, since _adding is read
            // only in Render.
            _adding = !_adding;
            Render();
        });
        add.Margin = new Thickness(0, 12, 0, 0);
        // A full list disables Add, and Render then shows the max-reached caption instead of the
        // choices.
        add.IsEnabled = !list.Full;
        return add;
    }

    private Border AddChoices(TransferFavoritesList list) => Kit.Group(null,
    [
        Kit.NavRow(PhoneStrings.XfAddColleague, null, "xfav-add-colleague", () => _ = PickFromDirectoryAsync("ext")),
        Kit.NavRow(PhoneStrings.XfAddGroup, null, "xfav-add-group", () => _ = PickFromDirectoryAsync("group")),
        list.ExternalAllowed ? Kit.NavRow(PhoneStrings.XfAddExternal, null, "xfav-add-external", () => _ = AddExternalAsync()) : null,
    ], 8);

    /// <summary>
    /// Выбор коллеги или группы из каталога вместо ввода телефона.
    /// </summary>
    private async Task PickFromDirectoryAsync(string kind)
    {
        // И сотрудники, и группы выбираются по внутреннему номеру.
        var entryKind = kind == "group" ? "group" : "person";
        // Skips the user's own entry and entries without an extension. A missing directory gives
        // an empty list.
        var entries = _shell.Data.Directory?.Items
            .Where(d => d.Kind == entryKind && !d.Me && d.Extension.Length > 0)
            .ToList() ?? [];
        var rows = new StackPanel();
        var search = new TextBox { FontSize = 16, MinHeight = 36 };
        search.TestId("xfav-search").A11yName(PhoneStrings.NameOrExtension);
        void Refill()
        {
            rows.Children.Clear();
            var q = search.Text.Trim();
            // An empty query shows everything. Names match case-insensitively under the current
            // culture; extensions match as an exact substring.
            var shown = entries.Where(d => q.Length == 0
                || d.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || d.Extension.Contains(q, StringComparison.Ordinal)).ToList();
            if (shown.Count == 0)
                rows.Children.Add(Kit.Caption(q.Length == 0 ? PhoneStrings.NoColleagues : PhoneStrings.NobodyFound, 12));
            // Refill is passed down so a row can rebuild the list after it saves.
            foreach (var d in shown) rows.Children.Add(PickRow(kind, d, Refill));
        }
        search.TextChanged += (_, _) => Refill();
        Refill();
        var panel = new StackPanel();
        panel.Children.Add(search);
        panel.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 420,
            Margin = new Thickness(0, 8, 0, 0), Content = rows,
        });
        // The dialog has only Done. Picks are saved as each row is clicked, not when the dialog
        // closes.
        await GarvoraDialogs.ShowAsync(_shell, new GarvoraDialog
        {
            Title = kind == "group" ? PhoneStrings.XfAddGroup : PhoneStrings.XfAddColleague,
            Content = panel, PrimaryText = PhoneStrings.Done, ShowSecondary = false,
        }.TestId("xfav-picker"));
    }

    /// <summary>Строка выбора: уже добавленный найдётся, но повторно не ляжет.</summary>
    private System.Windows.Controls.Button PickRow(string kind, PhoneDirectoryEntry d, System.Action refill)
    {
        // Matched by kind and extension, so an existing entry is still listed but cannot be added
        // twice.
        var added = Items is { } current && TransferFavoritesLogic.Contains(current, kind, d.Extension);
        var name = d.Name.Length > 0 ? d.Name : d.Extension;
        var content = new StackPanel();
        content.Children.Add(Kit.Text(name, "Garvora.Text.Body"));
        content.Children.Add(Kit.Caption(added ? PhoneStrings.XfAlreadyAdded : PhoneStrings.InternalNumber(d.Extension)));
        var pick = new Button
        {
            Content = content, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4), MinHeight = 48, IsEnabled = !added && Hub.Favorites is { } repo && !(repo.List?.Full ?? false),
        };
        pick.TestId("xfav-pick-" + d.Extension).A11yName(added ? $"{name}, {PhoneStrings.XfAlreadyAdded}" : name);
        pick.Click += async (_, _) =>
        {
            if (Items is not { } current) return;
            var next = current.Concat(new[] { new TransferFavorite(kind, d.Extension, null, d.Name, false) }).ToArray();
            // The save starts before the first refill, and the list is refilled again after the
            // save. The second refill is what shows the new entry as added and disables rows if
            // the list became full.
            var save = CommitAsync(next);
            refill();
            await save;
            refill();
        };
        return pick;
    }

    private async Task AddExternalAsync()
    {
        var number = new TextBox { FontSize = 16, MinHeight = 36 };
        number.TestId("xfav-number").A11yName(PhoneStrings.XfNumber);
        // Имя для показа — свободный текст: внешний получатель не из каталога,
        // подпись «Бухгалтерия» понятнее, чем цифры. Подпись необязательна.
        var label = new TextBox { FontSize = 16, MinHeight = 36, MaxLength = 60 };
        label.TestId("xfav-label").A11yName(PhoneStrings.XfLabel);
        var content = new StackPanel();
        content.Children.Add(Kit.Text(PhoneStrings.XfNumber, "Garvora.Text.Body"));
        content.Children.Add(number);
        content.Children.Add(Kit.Caption(PhoneStrings.XfNumberHint, 2));
        content.Children.Add(Kit.Text(PhoneStrings.XfLabel, "Garvora.Text.Body", 8));
        content.Children.Add(label);
        content.Children.Add(Kit.Caption(PhoneStrings.XfLabelHint, 2));
        // «Добавить» активна лишь с осмысленным вводом.
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.XfAddExternal, Content = content, PrimaryText = PhoneStrings.XfAdd,
            IsPrimaryEnabled = false, PrimaryTestId = "xfav-external-add",
        }.TestId("xfav-external");
        // Add is enabled only when ExternalReady accepts the number and label text as typed.
        void Activate() => dialog.IsPrimaryEnabled = TransferFavoritesLogic.ExternalReady(number.Text, label.Text);
        number.TextChanged += (_, _) => Activate();
        label.TextChanged += (_, _) => Activate();
        number.Loaded += (_, _) => number.Focus();
        // If the dialog is dismissed, nothing is saved.
        if (!await GarvoraDialogs.ShowAsync(_shell, dialog)) return;
        var cleaned = TransferFavoritesLogic.CleanNumber(number.Text);
        // Items is read again after the dialog, because the list can change or go null while the
        // dialog is open.
        if (Items is not { } current) return;
        // The number is saved in cleaned form and the label trimmed, appended after the existing
        // favorites.
        await CommitAsync(current.Concat(new[] { new TransferFavorite("external", cleaned, label.Text.Trim(), null, false) }).ToArray());
    }

    private static TextBlock Note()
    {
        // The closing note is always the last child, even while the add choices are open.
        return Kit.Caption(PhoneStrings.XfSeparateNote, 12).TestId("xfav-note");
    }
}
