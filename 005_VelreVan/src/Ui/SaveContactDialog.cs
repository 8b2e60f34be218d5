/*
 * Builds one of two forms from a SaveContactState: contact fields (name, number, description and,
 * when allowed, a choice of where to save), or a single note field for an existing card, chosen by
 * NoteMode. Text typed into the boxes stays in the TextBoxes and is merged into a copy of the
 * state only when State is read, while picking a place updates _state at once. If the state
 * carries an issue, a card with its message and possibly a recovery button goes at the end of the
 * body. A recovery button records a SaveAction in Action before asking to close, so the caller
 * reads both State and Action afterwards.
 */
using VelreVan.Contacts;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Сохранение найденного номера и
/// короткая заметка на карточке. Форма собирает черновик и отдаёт
/// его намерению: доступ решим ядром, а ошибки — на этой же форме
/// </summary>
internal sealed class SaveContactDialog : GarvoraDialog
{
    /// <summary>
    /// All four boxes are created in both modes, but only the current mode's boxes are added to the
    /// body, and State reads text only from those.
    /// </summary>
    private readonly TextBox _name;
    private readonly TextBox _phone;
    private readonly TextBox _description;
    private readonly TextBox _note;
    /// <summary>
    /// Not readonly because the place radio's Checked handler replaces it with a copy.
    /// </summary>
    private SaveContactState _state;

    public SaveContactDialog(SaveContactState state)
    {
        // Length caps are 200 for name, 64 for number and 2000 for description and note; the last
        // two are multiline.
        _name = Field(200);
        _phone = Field(64);
        _description = Field(2000, true);
        _note = Field(2000, true);

        _state = state;
        Title = state.NoteMode ? PhoneStrings.AddNote : PhoneStrings.SaveContact;
        PrimaryText = PhoneStrings.Save;
        SecondaryText = PhoneStrings.Cancel;
        PrimaryTestId = "save_contact_save";
        SecondaryTestId = "save_contact_cancel";

        var body = new StackPanel { MaxWidth = 460 }.TestId(PhoneUiElements.Id(
            PhoneUiElement.ContactsSaveContact));
        if (state.NoteMode)
        {
            NoteFields(body, state);
        }
        else
        {
            ContactFields(body, state);
        }

        // Added after the fields, so the issue card sits at the bottom of the scrolled body.
        var issue = state.Issue;
        if (issue is not null)
        {
            body.Children.Add(IssueRow(issue));
        }

        // The body is capped at 460 wide; the scroll bar shows only when content grows past 560
        // high.
        Content = new ScrollViewer
        {
            MaxHeight = 560,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = body,
        };
    }

    /// <summary>
    /// Что осталось на форме: текущее состояние с введёнными полями
    /// </summary>
    public SaveContactState State => _state with
    {
        Name = _state.NoteMode ? _state.Name : _name.Text,
        Phone = _state.NoteMode ? _state.Phone : _phone.Text,
        Description = _state.NoteMode ? _state.Description : _description.Text,
        Note = _state.NoteMode ? _note.Text : _state.Note,
    };

    /// <summary>
    /// Stays null unless a recovery button closed the dialog; then it holds AddNote, AsNew or
    /// OnlyMine.
    /// </summary>
    public SaveAction? Action { get; private set; }

    private void ContactFields(StackPanel body, SaveContactState s)
    {
        // Prefilled from the state, so a form rebuilt from a returned State keeps what was typed.
        _name.Text = s.Name;
        _phone.Text = s.Phone;
        _description.Text = s.Description;
        body.Children.Add(Labeled(PhoneStrings.ContactName,
            _name.TestId("save_contact_name"), s.NameError ? PhoneStrings.NameRequired : null));
        body.Children.Add(Labeled(PhoneStrings.Number,
            _phone.TestId("save_contact_number"), null));
        body.Children.Add(Labeled(PhoneStrings.ContactDescription,
            _description.TestId("save_contact_description"), null,
            PhoneStrings.ContactDescriptionHint));
        // Without BusinessAllowed no place choice is shown and s.Place passes through unchanged.
        if (!s.BusinessAllowed)
        {
            return;
        }

        body.Children.Add(Kit.Label(PhoneStrings.SaveWhere, 12));
        // The shared GroupName makes the two radios exclusive; neither is checked if s.Place
        // matches neither value.
        body.Children.Add(Place(PhoneStrings.SaveToBusiness,
            PhoneStrings.SaveToBusinessHint, s.Place == SavePlace.Business,
            "save_contact_business", SavePlace.Business));
        body.Children.Add(Place(PhoneStrings.SaveToMine, PhoneStrings.SaveToMineHint,
            s.Place == SavePlace.Mine, "save_contact_mine", SavePlace.Mine));
    }

