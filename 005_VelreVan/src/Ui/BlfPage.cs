using System.Windows;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.LocalSip;
using VelreVan.Ui.Ring;
using VelreVan.Ui.Settings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Local;

namespace VelreVan.Ui;

/// <summary>The mobile BLF page: the shared <see cref="BlfView"/> over the directory's lamps; a row
/// dials through <see cref="Dial"/>.</summary>
public sealed class BlfPage : PhonePage
{
    /// <summary>
    /// A null directory list becomes an empty one, so the board starts empty instead of throwing.
    /// Store.Any() is read once here and not re-checked later.
    /// </summary>
    public BlfPage(PhoneShell shell) : base(shell, PhoneScreen.Blf,
        $"{PhoneUiElements.Id(PhoneUiElement.BlfBoard)}-page")
        => Body.Children.Add(new BlfView(shell.Host,
            () => LampBoard.FromDirectory(
                Ring.RingHub.Of(shell).DirectoryView().Item1?.Items ?? [], "", false),
            shell.Host.Local.Store.Any(), p => shell.Pages.Push(p),
            (n, l) => Dial(shell, this, n, l)));

    /// <summary>Dial a <see cref="BlfView"/> row: a peer number through the peer hub, a local line's number
    /// on that line, else the shell's own dial.</summary>
    public static void Dial(PhoneShell shell, FrameworkElement at, string number, string? line)
    {
        if (PhoneEngine.IsPeer(number))
        {
            // Strips the prefix, so "p2p:abc" calls "abc". A null result shows the toast and keeps
            // the current screen.
            if (shell.Host.Peer.Call(number["p2p:".Length..]) is null)
            {
                GarvoraToasts.Show(at, PhoneStrings.PpUnreachable);
                return;
            }
            shell.ShowCalls();
            return;
        }
        if (line is not null && LocalLine.IsLocalId(line))
        {
            // With no engine, the null-conditional yields null and the same toast as a failed dial
            // is shown.
            if (shell.Host.Engine?.Dial(number, null, null, null, line) is null)
            {
                GarvoraToasts.Show(at, PhoneStrings.SaHomeNoLines);
                return;
            }
            shell.ShowCalls();
            return;
        }
        // Any non-local line, or none, falls back to the shell's dial, which gets no line.
        shell.Dial(number, null, null, null);
    }

    /// <summary>
    /// The body is filled once in the constructor, so there is nothing to redraw here.
    /// </summary>
    protected override void Render()
    {
    }
}

/// <summary>Add or edit a desk spot: its line, number and name; saving a changed spot removes its old key first.</summary>
public sealed class LampEditPage : PhonePage
{
    private readonly LampRow? _row;
    private readonly TextBox _target;
    private readonly TextBox _name;
    private readonly ComboBox _line;
    private readonly TextBlock _error;

    protected override string? PageTitle => _row is null ? PhoneStrings.SaLampAdd : PhoneStrings.SaActEdit;

    public LampEditPage(PhoneHost host, LampRow? row) : base(host, PhoneScreen.Blf, $"{PhoneUiElements.Id(PhoneUiElement.BlfEdit)}-page")
    {
        _row = row;
        // 60 matches the limit shown in the caption and in the save error.
        _target = new TextBox { Text = row?.Target ?? "", FontSize = 16, MinHeight = 36, MaxLength = 60, AcceptsReturn = false }.TestId("blf_edit_target");
        // A spot without a name of its own carries its target as name, so its name box starts empty.
        _name = new TextBox { Text = row?.Name == row?.Target ? "" : row?.Name ?? "", FontSize = 16, MinHeight = 36, MaxLength = LampRow.NameLimit }.TestId("blf_edit_name");
        _line = new ComboBox { MinHeight = 36 }.TestId("blf_edit_line");
        _error = new TextBlock { FontSize = 12, Visibility = System.Windows.Visibility.Collapsed }.TestId("blf_edit_save_info");
        Render();
    }

    protected override void Render()
    {
        // Render can run more than once, so the body and the combo items are cleared first to
        // avoid duplicates.
        Body.Children.Clear();
        var lines = Host.Local.Store.List();
        _line.Items.Clear();
        foreach (var l in lines)
        {
            _line.Items.Add(new ComboBoxItem { Content = l.Title, Tag = l.Id });
        }
        // FindIndex gives -1 for a new spot or an unknown line. Max turns that into 0, so the
        // first line is preselected.
        _line.SelectedIndex = Math.Max(0, lines.ToList().FindIndex(l => l.Id == _row?.LineId));
        Body.Children.Add(Kit.Label(PhoneStrings.SaLampLine, 0));
        Body.Children.Add(_line.TestId("blf_edit_line"));
        Body.Children.Add(Kit.Label(PhoneStrings.SaLampTarget, 12));
        Body.Children.Add(_target.TestId("blf_edit_target"));
        Body.Children.Add(Kit.Label(PhoneStrings.SaLampName, 12));
        Body.Children.Add(_name.TestId("blf_edit_name"));
        Body.Children.Add(Kit.Caption(PhoneStrings.SaLampLimit(60), 8));
        Body.Children.Add(_error);
        Body.Children.Add(Kit.Button(PhoneStrings.Save, true, "blf_edit_save", Save).With(b => b.Margin = new(0, 12, 0, 0)));
    }

    private void Save()
    {
        // Without a selected line, nothing is saved and the page stays open.
        if (_line.SelectedItem is not ComboBoxItem { Tag: string lineId })
        {
            return;
        }
        // Move a spot between lines: remove the old key before putting the new one.
        if (_row is { Source: LampSource.Local } row && (row.LineId != lineId || row.Target != _target.Text.Trim()))
        {
            Host.Local.RemoveLamp(row.LineId, row.Target);
        }
        // The target is trimmed the same way as in the comparison above, so a spot whose only
        // change is whitespace keeps its key. A refused put shows the error and keeps the page
        // open.
        if (!Host.Local.PutLamp(new LocalLamp(lineId, _target.Text.Trim(), _name.Text.Trim())))
        {
            _error.Text = PhoneStrings.SaLampLimit(60) + " · " + PhoneStrings.SaLampTarget;
            _error.Visibility = System.Windows.Visibility.Visible;
            return;
        }
        Stack?.Pop(this);
    }
}
