using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Device;
using VelreVan.NumberCard;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The number card page: who the number is in the phone book, the calls with it (each opens its
/// detail), and calling it back. The card is read through a <see cref="NumberCardModel"/> when the page
/// loads and is handed to the number card hub, so the name learned here shows everywhere; the
/// model also holds the card's phonebook name edit and its CRM link and create, queued through
/// PhoneActions.
/// </summary>
public sealed class NumberCardView : PhonePage
{
    private readonly string _number;
    private readonly string? _name;
    private readonly string? _line;
    private NumberCardModel? _model;

    public NumberCardView(PhoneShell shell, string number, string? name, string? line)
        : base(shell, PhoneScreen.NumberCard, "number_card")
    {
        _number = number;
        _name = name;
        _line = line;
    }

    protected override void Attach()
    {
        // The card is read when there is no model yet, or when the model finished without a card.
        // A load that is running, or a card that is already loaded, is not read again when the
        // page is re-attached.
        if (_model is null || _model.State is { Card: null, Loading: false }) _ = LoadAsync();
        // The subscription is removed in Detach, so a page that is no longer shown does not
        // re-read on caller saves.
        NumberCardHub.Of(Shell).CallerChanged += OnCallerChanged;
    }

    protected override void Detach() => NumberCardHub.Of(Shell).CallerChanged -= OnCallerChanged;

    /// <summary>A delivered caller save for this number re-reads the card through the model.</summary>
    private void OnCallerChanged(string number)
    {
        // Numbers are compared through LogPeer.Key, not as written. Saves that arrive before the
        // model exists are ignored.
        if (_model is not null && LogPeer.Key(number) == LogPeer.Key(_number)) _ = _model.DeliveredAsync();
    }

    private async Task LoadAsync()
    {
        // Without a phone device account no model is made, and the page shows only the name and
        // number it was given.
        if (Host.Connector.Account is not PhoneDeviceAccount account) return;
        // The model and its handlers are made once per page, so loading again does not stack up
        // handlers.
        if (_model is null)
        {
            var hub = NumberCardHub.Of(Shell);
            _model = new NumberCardModel(Host.Api, account.OwnerId, account.LocationId, _number, _name, () => hub.Copy(_number),
                queue: new NumberCardQueue(
                    async (name, description) => await Host.Actions.EnqueuePhonebookAsync(account.OwnerId, account.LocationId, _number, name, description) is not null,
                    async (body, label) => await Host.Actions.EnqueueCallerSaveAsync(body, label, PhoneActions.SourceNumberCard) is not null));
            _model.Loaded += (card, at) => hub.Learned(_number, card, at);
            _model.LoadedRaw += raw => hub.LearnedRaw(_number, raw);
            // Changed may come from any thread. The render is posted to the dispatcher and skipped
            // while the page is not loaded.
            _model.Changed += _ => Dispatcher.BeginInvoke(() => { if (IsLoaded) Render(); });
        }
        await _model.LoadAsync();
    }

    protected override void Render()
    {
        Body.Children.Clear();
        var s = _model?.State;
        var book = s?.Card?.Book;
        // The title is taken from the phonebook name first, then the card's shown name, then the
        // name passed in, then the number.
        var title = book?.Name ?? s?.Card?.ShownName?.Name ?? _name ?? _number;
        Body.Children.Add(Kit.Text(title, "Garvora.Text.Title").TestId("number_card_name"));
        if (title != _number) Body.Children.Add(Kit.Caption(_number, 2).TestId("number_card_number"));
        if (_line is { Length: > 0 }) Body.Children.Add(Kit.Caption(_line, 2));
        if (book is not null)
            foreach (var info in new[] { book.Company, book.Group, book.Description })
                if (!string.IsNullOrWhiteSpace(info)) Body.Children.Add(Kit.Caption(info, 2));

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // When the title is only the number, the dial is given no name.
        var call = Kit.Button(PhoneStrings.Call, true, "number_card_call", () => Shell.Dial(_number, title == _number ? null : title));
        call.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(call);
        actions.Children.Add(Kit.Button(PhoneStrings.AllCallsWithNumber, false, "number_card_all_calls", () => CallsPages.AllCalls(Shell, _number)));
        Body.Children.Add(actions);

        if (s?.Loading == true) Body.Children.Add(Kit.Caption(PhoneStrings.WorkLoading, 12));
        if (s?.Error is { } err)
            Body.Children.Add(Kit.Colored(Kit.Caption(err.Offline ? PhoneStrings.AppErrOffline : PhoneStrings.AppErrGeneric(err.Code.Length > 0 ? err.Code : err.Status), 12), "Garvora.Brand.Danger.Brush"));
        // Everything below needs a loaded card.
        if (_model is null || s?.Card is not { } card) return;
        // The phonebook name is typed here and handed to the model only on save, so a re-render
        // while the model works does not take the field from under the typing.
        if (s.Editable)
        {
            var name = new TextBox { Text = s.Draft.Name, MaxLength = 200, MinHeight = 32, Margin = new Thickness(0, 4, 0, 4) }
                .TestId("number_card_book_name").A11yName(PhoneStrings.BrdNumNameLabel);
            Body.Children.Add(Kit.Caption(PhoneStrings.BrdNumNameLabel, 12));
            Body.Children.Add(name);
            // The typed name reaches the model only here, just before the save.
            Body.Children.Add(Kit.Button(PhoneStrings.BrdNumSave, false, "number_card_book_save", () => { _model.EditName(name.Text); _ = _model.SaveAsync(); }));
            if (s.SaveNoteKey is { } key)
                Body.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.Table.Get(key), 4), s.SaveFailed ? "Garvora.Brand.Danger.Brush" : null));
        }
        var crm = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        if (NumberCardCrm.CanLink(card))
            crm.Children.Add(Kit.Button(NumberCardCrm.Linked(card) ? PhoneStrings.WorkCrmLinkAnother : PhoneStrings.WorkCrmLinkAction, false,
                "number_card_crm_link", () => _ = NumberCardCrmDialogs.LinkAsync(this, _model)));
        if (NumberCardCrm.CanCreate(card))
            crm.Children.Add(Kit.Button(PhoneStrings.WorkCrmCreateAction, false, "number_card_crm_create",
                () => _ = NumberCardCrmDialogs.CreateAsync(this, _model, title == _number ? "" : title)));
        if (crm.Children.Count > 0) Body.Children.Add(crm);
        if (NumberCardCrmDialogs.NoteText(s) is { } note)
            Body.Children.Add(Kit.Colored(Kit.Caption(note, 6), s.CrmNote is { } o && CrmOutcomes.IsFailure(o) ? "Garvora.Brand.Danger.Brush" : null)
                .TestId("number_card_crm_note"));
        if (NumberCardHistory.NoLog(card)) return;
        Body.Children.Add(Kit.Label(PhoneStrings.CallsWithNumber(_number), 16));
        foreach (var e in card.History.List)
        {
            // A call without a start time shows only its status. Empty parts are dropped, so there
            // is no stray " · ".
            var when = e.StartedAtMs is { } at
                ? DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : "";
            var text = string.Join(" · ", new[] { when, e.Status }
                .Where(s => s.Length > 0));
            Body.Children.Add(Kit.TextButton(text, "number_card_call_" + e.CallId,
                () => CallsPages.Detail(Shell, new LogItem.Server(e), false, true)));
        }
    }
}
