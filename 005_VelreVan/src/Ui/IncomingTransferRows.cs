using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using VelreVan.Calls;

namespace VelreVan.Ui;

/// <summary>The two rows of a call someone transferred to us: who moved it and the note they wrote. The
/// wording is rechecked once a second.</summary>
internal sealed class IncomingTransferRows
{
    private readonly PhoneCallView _call;
    private readonly IncomingCallerHub _hub;
    private readonly TextBlock _byText;
    private readonly TextBlock _noteText;
    private readonly bool _reserved;
    private DispatcherTimer _tick;

    public FrameworkElement By { get; }
    public FrameworkElement Note { get; }

    public IncomingTransferRows(PhoneCallView call, IncomingCallerHub hub)
    {
        _call = call;
        _hub = hub;
        _byText = Kit.Caption("");
        _byText.TextTrimming = TextTrimming.CharacterEllipsis;
        _byText.TextWrapping = TextWrapping.NoWrap;
        By = _byText;
        _byText.Margin = new Thickness(0, 6, 0, 0);

        _noteText = Kit.Caption("");
        _noteText.FontStyle = FontStyles.Italic;
        _noteText.TextWrapping = TextWrapping.Wrap;
        _noteText.TextTrimming = TextTrimming.CharacterEllipsis;
        _noteText.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        var noteBox = new Border { Child = _noteText, Margin = new Thickness(0, 2, 0, 0) };
        _noteText.Loaded += (_, _) =>
        {
            var max = Math.Ceiling(_noteText.FontSize * 1.4 * 2);
            _noteText.MaxHeight = max;
            if (_reserved)
            {
                noteBox.Height = max;
            }
        };
        Note = noteBox;

        _reserved = call.XferBy != null && !Mine(call.XferBy);
        Render();
    }

    /// <summary>Starts the once-a-second recheck and stops it with the window.</summary>
    public void Attach(Window window)
    {
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => Render();
        _tick.Start();
        window.Closed += (_, _) => _tick?.Stop();
    }

    private static bool Mine(string ext)
        => Ring.RingHub.Current?.Board.MyExtensions.Contains(ext) == true;

    private void Render()
    {
        var board = Ring.RingHub.Current?.Board;
        var by = _call.XferBy ?? board?.TransferredByOf(_call.Id, _call.RingKey);
        if (by != null && Mine(by))
        {
            by = null;
        }
        var (texts, language) = _hub is null ? (CallsHub.Texts, null) : _hub.Words();
        var byLine = by == null ? null : IncomingCaller.TransferredBy(by, board?.NameOf(by), texts);
        _byText.Text = byLine ?? "";
        By.Visibility = byLine == null ? Visibility.Collapsed : Visibility.Visible;

        var note = by == null ? null : IncomingCaller.TransferNote(board?.TransferNoteOf(_call.Id, _call.RingKey), texts, language);
        _noteText.Text = note ?? "";
        AutomationProperties.SetName(Note, note ?? "");
        Note.Visibility = note != null || _reserved ? Visibility.Visible : Visibility.Collapsed;
    }
}
