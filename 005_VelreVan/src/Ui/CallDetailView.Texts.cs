/*
 * Renders transcript and summary text, optionally as a searchable list of segments that become
 * clickable rows for seeking the player. TextBody registers timed transcript segments in _timed,
 * Segments rebuilds the rows on every query change, and SegmentRow records each row with its index
 * in the full list in _segRows. UpdateActive, called from UpdatePlayer, then highlights the row
 * under the player's position.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Strings;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

// Транскрипт и текст: поиск по диалогу, сегментный плеер.
public sealed partial class CallDetailView
{
    private void TextBody(StackPanel inner, PhoneCallText t, bool searchable)
    {
        // Only searchable text, which is the transcript, can become the timed list, so the summary
        // never drives seeking.
        if (searchable && TranscriptTimeline.Timed(t.SegmentList))
        {
            _timed = t.SegmentList;
        }
        // Text without segments is shown as its plain body, with no search box.
        if (t.SegmentList.Count == 0)
        {
            inner.Children.Add(Kit.Text(t.Body ?? "", "Garvora.Text.Body"));
            return;
        }
        var lines = new StackPanel();
        // The search box appears from SearchMinSegments segments upward. With 7 segments there is
        // no box, and with 8 there is one.
        if (searchable && t.SegmentList.Count >= SearchMinSegments)
        {
            var search = new TextBox { Text = _query, Margin = new(0, 4, 0, 4), MinHeight = 32 };
            search.TestId("transcript_search");
            AutomationProperties.SetName(search, PhoneStrings.TrSearch);
            search.ToolTip = PhoneStrings.TrSearch;
            search.TextChanged += (_, _) =>
            {
                // _query lives in a field, so after a full re-render the box comes back with the
                // same text. Each keystroke rebuilds only this list.
                _query = search.Text;
                Segments(lines, t, _query);
            };
            inner.Children.Add(Kit.Caption(PhoneStrings.TrSearch));
            inner.Children.Add(search);
        }
        inner.Children.Add(lines);
        // Non-searchable text is always rendered unfiltered.
        Segments(lines, t, searchable ? _query : "");
    }

    private void Segments(StackPanel lines, PhoneCallText t, string query)
    {
        lines.Children.Clear();
        // A reference comparison limits timing to the exact list TextBody registered. The old rows
        // are about to be replaced, so the row registry and active index are reset.
        var timed = ReferenceEquals(_timed, t.SegmentList);
        if (timed)
        {
            _segRows.Clear();
            _activeSeg = -1;
        }
        var matching = TranscriptLogic.Matching(t.SegmentList, query);
        // With no matches a caption is shown, and the loop below adds nothing.
        if (matching.Count == 0)
        {
            lines.Children.Add(Kit.Caption(PhoneStrings.TrNoMatches));
        }
        var texts = CallsHub.Texts;
        var hit = new SolidColorBrush(Color.FromArgb(102, 245, 158, 11));
        hit.Freeze();
        // Maps each segment object to its position in the full list, so rows keep their original
        // indices under a filter. If a query matches segments 2 and 5, the rows carry 2 and 5,
        // which UpdateActive compares with the index from ActiveIndex. TryAdd keeps the first
        // position if the same object appears twice.
        var index = new Dictionary<PhoneTextSegment, int>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < t.SegmentList.Count; i++)
        {
            index.TryAdd(t.SegmentList[i], i);
        }
        foreach (var seg in matching)
        {
            var tb = Kit.Text("", "Garvora.Text.Body", 2);
            if (timed)
            {
                var clock = new Run(TranscriptTimeline.Clock(seg.Start) + "  ");
                clock.SetResourceReference(TextElement.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
                tb.Inlines.Add(clock);
            }
            if (seg.Speaker is { } speaker)
            {
                tb.Inlines.Add(new Run(texts.Speaker(speaker) + ": ") { FontWeight = FontWeights.SemiBold });
            }
            var pos = 0;
            // Each hit adds the plain text before it and then the highlighted hit. pos moves past
            // the hit, so the run after the loop holds the remaining tail.
            foreach (var (start, length) in TranscriptLogic.Hits(seg.Text, query))
            {
                tb.Inlines.Add(new Run(seg.Text.Substring(pos, start - pos)));
                tb.Inlines.Add(new Run(seg.Text.Substring(start, length)) { Background = hit });
                pos = start + length;
            }
            tb.Inlines.Add(new Run(seg.Text.Substring(pos)));
            // Rows are clickable only while there is playable audio. Otherwise the plain text
            // block is added.
            if (timed && _playUrl is not null && !_playError)
            {
                lines.Children.Add(SegmentRow(tb, seg, index.GetValueOrDefault(seg)));
            }
            else
            {
                lines.Children.Add(tb);
            }
        }
        if (timed)
        {
            UpdateActive();
        }
    }

    private Button SegmentRow(TextBlock tb, PhoneTextSegment seg, int i)
    {
        // A click plays from the segment's seek position in milliseconds.
        var row = Kit.Button("", false, "transcript_segment", () => PlayFrom(TranscriptTimeline.SeekMs(seg)));
        row.Content = tb;
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.HorizontalContentAlignment = HorizontalAlignment.Left;
        row.Padding = new Thickness(6, 2, 6, 2);
        row.Margin = new Thickness(0, 1, 0, 1);
        row.BorderThickness = new Thickness(1);
        Mark(row, false);
        AutomationProperties.SetName(row, TranscriptTimeline.Clock(seg.Start) + " " + seg.Text);
        AutomationProperties.SetHelpText(row, PhoneStrings.TrSeekHint);
        row.ToolTip = PhoneStrings.TrSeekHint;
        _segRows.Add((row, i));
        return row;
    }

    /// <summary>
    /// The test id follows the highlight, so tests can find the active row.
    /// </summary>
    private static void Mark(Button b, bool on)
    {
        b.TestId(on ? "transcript_segment_active" : "transcript_segment");
        if (on)
        {
            b.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            b.SetResourceReference(Control.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
            return;
        }
        b.Background = Brushes.Transparent;
        b.BorderBrush = Brushes.Transparent;
    }

    /// <summary>
    /// No row is active until playback has started or the position has moved past zero. Rows are
    /// re-marked only when the index changes, so the 250 ms ticks inside one segment cost nothing.
    /// </summary>
    private void UpdateActive()
    {
        var active = -1;
        if (_timed is { } timed && _player is not null)
        {
            if (_playing || _player.Position > TimeSpan.Zero)
            {
                active = TranscriptTimeline.ActiveIndex(timed, _player.Position.TotalSeconds);
            }
        }
        if (active == _activeSeg)
        {
            return;
        }
        _activeSeg = active;
        foreach (var (button, index) in _segRows)
        {
            Mark(button, index == active);
        }
    }

    /// <summary>
    /// The position is set at once and also deferred to MediaOpened if the media is not open yet.
    /// Unlike TogglePlay, a click while already playing only seeks and never pauses.
    /// </summary>
    private void PlayFrom(long ms)
    {
        EnsurePlayer();
        if (_player is null)
        {
            return;
        }
        _player.Position = TimeSpan.FromMilliseconds(ms);
        _pendingSeek = _opened ? null : ms;
        if (!_playing)
        {
            _playError = false;
            _player.Play();
            _playing = true;
            _playTick.Start();
        }
        UpdatePlayer();
    }
}
