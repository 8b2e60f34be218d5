using VelreVan.Api;
using System.Text.Json.Nodes;

namespace VelreVan.NumberCard;

/// The whole screen, without the screen (RULES 1). This model
/// keeps account, numbers, letters and statuses away from the
/// pixels, so the contract between here and the host is the
/// state record and these methods, and nothing else.
public sealed class NumberCardModel
{
    /// <summary>
    /// The same page size is used for the first load and for every further page.
    /// </summary>
    public const int PageSize = 30;

    /// <summary>
    /// This is how long typing must pause before a search is sent. Role changes and opening the
    /// panel skip it.
    /// </summary>
    public static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(350);

    private readonly PhoneApi _api;
    private readonly string _ownerId;
    private readonly string _locationId;
    private readonly Func<long> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<string> _newId;
    private readonly Func<NumberCardCopy?> _copy;
    private readonly NumberCardQueue? _queue;
    private readonly CancellationTokenSource _life = new();
    private CancellationTokenSource? _search;
    private Task _searchTask = Task.CompletedTask;

    public NumberCardModel(PhoneApi api, string ownerId, string locationId,
        string number, string? rowName,
        Func<NumberCardCopy?>? copy = null, Func<long>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<string>? newId = null, NumberCardQueue? queue = null)
    {
        _queue = queue;
        _api = api;
        _ownerId = ownerId;
        _locationId = locationId;
        _copy = copy ?? (() => null);
        // The default clock gives Unix time in milliseconds, the same unit FetchedAt holds.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        _newId = newId ?? (() => Guid.NewGuid().ToString());
        // The number and row name are trimmed, and a blank row name becomes null. Loading starts
        // true because a new screen has not been read yet.
        State = new NumberCardState(
            number.Trim(), string.IsNullOrWhiteSpace(rowName) ? null : rowName.Trim(),
            null, true, false, null, false, null, null, false, null, false,
            null, null, false, false, null, null, false, null, "", false);
    }

    public NumberCardState State { get; private set; }
    public string Number => State.Number;

    public event Action<NumberCardState>? Changed;
    /// A load that announces itself, rather than being asked
    /// for: the live row keeping a number it has just fetched
    /// without a second request.
    public event Action<PhoneNumberCard, long>? Loaded;
    /// The reply as it left the server, untouched, handed to
    /// the host so it can be written down. That is the whole
    /// of the host's knowledge of how the cache exists.
    public event Action<string>? LoadedRaw;
    public event Action? Denied;
    public event Action<PhoneNumberSaveResult>? Saved;
    /// The caller this number is on the strength of has just
    /// been changed from this screen. The host forgets its
    /// caller-id read of the number, because the record has no
    /// other key and a saved card would sit behind an answer
    /// that is now known to be wrong.
    public event Action? CallerChanged;

    /// The search-as-you-type running behind the controls,
    /// exposed for tests and demos, which wait on it once rather
    /// than estimating how long the debounce takes.
    public Task Searching => _searchTask;

    private void Set(Func<NumberCardState, NumberCardState> f)
    {
        State = f(State);
        Changed?.Invoke(State);
    }

    public async Task LoadAsync()
    {
        // Without a number, owner or location there is nothing to ask for. Loading is switched off
        // so the screen does not wait forever.
        if (Number.Length == 0 || _ownerId.Length == 0 || _locationId.Length == 0)
        {
            Set(s => s with { Loading = false });
            return;
        }
        // Copied before the request: the response can overwrite
        // the file this read, and what a live row already has
        // should count as having it.
        var copy = State.Card == null ? _copy() : null;
        Set(s =>
        {
            if (copy == null) return s with { Loading = true };
            // The draft carries what the card said rather than
            // what was last typed here: the screen outlives one
            // visit, and an edit is the only thing that may stop
            // the draft catching up.
            return s with
            {
                Loading = true, Card = copy.Card, FetchedAt = copy.FetchedAt, FromCache = true, Error = null,
                DraftValue = s.Draft.Dirty ? s.Draft : NumberCardDraft.Of(copy.Card.Book),
                ItemsValue = copy.Card.History.List, NextBefore = copy.Card.History.NextBefore
            };
        });
        try
        {
            var (card, raw) = await _api.NumberCardRawAsync(_ownerId, _locationId, Number, PageSize, _life.Token);
            // The fetch time is taken after the reply arrives, so it dates the data rather than
            // the request.
            var at = _now();
            Set(s =>
            {
                return s with
                {
                    Loading = false, Forbidden = false, Card = card, FetchedAt = at, FromCache = false, Error = null,
                    DraftValue = s.Draft.Dirty ? s.Draft : NumberCardDraft.Of(card.Book),
                    ItemsValue = card.History.List, NextBefore = card.History.NextBefore, MoreFailed = false
                };
            });
            // Both events fire only after the state holds the new card, so a handler that reads
            // State sees the same card it was given.
            Loaded?.Invoke(card, at);
            LoadedRaw?.Invoke(raw);
        }
        catch (PhoneApiException e)
        {
            // 401 and 403 clear the card and mark the screen forbidden, and the cache is not
            // offered in its place. Any other failure keeps whatever card is shown and only
            // records the error.
            var forbidden = e.Status is 401 or 403;
            if (forbidden) Denied?.Invoke();
            // A late failure keeps the record already on screen:
            // going blank to say the read went wrong would lie
            // about what the screen shows, and the error already
            // carries the honest caveat.
            var late = !forbidden && State.Card == null ? _copy() : null;
            Set(s => late != null ? s with
            {
                Loading = false, Card = late.Card, FetchedAt = late.FetchedAt, FromCache = true, Error = e,
                DraftValue = s.Draft.Dirty ? s.Draft : NumberCardDraft.Of(late.Card.Book),
                ItemsValue = late.Card.History.List, NextBefore = late.Card.History.NextBefore
            }
                : forbidden ? s with { Loading = false, Forbidden = true, Error = e, Card = null, FromCache = false }
                : s with { Loading = false, Error = e });
        }
    }

