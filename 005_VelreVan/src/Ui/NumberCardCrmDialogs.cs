/*
 * Runs the CRM link and create flows for a number card as dialog sequences over a NumberCardModel,
 * which holds the state and does the sends while this code only builds and shows dialogs. Linking
 * opens a search dialog that re-renders from the model's Changed events until a hit is picked. It
 * then asks for confirmation before ConfirmLinkAsync, and declining at either step calls CloseCrm.
 * Creating loops while the model still holds a create draft, reopening the form with any failure
 * note after each save. Both flows return without CloseCrm when the model's send throws
 * OperationCanceledException.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.NumberCard;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>The CRM link and create flow: search and confirm a pick, and the create dialog shown again with its failure note
/// until it saves or is cancelled. Sends live in the model; this owns UI only.</summary>
internal static class NumberCardCrmDialogs
{
    /// <summary>
    /// Turns the model's CRM outcome note into display text. It returns null when there is no note.
    /// Otherwise it looks up the outcome's string key in the table, filling the "name" placeholder
    /// from CrmNoteName for outcomes that CrmOutcomes.HasName marks; CrmNoteName is taken as
    /// present for those.
    /// </summary>
    public static string? NoteText(NumberCardState s)
    {
        if (s.CrmNote is not { } k) return null;
        return CrmOutcomes.HasName(k)
            ? PhoneStrings.Table.Format(CrmOutcomes.Key(k), ("name", s.CrmNoteName!))
            : PhoneStrings.Table.Get(CrmOutcomes.Key(k));
    }

    public static async Task LinkAsync(FrameworkElement anchor, NumberCardModel model)
    {
        // Render shows nothing while State.CrmLink is null, so the model's link state is opened
        // before the dialog is built and its first Render runs.
        model.OpenLink();
        var search = new LinkSearchDialog(model);
        await GarvoraDialogs.ShowAsync(anchor, search);
        // Unsubscribes from model.Changed once the dialog has closed, so later state changes no
        // longer queue renders on it.
        search.Detach();
        var picked = search.Picked;
        // Picked stays null when the dialog closes through its Cancel button or any way other than
        // clicking a hit, and the CRM state is then closed.
        if (picked is null)
        {
            model.CloseCrm();
            return;
        }
        model.PickLink(picked);
        var confirm = new NumberCardDialog
        {
            Title = PhoneStrings.WorkCrmLinkTitle,
            Content = Kit.Text(PhoneStrings.WorkCrmLinkConfirm(model.Number, picked.Name), "Garvora.Text.Body"),
            PrimaryText = PhoneStrings.WorkCrmLinkDo,
            SecondaryText = PhoneStrings.Cancel,
            ShowSecondary = true,
            PrimaryTestId = "number_card_crm_confirm_yes",
            SecondaryTestId = "number_card_crm_confirm_no",
        }.TestId("number_card_crm_confirm");
        // Declining the confirmation closes the CRM state without any send.
        if (!await GarvoraDialogs.ShowAsync(anchor, confirm))
        {
            model.CloseCrm();
            return;
        }
        // A cancelled send returns with the state as the model left it. After a completed send,
        // the CRM state is closed only if the link state is still present.
        try { await model.ConfirmLinkAsync(); }
        catch (OperationCanceledException) { return; }
        if (model.State.CrmLink is not null) model.CloseCrm();
    }

    public static async Task CreateAsync(FrameworkElement anchor, NumberCardModel model, string prefill)
    {
        model.OpenCreate(prefill);
        // The form is shown again each time SaveCreateAsync leaves a draft in the model; the loop
        // ends once no create draft remains.
        while (model.State.CrmCreate is { } draft)
        {
            // The kinds flag decides whether kind and role pickers appear. The note text is passed
            // only when NoteText produced one and the note is a failure outcome, so other notes
            // never reach the form's top.
            var dialog = new CreateDialog(model.Number, draft, model.State.Card?.Crm?.Kinds == true,
                NoteText(model.State) is { } note && CrmOutcomes.IsFailure(model.State.CrmNote!.Value) ? note : null);
            if (!await GarvoraDialogs.ShowAsync(anchor, dialog))
            {
                model.CloseCrm();
                return;
            }
            var edited = dialog.Draft;
            // Copying the original RequestId into the edited draft before record equality means
            // EditCreate runs only when a form field changed.
            if (edited with { RequestId = draft.RequestId } != draft)
                model.EditCreate(_ => edited);
            try { await model.SaveCreateAsync(); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Search box, role filter and the hit list; picking a hit closes the dialog with it.</summary>
    private sealed class LinkSearchDialog : NumberCardDialog
    {
        private readonly NumberCardModel _model;
        /// <summary>
        /// The last rendered (Loading, Failed, Items, Total) tuple, boxed, so Render can skip
        /// rebuilding when nothing it shows has changed.
        /// </summary>
        private object? _shown;
        private readonly StackPanel _results = new();
        private readonly TextBox _q = new() { MinHeight = 32, MaxLength = 100 };

        public LinkSearchDialog(NumberCardModel model)
        {
            _model = model;
            Title = PhoneStrings.WorkCrmLinkTitle;
            PrimaryText = PhoneStrings.Cancel;
            ShowSecondary = false;
            PrimaryTestId = "number_card_crm_search_close";
            this.TestId("number_card_crm_search");

            var body = new StackPanel { MaxWidth = 480 };
            body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmSearchHint, 0));
            _q.TestId("number_card_crm_q");
            AutomationProperties.SetName(_q, PhoneStrings.WorkCrmSearchHint);
            // Each keystroke passes the full text to LinkQuery; results come back through the
            // model's Changed event.
            _q.TextChanged += (_, _) => _model.LinkQuery(_q.Text);
            body.Children.Add(_q);
            (string? Role, string Label, string Id)[] roles =
            [
                (null, PhoneStrings.WorkCrmFilterAll, "number_card_crm_role_all"),
                ("customer", PhoneStrings.WorkCrmRoleCustomer, "number_card_crm_role_customer"),
                ("supplier", PhoneStrings.WorkCrmRoleSupplier, "number_card_crm_role_supplier"),
            ];
            // Starts with the first entry, whose role is null, selected; picking a segment passes
            // its role to LinkRole.
            var filter = Kit.Segmented(roles, roles[0], r => r.Label, r => _model.LinkRole(r.Role), "nc-crm-role");
            // Test ids are set by index, so this relies on Segmented adding one child per role in
            // array order.
            for (var i = 0; i < roles.Length; i++) filter.Children[i].TestId(roles[i].Id);
            body.Children.Add(filter);
            body.Children.Add(new ScrollViewer { MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _results, Margin = new Thickness(0, 6, 0, 0) });

            Content = body;
            // Subscribed in the constructor; LinkAsync calls Detach after the dialog closes to
            // remove it.
            _model.Changed += OnState;
            Render();
        }

        public PhoneCrmHit? Picked { get; private set; }

        public void Detach() => _model.Changed -= OnState;

        /// <summary>
        /// Render is queued through the dispatcher rather than run inline, so the list is rebuilt
        /// on the dialog's thread whichever thread raised the event.
        /// </summary>
        private void OnState(NumberCardState _) => Dispatcher.BeginInvoke(new Action(Render));

        private void Render()
        {
            var s = _model.State.CrmLink;
            if (s is null) return;
            var shown = (s.Loading, s.Failed, s.Items, s.Total);
            // Equal tuples mean the visible list would be identical, so the rebuild and its focus
            // handling are skipped.
            if (object.Equals(shown, _shown)) return;
            _shown = shown;
            FocusKeeper.Rebuild(_results, () =>
            {
                _results.Children.Clear();
                // The spinner shows only while loading with no hits yet, so a reload keeps the old
                // hits visible. Hits are appended after whichever caption was chosen, so a failed
                // search that still has hits shows both.
                if (s.Loading && s.List.Count == 0)
                    _results.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 8) });
                else if (s.Failed)
                    _results.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.WorkCrmSearchFailed, 0), "Garvora.Brand.Danger.Brush"));
                else if (s.List.Count == 0)
                    _results.Children.Add(Kit.Caption(PhoneStrings.WorkCrmNothingFound, 0).TestId("number_card_crm_empty"));
                foreach (var hit in s.List) _results.Children.Add(Hit(hit));
                // Adds a "more" caption when the server total exceeds the hits listed, for example
                // 20 shown of 57.
                if (s.Total > s.List.Count && s.List.Count > 0)
                    _results.Children.Add(Kit.Caption(PhoneStrings.WorkCrmMore(s.List.Count, s.Total), 6));
            });
        }

        private UIElement Hit(PhoneCrmHit hit)
        {
            var body = new StackPanel();
            body.Children.Add(Kit.Text(hit.Name, "Garvora.Text.Section"));
            var facts = new List<string>
            {
                hit.Kind == "company" ? PhoneStrings.WorkCrmKindCompany : PhoneStrings.WorkCrmKindPerson,
                PhoneStrings.Table.Get(CrmRoles.Key(CrmRoles.Choice(hit.RoleList))),
            };
            if (hit.Linked) facts.Add(PhoneStrings.WorkCrmHasNumber);
            body.Children.Add(Kit.Caption(string.Join(" · ", facts), 0));
            // Clicking a hit records it in Picked and closes the dialog with true, which ends
            // LinkAsync's wait on the search.
            var button = CallsView.Clickable(body, "number_card_crm_hit", hit.Name, () =>
            {
                Picked = hit;
                RequestClose(true);
            });
            button.Padding = new Thickness(6);
            return button;
        }
    }

    /// <summary>A small form, "Create" and "Cancel". A failure note rides at the top of the body. Required-field
    /// checks live in <c>CrmCreateDraft.CanSave</c>.</summary>
    private sealed class CreateDialog : NumberCardDialog
    {
        private readonly TextBox _name;
        private readonly TextBox _note;
        private CrmCreateDraft _draft;

        public CreateDialog(string number, CrmCreateDraft draft, bool kinds, string? error)
        {
            _draft = draft;
            Title = PhoneStrings.WorkCrmCreateTitle;
            PrimaryText = PhoneStrings.WorkCrmCreateDo;
            SecondaryText = PhoneStrings.Cancel;
            ShowSecondary = true;
            // A click outside the form does not dismiss it, keeping typed input.
            CloseOnBackdrop = false;
            PrimaryTestId = "number_card_crm_create_do";
            SecondaryTestId = "number_card_crm_create_cancel";
            this.TestId("number_card_crm_form");

            var body = new StackPanel { MaxWidth = 480 };
            if (error is not null) body.Children.Add(Kit.Colored(Kit.Text(error, "Garvora.Text.Body"), "Garvora.Brand.Danger.Brush").TestId("number_card_crm_form_error"));
            body.Children.Add(Kit.Caption(number, 4));
            body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmName, 8));
            _name = new TextBox { Text = draft.Name, MinHeight = 32, MaxLength = 220 }.TestId("number_card_crm_name");
            AutomationProperties.SetName(_name, PhoneStrings.WorkCrmName);
            // Each edit replaces _draft through a with-expression and recomputes whether Create is
            // enabled.
            _name.TextChanged += (_, _) => Update(_draft with { Name = _name.Text });
            body.Children.Add(_name);
            if (kinds)
            {
                body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmKind, 8));
                // Segments are false (person) then true (company), which the test ids on children
                // 0 and 1 follow.
                var kind = Kit.Segmented([false, true], draft.Company,
                    c => c ? PhoneStrings.WorkCrmKindCompany : PhoneStrings.WorkCrmKindPerson, c => Update(_draft with { Company = c }),
                    "nc-crm-kind");
                kind.Children[0].TestId("number_card_crm_kind_person");
                kind.Children[1].TestId("number_card_crm_kind_company");
                body.Children.Add(kind);
                body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmRole, 8));
                var roles = Enum.GetValues<CrmRoleChoice>();
                var role = Kit.Segmented(roles, draft.Role, r => PhoneStrings.Table.Get(CrmRoles.Key(r)), r => Update(_draft with { Role = r }),
                    "nc-crm-new-role");
                // Ids come from the enum member names lowercased, so a member named Supplier would
                // get "number_card_crm_role_supplier".
                for (var i = 0; i < roles.Length; i++) role.Children[i].TestId("number_card_crm_role_" + roles[i].ToString().ToLowerInvariant());
                body.Children.Add(role);
            }
            else body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmClientOnly, 8).TestId("number_card_crm_client_only"));

            body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmNote, 8));
            _note = new TextBox { Text = draft.Note, MinHeight = 64, MaxLength = 2200, AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }.TestId("number_card_crm_note_field");
            AutomationProperties.SetName(_note, PhoneStrings.WorkCrmNote);
            _note.TextChanged += (_, _) => Update(_draft with { Note = _note.Text });
            body.Children.Add(_note);

            Content = new ScrollViewer { Content = body, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Running Update on the initial draft sets Create's enabled state before any typing.
            Update(draft);
        }

        public CrmCreateDraft Draft => _draft;

        /// <summary>
        /// Draft is read by CreateAsync after the dialog closes, so it always carries the latest
        /// edits.
        /// </summary>
        private void Update(CrmCreateDraft d)
        {
            _draft = d;
            IsPrimaryEnabled = d.CanSave;
        }
    }
}
