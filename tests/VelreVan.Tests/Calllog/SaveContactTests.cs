using VelreVan.Api;
using VelreVan.Contacts;
using VelreVan.NumberCard;
using VelreVan.Offline;

namespace VelreVan.Tests.Calllog;

/// <summary>Save a caller to contacts: SaveContactLogic builds the save as SaveContactFlow does, PhoneActions
/// queues it through the offline queue and flushes it to the cloud API on a loopback server; the number card's CRM link
/// goes the same way through NumberCardModel.</summary>
public sealed class SaveContactTests : IDisposable
{
    private readonly LoopbackApi _cloud = new();
    private readonly PhoneActions _actions;

    public SaveContactTests() =>
        _actions = new PhoneActions(send => new OfflineQueue(new MemoryPendingStore(), send), _cloud.Api, () => "sub-1");

    /// <summary>The flow's business save: validate, attempt, build the body and queue it.</summary>
    private async Task<SaveContactState> QueueAsync(SaveContactState state, string requestId)
    {
        Assert.Null(SaveContactLogic.Validate(state));
        var attempt = SaveContactLogic.Attempt(state, () => requestId);
        var call = SaveContactLogic.Call(attempt);
        var body = PhoneApi.CallerSaveBody("own-1", "loc-1", attempt.Phone.Trim(), call.Mode, call.Name, call.Note,
            call.CounterpartyId, attempt.RequestId ?? "");
        Assert.NotNull(await _actions.EnqueueCallerSaveAsync(body, attempt.NoteMode ? attempt.Target?.Name ?? "" : attempt.Name.Trim()));
        return attempt;
    }

    private static SaveContactState Open() =>
        SaveContactLogic.Initial(new SaveContactRequest("+1 555 010 2030", "Front Desk", null, "own-1", "loc-1")) with
        { Description = "reception" };

    [Fact]
    public async Task ACallersNameIsQueuedAndSentAsACreateAndTheAnswerClosesTheForm()
    {
        var saved = new TaskCompletionSource<CallerSaveResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _actions.CallerSaved += (_, r) => saved.TrySetResult(r);
        var state = Open();
        Assert.Equal(SavePlace.Business, state.EffectivePlace);

        var server = _cloud.Answer(200, """{"created":true,"counterparty":{"id":"cp-1","name":"Front Desk"}}""");
        var attempt = await QueueAsync(state, "req-1");
        var (line, body) = await server;

        Assert.Equal("POST /admin/calls", line);
        Assert.Contains("\"mode\":\"create\"", body);
        Assert.Contains("\"name\":\"Front Desk\"", body);
        Assert.Contains("\"note\":\"reception\"", body);
        Assert.Contains("\"requestId\":\"req-1\"", body);
        var result = await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var done = Assert.IsType<SaveStep.Done>(SaveContactLogic.Apply(attempt, result));
        Assert.Equal(new SaveDone.ForBusiness("Front Desk"), done.Result);
        await WaitAsync(() => _actions.Mine.Count == 0);
    }

    [Fact]
    public async Task ANumberAlreadyInTheBaseIsRejectedWithItsCardAndTheFormReopensAsANoteToThatCard()
    {
        var server = _cloud.Answer(409, """{"error":"already_exists","counterparty":{"id":"cp-9","name":"Acme"},"matches":2}""");
        await QueueAsync(Open(), "req-1");
        await server;
        await WaitAsync(() => _actions.Mine is [{ Rejected: true }]);
        var row = _actions.Mine[0];
        Assert.Equal("already_exists", row.LastError);

        // What SaveContactFlow.ResolveAsync does with the rejected row: the card it names becomes the note's target.
        var write = QueuedWrite.Of(row)!;
        Assert.Equal(("create", "Front Desk", "reception"), (write.Mode, write.Name, write.Note));
        var card = RejectedCard.Of(row)!;
        var note = SaveContactLogic.ToNote(Open(), new SaveTarget(card.Id, card.Name, card.Matches));

        server = _cloud.Answer(200, """{"noted":true,"counterparty":{"id":"cp-9","name":"Acme"}}""");
        await QueueAsync(note, "req-2");
        var (_, body) = await server;
        Assert.Contains("\"mode\":\"note\"", body);
        Assert.Contains("\"note\":\"reception\"", body);
        // Two matches: the picked card's id goes along so the server adds to that one.
        Assert.Contains("\"counterpartyId\":\"cp-9\"", body);
    }

    /// <summary>The number card as NumberCardView builds it: the model over the API, its writes queued through PhoneActions.</summary>
    private NumberCardModel Card(PhoneActions actions) =>
        new(_cloud.Api, "own-1", "loc-1", "+15550102030", null, queue: new NumberCardQueue(
            async (name, description) => await actions.EnqueuePhonebookAsync("own-1", "loc-1", "+15550102030", name, description) is not null,
            async (body, label) => await actions.EnqueueCallerSaveAsync(body, label, PhoneActions.SourceNumberCard) is not null));

    /// <summary>Opens the card's CRM link, answers its search with two hits and picks the second.</summary>
    private async Task PickAsync(NumberCardModel card)
    {
        var search = _cloud.Answer(200, """{"items":[{"id":"cp-1","name":"Acme"},{"id":"cp-2","name":"Acme Supply"}],"total":2}""");
        card.OpenLink();
        var (_, body) = await search;
        Assert.Contains("\"action\":\"caller.search\"", body);
        await card.Searching;
        card.PickLink(card.State.CrmLink!.List[1]);
    }

    [Fact]
    public async Task TheNumberCardLinksTheNumberToAPickedCrmRecordThroughTheQueue()
    {
        var saved = new TaskCompletionSource<CallerSaveResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _actions.CallerSaved += (_, r) => saved.TrySetResult(r);
        var card = Card(_actions);
        var load = _cloud.Answer(200, """{"editable":true,"crm":{"create":true,"link":true}}""");
        await card.LoadAsync();
        await load;
        Assert.True(NumberCardCrm.CanLink(card.State.Card));

        await PickAsync(card);
        var server = _cloud.Answer(200, """{"linked":true,"counterparty":{"id":"cp-2","name":"Acme Supply"}}""");
        await card.ConfirmLinkAsync();
        Assert.Equal((CrmOutcome.Linked, "Acme Supply", (CrmLinkSearch?)null), (card.State.CrmNote, card.State.CrmNoteName, card.State.CrmLink));
        var (line, body) = await server;
        Assert.Equal("POST /admin/calls", line);
        Assert.Contains("\"mode\":\"link\"", body);
        Assert.Contains("\"counterpartyId\":\"cp-2\"", body);
        Assert.Equal(new CallerSaveResult.Linked("cp-2", "Acme Supply"), await saved.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await WaitAsync(() => _actions.Mine.Count == 0);
    }

    [Fact]
    public async Task ALinkTheQueueRefusesKeepsItsFailedNoteAndThePick()
    {
        // Nobody signed in: the queue keeps no write, so the link panel stays open with the pick for another try.
        var card = Card(new PhoneActions(send => new OfflineQueue(new MemoryPendingStore(), send), _cloud.Api, () => null));
        await PickAsync(card);
        await card.ConfirmLinkAsync();
        Assert.Equal((CrmOutcome.Failed, "Acme Supply", "cp-2"), (card.State.CrmNote, card.State.CrmNoteName, card.State.CrmLink?.Picked?.Id));
        Assert.False(card.State.CrmQueued);
    }

    private static async Task WaitAsync(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            await Task.Delay(20);
        }
    }

    public void Dispose() => _cloud.Dispose();
}