    public async Task MoreAsync()
    {
        var before = State.NextBefore;
        // A null NextBefore means the last page has been reached. The LoadingMore check stops a
        // second tap from asking for the same page twice.
        if (before == null || State.LoadingMore) return;
        Set(s => s with { LoadingMore = true, MoreFailed = false });
        try
        {
            var page = await _api.NumberCardAsync(_ownerId, _locationId, Number, before, PageSize, null, _life.Token);
            Set(s => s with
            {
                LoadingMore = false,
                ItemsValue = NumberCardHistory.Append(s.Items, page.History.List),
                NextBefore = page.History.NextBefore
            });
        }
        catch (PhoneApiException)
        {
            // A failed page keeps NextBefore, so the same page can be asked for again; the items
            // already shown stay.
            Set(s => s with { LoadingMore = false, MoreFailed = true });
        }
    }

    /// Anything the draft can change clears the note about the
    /// last save. "Saved." left on the screen once the text was
    /// changed would be a claim about words no longer in the
    /// field, which is the kind of slow lie RULES 4 turned into
    /// a rule of its own.
    public void EditName(string v) => Set(s => s with { DraftValue = s.Draft with { Name = v }, SaveNoteKey = null });
    public void EditDescription(string v) => Set(s => s with { DraftValue = s.Draft with { Description = v }, SaveNoteKey = null });
    public void Revert() => Set(s => s with { DraftValue = s.Draft.Revert(), SaveNoteKey = null });

    /// Removal is the set with nothing in it, rather than a
    /// separate call the server would have to keep in step: the
    /// one door stays the honest door.
    public Task RemoveAsync()
    {
        Set(s => s with { DraftValue = s.Draft with { Name = "", Description = "" } });
        return SaveAsync();
    }

    public async Task SaveAsync()
    {
        // A draft the server would refuse is not offered to the
        // door: the save control is disabled on the same reading.
        var draft = State.Draft;
        // The Saving flag blocks a second save while the first is still pending, whether it is
        // queued or sent directly.
        if (!draft.CanSave || State.Saving) return;
        var (name, description) = draft.Request;
        // With a queue the set never waits behind a socket: it
        // lands in the local shadow at once, the server hears of
        // it when the queue reaches it, and the card on screen is
        // brought up to date at the same instant. A failure to
        // keep it keeps the typing.
        if (_queue != null)
        {
            Set(s => s with { Saving = true, SaveNoteKey = null, SaveFailed = false });
            if (!await _queue.Book(name, description))
            {
                Set(s => s with { Saving = false, SaveNoteKey = NumberCardWords.Key(NumberSaveFailure.Failed), SaveFailed = true });
                return;
            }
            // What this screen can see is the name and the
            // description; the rest of the entry is kept as the
            // card had it, or left at its defaults.
            var cardBook = State.Card?.Book;
            // An empty name means removal, so the book becomes null. Otherwise a card with no
            // entry yet gets a fresh one with default fields, and the description falls back to
            // the existing one when the request carries none.
            var book = name.Length == 0 ? null : (cardBook ?? new PhoneNumberBook("", name, null, null, null, 1, null, null)) with
            {
                Name = name, Description = description ?? cardBook?.Description
            };
            Set(s => s with
            {
                Saving = false,
                DraftValue = s.Draft.Saved(book),
                Card = s.Card == null ? null : s.Card with
                {
                    Book = book, ShownName = book == null ? null : new PhoneShownName(name, "book")
                },
                SaveNoteKey = book == null ? "BrdNumRemoved" : "BrdNumSaved", SaveFailed = false
            });
            return;
        }
        // The words behind the call: a server that refuses says
        // something the operator can act on.
        Set(s => s with { Saving = true, SaveNoteKey = null, SaveFailed = false });
        try
        {
            var r = await _api.PhonebookNumberSetAsync(_ownerId, _locationId, Number, name, description,
                _life.Token, null);
            Set(s => s with
            {
                Saving = false,
                DraftValue = s.Draft.Saved(r.Book),
                Card = s.Card == null ? null : s.Card with { Book = r.Book, ShownName = r.ShownName },
                SaveNoteKey = r.Op == "delete" ? "BrdNumRemoved" : "BrdNumSaved", SaveFailed = false
            });
            Saved?.Invoke(r);
        }
        catch (PhoneApiException e)
        {
            Set(s => s with
            {
                Saving = false, SaveNoteKey = NumberCardWords.Key(NumberCardWords.Failure(e)),
                SaveFailed = true
            });
        }
    }

