using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelreVan.Calls;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// The caller-card zone of the incoming strip — what the hub knows about the caller: name source, kind, origin,
/// a note, the reason for the call and its chips, each hidden when there is nothing to show or no hub at all.
/// A familiarity line comes from the ring board, and while the call rings a line tells how long it has waited.
/// </summary>
internal sealed class IncomingCallerRows
{
    private readonly PhoneCallView _call;
    private readonly IncomingCallerHub _hub;
    private readonly TextBlock _title;
    private readonly string _signaling;
    private readonly TextBlock _reasonText;
    private readonly TextBlock _noteText;
    private readonly TextBlock _familiarText;
    private readonly TextBlock _waitText;
    private DispatcherTimer _tick;
    private readonly WrapPanel _chipRow = new();
    private readonly Action<string> _openChip;

    public TextBlock NameSource { get; }
    public TextBlock Kind { get; }
    public TextBlock Origin { get; }
    public FrameworkElement Note { get; }
    public FrameworkElement Reason { get; }
    public FrameworkElement Chips { get; }
    public FrameworkElement Familiar { get; }
    public FrameworkElement Wait { get; }
    public FrameworkElement CardLink { get; }

    public IncomingCallerRows(PhoneCallView call, IncomingCallerHub hub, TextBlock title, Action openCard,
        Action<string> openChip = null)
    {
        _openChip = openChip;
        _call = call;
        _hub = hub;
        _title = title;
        _signaling = call.NameResolved ? null : call.Name;
        NameSource = Muted(Kit.Caption(""));
        Kind = Kit.Caption("");
        Kind.TextTrimming = TextTrimming.CharacterEllipsis;
        Kind.TextWrapping = TextWrapping.NoWrap;
        Origin = Muted(Kit.Caption(""));
        _noteText = Kit.Caption("");
        _noteText.TextWrapping = TextWrapping.Wrap;
        _noteText.TextTrimming = TextTrimming.CharacterEllipsis;
        Note = Row("deviceEdit", _noteText, 2);
        // The note is capped at two lines of its measured line height.
        void sizeNote() => _noteText.MaxHeight = Math.Ceiling(_noteText.FontSize * 1.4 * 2);
        _noteText.Loaded += (_, _) => sizeNote();

        _reasonText = Kit.Text("", "Garvora.Text.Body");
        _reasonText.TextTrimming = TextTrimming.CharacterEllipsis;
        _reasonText.TextWrapping = TextWrapping.NoWrap;
        _reasonText.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        // Reason and chips take space only for an external caller with a hub behind them.
        var tappable = hub != null && IncomingCaller.External(call.Number);
        Reason = Tappable(_reasonText, openCard, tappable ? 22 : 0);
        Chips = Tappable(_chipRow, openCard, tappable ? 30 : 0);
        _familiarText = Muted(Kit.Caption(""));
        Familiar = _familiarText;
        _waitText = Kit.Caption("");
        Wait = Row("history", _waitText, 4);
        if (tappable && openCard != null)
        {
            var link = Kit.TextButton(PhoneStrings.CallerCard, null, openCard);
            link.HorizontalAlignment = HorizontalAlignment.Left;
            link.Margin = new Thickness(0, 2, 0, 0);
            CardLink = link;
        }
        Render();
    }

    /// <summary>
    /// Subscribes to the hub's card answers for an external caller (and asks for this call's card), and starts
    /// the once-a-second refresh of the familiarity and waiting lines; both stop with the window.
    /// </summary>
    public void Attach(Window window)
    {
        if (_hub != null && IncomingCaller.External(_call.Number))
        {
            _hub.CardArrived += CardChanged;
            window.Closed += (_, _) => _hub.CardArrived -= CardChanged;
            _hub.CardFor(_call.Number, _call.Id);
        }
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => RenderLive();
        _tick.Start();
        window.Closed += (_, _) => _tick?.Stop();
        RenderLive();
    }

