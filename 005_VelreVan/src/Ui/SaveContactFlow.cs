/*
 * Runs the save-contact dialog for external phone numbers. It starts either from a fresh entry
 * point (menu item, button, dialler) or from a queued save that the server rejected. Both paths
 * build a SaveContactState with SaveContactLogic and pass it to RunAsync. RunAsync shows
 * SaveContactDialog again and again until the user closes it or a save succeeds. A save either
 * goes straight into personal contacts through the hub, or is queued as a caller-save request for
 * the business scope. When a rejected queue row is being resolved, it is dismissed only after a
 * successful save, and each success ends with a toast.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Contacts;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

internal static class SaveContactFlow
{
    public static Task OpenAsync(PhoneShell shell, string phone, string? name = null, Api.PhoneCallerCard? card = null)
    {
        // A blank or null number opens nothing; returning a completed task keeps the method
        // awaitable.
        if (string.IsNullOrWhiteSpace(phone)) return Task.CompletedTask;
        var hub = ContactsHub.Of(shell);
        var scope = hub.Scope;
        var target = SaveContactLogic.EntryTarget(card);
        // Owner and location are null when the hub has no scope, and then RunAsync cannot save for
        // the business.
        var request = new SaveContactRequest(phone.Trim(), name ?? "", target, scope?.OwnerId, scope?.LocationId);
        return RunAsync(shell, SaveContactLogic.Initial(request, MyContacts.FindByNumber(hub.Mine, phone)));
    }

    /// <summary>Resolving a queued save the server rejected: the form reopens according to that error.</summary>
    public static async Task ResolveAsync(PhoneShell shell, PendingAction? row)
    {
        // Rows that don't yield a queued write are ignored.
        var write = QueuedWrite.Of(row);
        if (write == null) return;
        var hub = ContactsHub.Of(shell);
        var scope = hub.Scope;
        var state = SaveContactLogic.Initial(
            new SaveContactRequest(write.Phone, write.Mode == "create" ? write.Name ?? "" : "", null, scope?.OwnerId, scope?.LocationId),
            MyContacts.FindByNumber(hub.Mine, write.Phone));
        // A "note" write reopens as a note on its stored counterparty (empty id if none). Other
        // writes restore the stored name and note, falling back to the initial state's values when
        // they are null.
        state = write.Mode == "note"
            ? state with
            {
                NoteMode = true,
                Target = new SaveTarget(write.CounterpartyId ?? "", write.Label, null),
                Note = write.Note ?? "",
            }
            : state with
            {
                Name = write.Name ?? state.Name,
                Description = write.Note ?? state.Description,
            };
        // The server's error code decides how the form reopens; an unlisted code reopens it
        // unchanged.
        switch (row!.LastError)
        {
            case "already_exists":
                // Switches to adding a note on the existing card only when the rejected card can
                // be read; otherwise the state is left as it is.
                if (RejectedCard.Of(row) is { } card) state = SaveContactLogic.ToNote(state, new SaveTarget(card.Id, card.Name, card.Matches));
                break;
            case "not_found" or "counterparty_mismatch":
                // The counterparty is missing or doesn't match, so the form turns into creating a
                // new one.
                state = SaveContactLogic.ToCreate(state);
                break;
            case "forbidden" or "quick_clients_disabled":
                // The form falls back to personal contacts. On success the row is dismissed and no
                // dialog is shown; on failure the form opens with a NoAccess issue.
                var done = SaveMine(shell, hub, state);
                if (done != null) { await shell.Host.Actions.DismissAsync(row.Id); Finish(shell, done); return; }
                state = state with { Issue = new SaveIssue.NoAccess() };
                break;
            case "name_required":
                state = state with { NameError = true };
                break;
            case "note_required":
                state = state with { NoteError = true };
                break;
        }
        // Passing the row makes RunAsync dismiss it once a save succeeds.
        await RunAsync(shell, state, row);
    }

    private static async Task RunAsync(PhoneShell shell, SaveContactState state, PendingAction? resolves = null)
    {
        var hub = ContactsHub.Of(shell);
        var scope = hub.Scope;
        while (true)
        {
            // A new dialog is built each pass, and its State is read back even when it is
            // cancelled, so the user's edits carry into the next pass.
            var dialog = new SaveContactDialog(state);
            var saved = await GarvoraDialogs.ShowAsync(shell, dialog);
            state = dialog.State;
            // Closing without saving and without an action ends the flow; a row being resolved
            // stays in the queue.
            if (!saved && dialog.Action is null) return;
            switch (dialog.Action)
            {
                // AddNote is handled here only when the issue is AlreadyInBase; otherwise it goes
                // on to validation like an ordinary save.
                case SaveAction.AddNote when state.Issue is SaveIssue.AlreadyInBase issue:
                    state = SaveContactLogic.ToNote(state, issue.Target); continue;
                case SaveAction.AsNew:
                    state = SaveContactLogic.ToCreate(state); continue;
                case SaveAction.OnlyMine:
                {
                    var done = SaveMine(shell, hub, state);
                    if (done != null) { await Resolved(shell, resolves); Finish(shell, done); return; }
                    state = state with { NameError = true };
                    continue;
                }
            }
            // Validate returns a changed state when input is blocked and null when the input is
            // fine; a blocked state reopens the form.
            if (SaveContactLogic.Validate(state) is { } blocked) { state = blocked; continue; }
            if (state.EffectivePlace == SavePlace.Mine)
            {
                var done = SaveMine(shell, hub, state);
                if (done != null) { await Resolved(shell, resolves); Finish(shell, done); return; }
                // A personal save that produced nothing is shown to the user as a name error.
                state = state with { NameError = true };
                continue;
            }
            // Without a scope a business save is impossible, so the flow ends silently.
            if (scope is not { } sc) return;
            var attempt = SaveContactLogic.Attempt(state, PhoneApi.NewRequestId);
            var call = SaveContactLogic.Call(attempt);
            var body = PhoneApi.CallerSaveBody(
                sc.OwnerId, sc.LocationId, attempt.Phone.Trim(), call.Mode, call.Name, call.Note, call.CounterpartyId,
                attempt.RequestId ?? "");
            // The toast label is the target's name in note mode and the trimmed name otherwise.
            var label = attempt.NoteMode ? attempt.Target?.Name ?? "" : attempt.Name.Trim();
            if (await shell.Host.Actions.EnqueueCallerSaveAsync(body, label) == null)
            {
                // The queue didn't take it; the form stays open for one more try.
                state = attempt with { Saving = false, Issue = new SaveIssue.NotSaved() };
                continue;
            }
            // Success here only means the queue accepted the request.
            await Resolved(shell, resolves);
            Finish(shell, attempt.NoteMode ? new SaveDone.NoteAdded(label) : new SaveDone.ForBusiness(label));
            return;
        }
    }

    private static async Task Resolved(PhoneShell shell, PendingAction? row)
    {
        // Fresh saves pass no row, so nothing is dismissed.
        if (row != null) await shell.Host.Actions.DismissAsync(row.Id);
    }

    /// <summary>Saving into personal contacts.</summary>
    private static SaveDone? SaveMine(PhoneShell shell, ContactsHub hub, SaveContactState s)
    {
        // A null from MineContact or from hub.SaveMine makes this return null, and callers treat
        // that as a name problem.
        var mc = SaveContactLogic.MineContact(s, MyContacts.FindByNumber(hub.Mine, s.Phone));
        if (mc == null) return null;
        var saved = hub.SaveMine(mc);
        return saved == null ? null : new SaveDone.ForMe(saved.Name);
    }

    private static void Finish(PhoneShell shell, SaveDone done)
    {
        // Any result other than ForMe or NoteAdded uses the business-save text with done.Name.
        var text = done switch
        {
            SaveDone.ForMe f => PhoneStrings.SavedForMe(f.Name),
            SaveDone.NoteAdded n => PhoneStrings.NoteAdded(n.Name),
            _ => PhoneStrings.SavedForBusiness(done.Name),
        };
        GarvoraToasts.Show(shell, text);
    }

    /// <summary>The "save" entry for an external number. Returns null when the number is not an external one.</summary>
    public static MenuItem? MenuItem(PhoneShell shell, string? number, string? name, Api.PhoneCallerCard? card = null)
    {
        // Non-external numbers return null, so callers show no save entry.
        var phone = SaveContactLogic.ExternalNumber(number);
        if (phone is null) return null;
        // When the card already has a target, the label becomes "add note" rather than "save
        // contact".
        var added = SaveContactLogic.EntryTarget(card) != null;
        var item = new MenuItem { Header = added ? PhoneStrings.AddNote : PhoneStrings.SaveContact };
        item.TestId(PhoneUiElements.Id(PhoneUiElement.ContactsSaveContact));
        // The click handler starts the flow without awaiting it.
        item.Click += (_, _) => OpenAsync(shell, phone, name, card);
        return item;
    }

    public static Button? Button(PhoneShell shell, string? number, string? name, Api.PhoneCallerCard? card = null, Action? before = null)
    {
        var phone = SaveContactLogic.ExternalNumber(number);
        if (phone is null) return null;
        var added = SaveContactLogic.EntryTarget(card) != null;
        return Kit.TextButton(added ? PhoneStrings.AddNote : PhoneStrings.SaveContact, PhoneUiElements.Id(PhoneUiElement.ContactsSaveContact), () =>
        {
            before?.Invoke();
            OpenAsync(shell, phone, name, card);
        });
    }

    /// <summary>"Save" for the number being typed into the dialler.</summary>
    public static ContentControl DialEntry(PhoneShell shell, TextBox input)
    {
        var host = new ContentControl { HorizontalAlignment = HorizontalAlignment.Center };
        // Button returns null for text that isn't an external number, so the host empties and
        // refills as the user types.
        void refresh() => host.Content = Button(shell, input.Text, null);
        input.TextChanged += (_, _) => refresh();
        // The first call covers text already in the box before any change event fires.
        refresh();
        return host;
    }
}