    public void OpenLink()
    {
        // Opening the link panel closes the create form and searches right away with an empty
        // query.
        Set(s => s with { CrmLink = new CrmLinkSearch("", null, false, false, null, 0, null), CrmCreate = null, CrmNote = null });
        Search(immediate: true);
    }

    public void LinkQuery(string q)
    {
        // A new query clears the pick, because the picked record may not be among the new results.
        Set(s => s with { CrmLink = s.CrmLink == null ? null : s.CrmLink with { Q = q, Picked = null } });
        Search(false);
    }

    public void LinkRole(string role)
    {
        Set(s => s with { CrmLink = s.CrmLink == null ? null : s.CrmLink with { Role = role, Picked = null } });
        // A role change searches at once. Only typing waits for the debounce.
        Search(true);
    }

    public void PickLink(PhoneCrmHit hit)
        => Set(s => s with { CrmLink = s.CrmLink == null ? null : s.CrmLink with { Picked = hit } });

    public void CloseCrm()
    {
        _search?.Cancel();
        Set(s => s with { CrmLink = null, CrmCreate = null, CrmBusy = false });
    }

    private void Search(bool immediate)
    {
        // Each keystroke replaces the running search, so only the newest query can reach the
        // state. The source is linked to the model's lifetime, so Close also stops a search still
        // in its debounce or its request.
        _search?.Cancel();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _search = cts;
        _searchTask = SearchAsync(immediate, cts.Token);
    }

    private async Task SearchAsync(bool immediate, CancellationToken ct)
    {
        try
        {
            if (!immediate) await _delay(SearchDebounce, ct);
            var want = State.CrmLink;
            // The query is read after the debounce, so a search that waited 350 ms sends the text
            // as it stands now, not as it was when typed.
            if (want == null || ct.IsCancellationRequested) return;
            Set(s => s with { CrmLink = s.CrmLink == null ? null : s.CrmLink with { Loading = true, Failed = false } });
            PhoneCrmSearch? res = null;
            try
            {
                res = await _api.CallerSearchAsync(_ownerId, _locationId, want.Q, Number, want.Role, ct);
            }
            catch (PhoneApiException) { /* a failed search is shown as failed below */ }
            // A search cancelled during its request leaves the state alone; the search that
            // replaced it owns the Loading flag.
            if (ct.IsCancellationRequested) return;
            // The reply is dropped if the query or role changed, or the panel closed, while it was
            // in flight. Without this an older, slower answer could overwrite the results for what
            // is now typed.
            Set(s => s.CrmLink == null || s.CrmLink.Q != want.Q || s.CrmLink.Role != want.Role ? s
                : s with
                {
                    CrmLink = res == null
                        ? s.CrmLink with { Loading = false, Failed = true }
                        : s.CrmLink with { Loading = false, Failed = false, Items = res.Items, Total = res.Total }
                });
        }
        catch (OperationCanceledException) { }
    }

    /// Links the number to the picked record. Without a queue
    /// the call is asked and the note follows the answer; with
    /// one the note is set at once and the call lands when the
    /// queue reaches it.
    public async Task ConfirmLinkAsync()
    {
        var hit = State.CrmLink?.Picked;
        if (hit == null || State.CrmBusy) return;
        Set(s => s with { CrmBusy = true, CrmNote = null });
        if (_queue is { } q)
        {
            var queued = q.Crm(PhoneApi.CallerSaveBody(_ownerId, _locationId, Number, "link",
                null, null, hit.Id, _newId()), hit.Name);
            Queued(await queued, CrmOutcome.Linked, hit.Name);
            return;
        }
        var r = await _api.CallerLinkAsync(_ownerId, _locationId, Number, hit.Id,
            _newId(), _life.Token);
        // FinishAsync decides from the reply whether the panel closes or stays open with the
        // refusal.
        await FinishAsync(r, hit.Name);
    }

