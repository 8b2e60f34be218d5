/*
 * Builds a labelled password input from a PasswordBox and a plain TextBox stacked in Root, with
 * only one visible at a time, and a show/hide button and a paste button below them. The _visible
 * flag decides which box holds the live text. Toggle moves the text between the boxes, and
 * Present, Take and PasteAsync all read or write through that flag. A change in either box calls
 * the caller's changed callback. Take hands the text out as a PbxSecret and then leaves the field
 * empty and hidden.
 */
namespace VelreVan.Ui.PbxManage;

using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using Garvora.UI.Controls;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

/// <summary>A trunk's password box and its eye. The eye swaps the hidden box for a readable one,
/// moving the text across and clearing the box it left; Undo is off on the readable box.
/// Paste reads the clipboard, trims it and puts it into whichever box is showing.</summary>
internal sealed class PmPasswordField
{
    readonly PasswordBox _box;
    readonly TextBox _shown;
    readonly Button _eye, _paste;
    bool _visible;

    public PmPasswordField(string testId, Action changed)
    {
        Root = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        Root.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldPassword")));

        _box = new PasswordBox { MinHeight = 32, MaxLength = 128, Margin = new Thickness(0, 4, 0, 0) }.TestId(testId);
        AutomationProperties.SetName(_box, SsText.T("pmFieldPassword"));
        _shown = new TextBox { MinHeight = 32, MaxLength = 128, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed }
            .TestId(testId + "_shown");
        AutomationProperties.SetName(_shown, SsText.T("pmFieldPassword"));
        _shown.IsUndoEnabled = false;

        _box.PasswordChanged += (_, _) => changed();
        _shown.TextChanged += (_, _) => changed();

        Root.Children.Add(_box);
        Root.Children.Add(_shown);

        var row = new WrapPanel();
        _eye = Kit.TextButton(SsText.T("pmPwdShow"), testId + "_eye", Toggle);
        _paste = Kit.TextButton(SsText.T("pmPaste"), testId + "_paste", () => PasteAsync());
        row.Children.Add(_eye);
        row.Children.Add(_paste);
        Root.Children.Add(row);
    }

    public StackPanel Root { get; }

    /// <summary>
    /// When Text is null the nullable length compares as false, so an empty or null readable box
    /// counts as absent.
    /// </summary>
    public bool Present => (_visible ? _shown.Text?.Length : _box.Password.Length) > 0;

    /// <summary>The password typed into the active box, and BOTH boxes wiped.</summary>
    public PbxSecret? Take()
    {
        // The text is read before Wipe because Wipe clears both boxes, and empty text yields null
        // rather than an empty secret.
        var text = _visible ? _shown.Text ?? "" : _box.Password;
        Wipe();
        return text.Length > 0 ? new PbxSecret(text) : null;
    }

    public void Wipe()
    {
        _box.Clear();
        _shown.Clear();
        // Toggle then copies the now empty TextBox back into the PasswordBox, so the field always
        // ends hidden and blank.
        if (_visible) Toggle();
    }

    public void SetEnabled(bool on)
    {
        _box.IsEnabled = _shown.IsEnabled = _eye.IsEnabled = _paste.IsEnabled = on;
    }

    public void SetError(bool error)
    {
        PmKit.Mark(_box, error);
        PmKit.Mark(_shown, error);
    }

    void Toggle()
    {
        _visible = !_visible;
        if (_visible)
        {
            // Copying before clearing keeps the text in exactly one box, and reversing the two
            // lines in either branch would lose it.
            _shown.Text = _box.Password;
            _box.Clear();
        }
        else
        {
            _box.Password = _shown.Text ?? "";
            _shown.Clear();
        }
        _box.Visibility = _visible ? Visibility.Collapsed : Visibility.Visible;
        _shown.Visibility = _visible ? Visibility.Visible : Visibility.Collapsed;
        _eye.Content = SsText.T(_visible ? "pmPwdHide" : "pmPwdShow");
    }

    async Task PasteAsync()
    {
        var text = await PmSecureScreen.PasteTextAsync(Root);
        // A null result leaves the current text untouched; otherwise the trimmed text replaces it,
        // which calls changed through that box's change event.
        if (text is null) return;
        text = text.Trim();
        if (_visible) _shown.Text = text; else _box.Password = text;
    }
}