    private void Render()
    {
        if (_hub == null)
        {
            Hide(NameSource, Kind, Note, Familiar);
            var pick = IncomingCaller.PickName(null, null, null, _signaling, _call.Number);
            Set(Origin, Origin, OriginWithoutHub(_call, pick.Source));
            return;
        }
        var lines = _hub.Lines(_call, _signaling);
        _title.Text = lines.Name.Shown;
        Set(NameSource, NameSource, lines.NameSource);
        Set(Kind, Kind, lines.Kind);
        Set(Origin, Origin, lines.Kind == null ? lines.Origin : null);
        Set(_noteText, Note, lines.Note);
        if (lines.Note != null)
        {
            AutomationProperties.SetName(Note, PhoneStrings.IncNote + ": " + lines.Note);
        }
        _reasonText.Text = lines.Reason ?? "";
        AutomationProperties.SetName(Reason, lines.Reason ?? "");
        _chipRow.Children.Clear();
        // A chip with a known kind, paired by position, opens the card at that kind.
        var marks = _hub.Peek(_call.Number)?.Chips;
        var kinds = IncomingCaller.ChipKinds(marks);
        for (var i = 0; i < lines.Chips.Count; i++)
        {
            var chip = Chip(lines.Chips[i]);
            var open = _openChip;
            if (open != null && i < kinds.Count && chip is Border clickable)
            {
                var kind = kinds[i];
                clickable.Cursor = Cursors.Hand;
                clickable.PreviewMouseLeftButtonDown += (_, e) => { e.Handled = true; open(kind); };
            }
            _chipRow.Children.Add(chip);
        }
        AutomationProperties.SetName(Chips, string.Join(", ", lines.Chips));
    }

    private void RenderLive()
    {
        var board = Ring.RingHub.Current;
        var block = board?.Board.BlockOf(_call.Id, _call.RingKey);
        var texts = CallsHub.Texts;
        var familiar = board == null ? null : IncomingCaller.Familiar(block, board.Board.MyExtensions, texts);
        Set(_familiarText, Familiar, familiar);
        string waiting;
        if (block?.StartedAt is { } started
            && DateTimeOffset.TryParse(started, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsedStarted))
        {
            waiting = IncomingCaller.Waiting(parsedStarted.ToUnixTimeMilliseconds(), board.Board.NowServer, texts);
        }
        else
        {
            waiting = IncomingCaller.Waiting(board?.RingingSince(_call.Id) ?? _call.StartedAt.ToUnixTimeMilliseconds(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), texts);
        }
        // The clock runs only while the call is ringing.
        Set(_waitText, Wait, _call.IsRinging ? waiting : null);
    }

    private void CardChanged(string number)
    {
        if (number == _call.Number)
        {
            Render();
        }
    }

    private static void Set(TextBlock text, FrameworkElement host, string value)
    {
        text.Text = value ?? "";
        host.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static string OriginWithoutHub(PhoneCallView call, string source)
    {
        var t = CallsHub.Texts;
        return CallerExtras.NumberOrigin(call.Number, call.LineNumber, source, locked: false, t,
            iso => CallerExtras.CountryName(iso, t.Language))?.Text;
    }

    private static void Hide(params FrameworkElement[] rows)
    {
        foreach (var row in rows)
        {
            row.Visibility = Visibility.Collapsed;
        }
    }

    private static TextBlock Muted(TextBlock t)
    {
        t.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        // One line, trimmed with an ellipsis.
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.TextWrapping = TextWrapping.NoWrap;
        return t;
    }

    private static FrameworkElement Row(string concept, TextBlock text, double top)
    {
        var row = new DockPanel { Margin = new Thickness(0, top, 0, 0) };
        var icon = new GarvoraIcon { Concept = concept, FontSize = 12, Margin = new Thickness(0, 2, 6, 0), VerticalAlignment = VerticalAlignment.Top };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);
        return row;
    }

    private static FrameworkElement Tappable(FrameworkElement content, Action open, double height)
    {
        var hit = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 4, 0, 0),
            Focusable = open != null,
            Cursor = open == null ? null : Cursors.Hand,
        };
        if (height > 0)
        {
            hit.Height = height;
        }
        else
        {
            hit.Visibility = Visibility.Collapsed;
        }
        if (open != null)
        {
            hit.Click += (_, _) => open();
        }
        return hit;
    }

    private static FrameworkElement Chip(string label)
    {
        var chip = Kit.Caption(label);
        // A pill, not a button.
        var pill = new Border { Child = chip, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
        pill.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return pill;
    }
}