    /// A number no other account ties a name to yet. The
    /// request id is made here so pressing the save control
    /// twice sends the same one: the second press finds the
    /// first and leaves one record, which is the whole job of
    /// the field on the other side.
    public void OpenCreate(string prefill)
    {
        _search?.Cancel();
        // The create form replaces the link panel, so any search still running for that panel is
        // cancelled.
        Set(s => s with { CrmCreate = new CrmCreateDraft(prefill, "", false, CrmRoleChoice.Customer, _newId()), CrmLink = null, CrmNote = null });
    }

    /// Every edit makes a fresh idempotency key here rather than
    /// at the door: the model is the only place timing lives
    /// (RULES 1), and a view that re-rendered on its own would
    /// hand different keys to the two presses of one save.
    public void EditCreate(Func<CrmCreateDraft, CrmCreateDraft> change)
        => Set(s => s with { CrmCreate = s.CrmCreate == null ? null : change(s.CrmCreate) with { RequestId = _newId() } });

    public async Task SaveCreateAsync()
    {
        var d = State.CrmCreate;
        if (d == null || !d.CanSave || State.CrmBusy) return;
        // The agency reading comes from the loaded card. When there is no card, it is treated as
        // false.
        var agency = State.Card?.Crm?.Kinds ?? false;
        Set(s => s with { CrmBusy = true, CrmNote = null });
        if (_queue is { } q)
        {
            var body = PhoneApi.CallerSaveBody(_ownerId, _locationId, Number, "create",
                d.TrimmedName, d.Note.Trim(), null, d.RequestId);
            // A kind and roles go out only when there is one to
            // send, because absent and empty mean different
            // things to the server.
            if (d.Kind(agency) is { Length: > 0 } k) body["kind"] = k;
            if (d.Roles(agency) is { Count: > 0 } roles) body["roles"] = new JsonArray(roles.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
            Queued(await q.Crm(body, d.TrimmedName), CrmOutcome.Created, d.TrimmedName);
            return;
        }
        var r = await _api.CallerCreateAsync(_ownerId, _locationId, Number, d.TrimmedName,
            d.Note.Trim(), d.Kind(agency), d.Roles(agency), d.RequestId, _life.Token);
        await FinishAsync(r, d.TrimmedName);
    }

    private void Queued(bool ok, CrmOutcome outcome, string name)
    {
        if (!ok)
        {
            // A write the queue would not keep leaves the panel and draft open, so the operator
            // can try again.
            Set(s => s with { CrmBusy = false, CrmNote = CrmOutcome.Failed, CrmNoteName = name, CrmQueued = false });
            return;
        }
        // A queued write closes the panel at once. CrmQueued marks the result as still waiting for
        // the server, until DeliveredAsync clears it.
        Set(s => s with { CrmBusy = false, CrmLink = null, CrmCreate = null, CrmNote = outcome, CrmNoteName = name, CrmQueued = true });
    }

    /// The queue has delivered the caller write this screen was
    /// promised: the read is made again in the ordinary way.
    public async Task DeliveredAsync()
    {
        // The flag is cleared first so the reload does not show the note as still pending.
        if (State.CrmQueued) Set(s => s with { CrmQueued = false });
        await LoadAsync();
    }

    private async Task FinishAsync(CallerSaveResult r, string name)
    {
        var (outcome, shown) = CrmOutcomes.Of(r, name);
        if (CrmOutcomes.IsFailure(outcome))
        {
            // A refusal keeps the open question on screen, with
            // the outcome and the name the answer gave.
            Set(s => s with { CrmBusy = false, CrmNote = outcome, CrmNoteName = shown });
            return;
        }
        Set(s => s with { CrmBusy = false, CrmLink = null, CrmCreate = null, CrmNote = outcome, CrmNoteName = shown, CrmQueued = false });
        // The host is told before the reload, so its caller-id read is dropped before the new card
        // arrives.
        CallerChanged?.Invoke();
        await LoadAsync();
    }

    /// <summary>
    /// Every request and search started by this model is cancelled. A call cut short this way
    /// throws OperationCanceledException, which the load and save paths do not catch.
    /// </summary>
    public void Close() => _life.Cancel();
}
