/*
 * Draws the host's current visitor knock as a card above the screen, rebuilding the whole content
 * on every change. Loaded subscribes to the hub's Changed and the window's Activated, and Unloaded
 * undoes both. Changed is routed through Queue onto the dispatcher before Update runs. Update
 * chooses one of three layouts: an outcome note with a close button, a not-ours confirmation with
 * revoke and cancel, or the accept, later and not-ours buttons. _confirmFor, _revokeError and
 * _revoking keep the confirmation state across these rebuilds.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Strings;
using VelreVan.Intercom;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Запрос посетителя над экраном: карта запроса с кнопками «Принять», «Позже» и «Не наш».
/// </summary>
public sealed class IntercomKnockStrip : ContentControl
{
    private readonly PhoneShell _shell;
    private IntercomKnockHub? _hub;
    private System.Windows.Window? _window;

    public IntercomKnockStrip(PhoneShell shell)
    {
        _shell = shell;
        // Hidden until Update finds a knock; Collapsed takes no layout space, so an empty strip
        // leaves no gap.
        Visibility = Visibility.Collapsed;
        Margin = new Thickness(12, 4, 12, 4);
        Loaded += (_, _) =>
        {
            // Hub and window are fetched on Loaded because Window.GetWindow needs the control to
            // be in a window's tree; the Update that follows draws any knock already present.
            _hub = _shell.Host.Knocks;
            if (_hub is not null) _hub.Changed += Queue;
            _window = Window.GetWindow(this);
            if (_window is not null) _window.Activated += OnActivated;
            Update();
        };
        Unloaded += (_, _) =>
        {
            if (_hub is not null) _hub.Changed -= Queue;
            if (_window is not null) _window.Activated -= OnActivated;
            // _hub is not cleared, but the next Loaded reads Host.Knocks again before
            // resubscribing.
            _window = null;
        };
    }

    /// <summary>Окно активировано — обновить запрос.</summary>
    private void OnActivated(object? sender, System.EventArgs e) => _hub?.Resync(false);

    /// <summary>
    /// BeginInvoke defers Update to the UI thread; each Changed event queues its own full rebuild.
    /// </summary>
    private void Queue() => Dispatcher.BeginInvoke(new System.Action(Update));

    /// <summary>Запрос, для которого показано подтверждение «Не наш».</summary>
    private string? _confirmFor;
    /// <summary>Ошибка отзыва под подтверждением.</summary>
    private string? _revokeError;
    /// <summary>
    /// True while RevokeAsync is pending; it disables both confirmation buttons and makes Revoke
    /// ignore repeat clicks.
    /// </summary>
    private bool _revoking;

    private void Update()
    {
        var hub = _hub;
        var card = hub?.Card ?? IntercomKnockCard.None;
        // With no hub or no knock the confirmation state is dropped too, so a later knock starts
        // with the normal buttons.
        if (hub is null || card.State == IntercomKnockState.None)
        {
            _confirmFor = null;
            _revokeError = null;
            Content = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        // The confirmation and its error belong to one knock id: if confirmation was open for
        // knock A and the card now shows knock B, B gets the normal buttons.
        if (_confirmFor != card.Id) { _confirmFor = null; _revokeError = null; }
        var col = new StackPanel();

        // Итог запроса висит, пока его не закроют.
        if (card.Note)
        {
            // With no NoteKey the generic gone text is used.
            var note = Kit.Text(IntercomSimpleUi.Str(card.NoteKey ?? "ctrIsKnockGone"), "Garvora.Text.Title", 0)
                          .TestId("icom-knock-note");
            note.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(note);
            col.Children.Add(Row(Kit.Button(PhoneStrings.CtrIcGuestClose, false, "icom-knock-note-close",
                hub.CloseNote)));
            Show(col);
            return;
        }

        var title = Kit.Text(PhoneStrings.CtrIsKnockTitle, "Garvora.Text.Title", 0);
        title.TextWrapping = TextWrapping.Wrap;
        col.Children.Add(title);
        col.Children.Add(Kit.Caption(PhoneStrings.CtrIsKnockCode(card.Label), 2)
                            .TestId("icom-knock-code"));
        // The language line appears only when Lang is non-empty.
        if (card.Lang is { Length: > 0 } lang)
            col.Children.Add(Kit.Caption(PhoneStrings.CtrIsGuestLang(IntercomUi.LangName(lang)), 2)
                                .TestId("icom-knock-lang"));

        // Подтверждение отзыва стоит вместо кнопок запроса.
        if (_confirmFor == card.Id)
        {
            var ask = Kit.Text(PhoneStrings.CtrIsRevokeConfirm(card.Label), "Garvora.Text.Body", 8);
            ask.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(ask);
            if (_revokeError is { } rerr) col.Children.Add(Error(rerr));
            var gone = Kit.Button(PhoneStrings.CtrIsKnockRevoke, false, "icom-knock-revoke",
                () => _ = Revoke(hub));
            gone.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            gone.IsEnabled = !_revoking;
            var cancel = Kit.TextButton(PhoneStrings.CtrIcCancel, "icom-knock-revoke-cancel", () =>
            { _confirmFor = null; _revokeError = null; Update(); });
            cancel.IsEnabled = !_revoking;
            col.Children.Add(Row(gone, cancel));
            Show(col);
            return;
        }

        if (hub.ErrorKey is { } key) col.Children.Add(Error(PhoneStrings.Table.Get(key)));
        // While the knock is Accepting, all three buttons are disabled so no second action starts
        // during the accept.
        bool busy = card.State == IntercomKnockState.Accepting;
        var accept = Kit.Button(PhoneStrings.CtrIsKnockAccept, true, "icom-knock-accept",
            () => _ = IntercomKnockUi.AcceptAsync(_shell));
        var later = Kit.Button(PhoneStrings.CtrIsKnockLater, false, "icom-knock-later",
            () => _ = hub.LaterAsync());
        var notOurs = Kit.TextButton(PhoneStrings.CtrIsKnockNotOurs, "icom-knock-not-ours",
            () => { _confirmFor = card.Id; _revokeError = null; Update(); });
        later.IsEnabled = notOurs.IsEnabled = accept.IsEnabled = !busy;
        col.Children.Add(Row(accept, later, notOurs));
        Show(col);
    }

    /// <summary>Отозвать запрос; без ответа сервера — показать ошибку.</summary>
    private async Task Revoke(IntercomKnockHub hub)
    {
        if (_revoking) return;
        // Update runs before awaiting so the buttons grey out at once; finally resets the flag
        // whether RevokeAsync returns or throws.
        _revoking = true; _revokeError = null; Update();
        bool ok;
        try { ok = await hub.RevokeAsync(); }
        finally { _revoking = false; }
        // A false result shows the no-server message, and _confirmFor is left as it is, so the
        // confirmation stays open for another try.
        if (!ok) _revokeError = PhoneStrings.CtrIcNoServer;
        Update();
    }

    private static TextBlock Error(string text)
    {
        var t = Kit.Colored(Kit.Caption(text, 8), "Garvora.Brand.Danger.Brush").TestId("icom-knock-error");
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    private static WrapPanel Row(params Button[] buttons)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var b in buttons) { b.Margin = new Thickness(0, 0, 8, 4); row.Children.Add(b); }
        return row;
    }

    private void Show(StackPanel col)
    {
        var stripChildren = new IdStack();
        stripChildren.Children.Add(col);
        Content = Kit.Card(stripChildren.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomKnock)), 0)
                     .TestId("icom-knock");
        // The assertive live setting asks assistive technology to announce changes to the card
        // immediately.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Assertive);
        Visibility = Visibility.Visible;
    }
}