    private void NoteFields(StackPanel body, SaveContactState s)
    {
        // Target may be null; the texts then get an empty name.
        var name = s.Target?.Name ?? "";
        _note.Text = s.Note;
        body.Children.Add(Kit.Text(PhoneStrings.NoteFor(name), "Garvora.Text.Body"));
        // Comparing with true also covers a null Target.
        if (s.Target?.Several == true)
        {
            body.Children.Add(Kit.Caption(PhoneStrings.SeveralCardsNote(name), 4)
                .TestId("save_contact_several"));
        }
        body.Children.Add(Labeled(PhoneStrings.NoteText, _note.TestId("save_contact_note"),
            s.NoteError ? PhoneStrings.NoteRequired : null, PhoneStrings.NoteHint));
        // The colleagues caption is hidden while the note-required error is shown.
        if (!s.NoteError)
        {
            body.Children.Add(Kit.Caption(PhoneStrings.NoteColleaguesSee, 4));
        }
    }

    private RadioButton Place(string title, string hint, bool selected, string testId,
        SavePlace place)
    {
        var item = new StackPanel();
        item.Children.Add(Kit.Text(title, "Garvora.Text.Section"));
        item.Children.Add(Kit.Caption(hint));
        var radio = new RadioButton
        {
            Content = item,
            GroupName = "save-place",
            IsChecked = selected,
            // мишень места сохранения дотягивается целиком
            Margin = new Thickness(0, 6, 0, 0),
            MinHeight = 48,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // The instance returned by Kit.Radio is the one that gets the test id, automation name and
        // handler.
        radio = Kit.Radio(radio).TestId(testId);
        // имя для автоматизации задаётся явно заголовком
        AutomationProperties.SetName(radio, title);
        // Choosing a place stores it and clears Issue, so State read afterwards carries no issue.
        radio.Checked += (_, _) => _state = _state with { Place = place, Issue = null };
        return radio;
    }

    private Border IssueRow(SaveIssue issue)
    {
        var column = new StackPanel();
        // AlreadyInBase names the existing card; any other issue type, such as NotSaved, gets the
        // generic retry text.
        column.Children.Add(Kit.Text(issue switch
        {
            SaveIssue.AlreadyInBase k => PhoneStrings.AlreadyInBase(k.Target.Name),
            SaveIssue.NotInBase => PhoneStrings.NumberNotInBase,
            SaveIssue.QuickClientsOff => PhoneStrings.QuickClientsOff,
            SaveIssue.NoAccess => PhoneStrings.NoBaseAccess,
            _ => PhoneStrings.NotSavedRetry,
        }, "Garvora.Text.Body"));
        // AlreadyInBase leads to AddNote, NotInBase to AsNew, QuickClientsOff and NoAccess to
        // OnlyMine; other issues get no button.
        var recovery = issue switch
        {
            SaveIssue.AlreadyInBase => Kit.Button(PhoneStrings.AddNote, false,
                "save_contact_add_note", () => Close(SaveAction.AddNote)),
            SaveIssue.NotInBase => Kit.Button(PhoneStrings.SaveContact, false,
                "save_contact_as_new", () => Close(SaveAction.AsNew)),
            SaveIssue.QuickClientsOff or SaveIssue.NoAccess =>
                Kit.Button(PhoneStrings.SaveOnlyForMe, false, "save_contact_only_mine",
                    () => Close(SaveAction.OnlyMine)),
            _ => null,
        };
        if (recovery is not null)
        {
            recovery.Margin = new Thickness(0, 8, 0, 0);
            column.Children.Add(recovery);
        }

        // Runs from the constructor after PrimaryText was set to Save, so for NotSaved the primary
        // button reads Retry instead.
        if (issue is SaveIssue.NotSaved)
        {
            PrimaryText = PhoneStrings.Retry;
        }

        return Kit.Card(column, 12).TestId("save_contact_issue");
    }

    private void Close(SaveAction action)
    {
        // Set before RequestClose so Action is already filled in when the dialog closes.
        Action = action;
        RequestClose(false);
    }

    /// <summary>
    /// The hint is always the tooltip; below the box an error, shown in the danger colour, takes
    /// the place of the hint caption.
    /// </summary>
    private static StackPanel Labeled(string label, TextBox box, string? error,
        string? hint = null)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        wrap.Children.Add(Kit.Caption(label));
        AutomationProperties.SetName(box, label);
        if (hint is not null)
        {
            box.ToolTip = hint;
        }

        wrap.Children.Add(box);
        if (error is not null)
        {
            wrap.Children.Add(Kit.Colored(Kit.Caption(error), "Garvora.Brand.Danger.Brush"));
        }
        else if (hint is not null)
        {
            wrap.Children.Add(Kit.Caption(hint));
        }

        return wrap;
    }

    /// <summary>
    /// Multiline boxes accept Enter, wrap, start at 64 high instead of 32, and scroll vertically
    /// when needed.
    /// </summary>
    private static TextBox Field(int max, bool multiline = false) => new()
    {
        MaxLength = max,
        MinHeight = multiline ? 64 : 32,
        AcceptsReturn = multiline,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
    };
}
