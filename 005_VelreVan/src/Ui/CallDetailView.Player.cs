/*
 * Plays the call recording with a WPF MediaPlayer and keeps the play button, position text, seek
 * slider, pinned strip and active transcript segment in step. Player builds the controls on each
 * render, EnsurePlayer lazily opens _playUrl, TogglePlay starts and pauses playback, and _playTick
 * calls UpdatePlayer while playing so the position is pushed into every control. On a media
 * failure the player is dropped, the audio URL is refreshed once through the model, and playback
 * resumes at the old position. If that does not succeed, _playError is set and Render shows a
 * retry row.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Strings;
using Garvora.UI.Controls;
using MediaPlayer = System.Windows.Media.MediaPlayer;

namespace VelreVan.Ui;

// Воспроизведение записи: плеер, прогресс, закреплённая полоска плеера.
public sealed partial class CallDetailView
{
    /// <summary>
    /// Builds the strip that stays at the top while the recording card is scrolled out of view. It
    /// copies the play button and position text, starts collapsed, and is shown by UpdatePin. The
    /// constructor stores the returned tuple in readonly fields, so the strip is created once per
    /// page.
    /// </summary>
    private (Border, Button, TextBlock) PinnedPlayer()
    {
        var play = Kit.Button("", false, "pinned_play", TogglePlay);
        DockPanel.SetDock(play, Dock.Left);
        var pos = Kit.Text("", "Garvora.Text.Section");
        pos.VerticalAlignment = VerticalAlignment.Center;
        pos.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(pos, Dock.Right);
        var caption = Kit.Caption(PhoneStrings.TrPinnedPlayer);
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.Margin = new Thickness(10, 0, 0, 0);
        // In a DockPanel the last child fills the remaining space, so the caption is added after
        // the docked play button and position text.
        var dock = new DockPanel();
        dock.Children.Add(play);
        dock.Children.Add(pos);
        dock.Children.Add(caption);
        var pin = new Border
        {
            Child = dock,
            MaxWidth = MaxBodyWidth,
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(16, 0, 20, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Visibility = Visibility.Collapsed,
        };
        pin.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        pin.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        AutomationProperties.SetName(pin, PhoneStrings.TrPinnedPlayer);
        return (pin.TestId("transcript_pinned_player"), play, pos);
    }

    /// <summary>
    /// The strip is shown only when the transcript has timed segments, there is a URL and no
    /// playback error, and the bottom edge of the loaded recording card lies above the top of the
    /// scroll viewer. TranslatePoint of the card's bottom-left corner then gives a negative Y.
    /// </summary>
    private void UpdatePin()
    {
        var show = false;
        if (_timed is not null && _playUrl is not null && !_playError)
        {
            if (_recBlock is { IsLoaded: true } rec)
            {
                show = rec.TranslatePoint(new Point(0, rec.ActualHeight), _scroll).Y < 0;
            }
        }
        _pin.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Player(StackPanel inner, PhoneRecording rec, string url)
    {
        // ??= keeps a URL already refreshed after a failure, instead of going back to the
        // recording's original URL on each re-render.
        _playUrl ??= url;
        if (!_playError)
        {
            EnsurePlayer();
        }
        var controls = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // These controls are recreated on every render. RenderBody nulls the fields first, so
        // UpdatePlayer skips them when the recording card is absent.
        _playButton = Kit.Button("", false, "play", TogglePlay);
        DockPanel.SetDock(_playButton, Dock.Left);
        controls.Children.Add(_playButton);
        _posText = Kit.Text("", "Garvora.Text.Section");
        _posText.HorizontalAlignment = HorizontalAlignment.Right;
        _posText.VerticalAlignment = VerticalAlignment.Center;
        controls.Children.Add(_posText);
        inner.Children.Add(controls);
        // The maximum is at least 1, so a zero duration still gives the slider a usable range.
        _seek = new Slider
        {
            Minimum = 0,
            Maximum = Math.Max(1, DurationMs(rec)),
            Margin = new Thickness(0, 8, 0, 0),
            IsMoveToPointEnabled = true,
        };
        _seek.TestId("recording_seek");
        AutomationProperties.SetName(_seek, PhoneStrings.PlaybackPosition);
        // UpdatePlayer sets _seekFromPlayer while it writes Value. As a result, only user moves
        // reach this handler and reposition the player, and tick updates do not feed back as
        // seeks.
        _seek.ValueChanged += (_, e) =>
        {
            if (_seekFromPlayer)
            {
                return;
            }
            EnsurePlayer();
            if (_player is not null)
            {
                _player.Position = TimeSpan.FromMilliseconds(e.NewValue);
            }
            UpdatePlayer();
        };
        inner.Children.Add(_seek);
        if (_playError)
        {
            var failed = new DockPanel();
            var retry = Kit.TextButton(PhoneStrings.Retry, "play_retry", () => _ = RetryPlayAsync());
            DockPanel.SetDock(retry, Dock.Right);
            failed.Children.Add(retry);
            var text = Kit.Text(PhoneStrings.RecordingLoadFailed, "Garvora.Text.Body");
            text.Foreground = Kit.Red;
            failed.Children.Add(text);
            inner.Children.Add(failed);
        }
        UpdatePlayer();
    }

    /// <summary>
    /// Prefers the media's natural duration once it is known and positive, and otherwise uses the
    /// recording's seconds. For example, DurationSec 95 gives 95000 before the media opens.
    /// </summary>
    private double DurationMs(PhoneRecording rec)
    {
        if (_player?.NaturalDuration is { HasTimeSpan: true } d && d.TimeSpan.TotalMilliseconds > 0)
        {
            return d.TimeSpan.TotalMilliseconds;
        }
        return rec.DurationSec * 1000d;
    }

    /// <summary>
    /// Creates one player per URL, and DropPlayer nulls _player so the next call opens a fresh one.
    /// _opened stays false until MediaOpened, so a seek requested earlier is kept in _pendingSeek
    /// and applied in that handler.
    /// </summary>
    private void EnsurePlayer()
    {
        if (_player is not null || _playUrl is null)
        {
            return;
        }
        _player = new MediaPlayer();
        _opened = false;
        _player.MediaFailed += (_, _) => _ = OnMediaFailedAsync();
        _player.MediaOpened += (_, _) =>
        {
            _opened = true;
            if (_pendingSeek is { } ms && _player is not null)
            {
                _player.Position = TimeSpan.FromMilliseconds(ms);
            }
            _pendingSeek = null;
            UpdatePlayer();
        };
        _player.MediaEnded += (_, _) =>
        {
            // At the end Stop rewinds the media and the tick stops, so the button returns to
            // "Listen" with the position at zero.
            _playing = false;
            _player?.Stop();
            _playTick.Stop();
            UpdatePlayer();
        };
        _player.Open(new Uri(_playUrl));
    }

    private void TogglePlay()
    {
        EnsurePlayer();
        if (_player is null)
        {
            return;
        }
        if (_playing)
        {
            _player.Pause();
            _playing = false;
            _playTick.Stop();
        }
        else
        {
            // Pressing play clears a previous error flag before starting.
            _playError = false;
            _player.Play();
            _playing = true;
            _playTick.Start();
        }
        UpdatePlayer();
    }

    private async Task OnMediaFailedAsync()
    {
        // Position and play state are read before DropPlayer resets them, so playback can resume
        // where it failed.
        var at = _player?.Position ?? TimeSpan.Zero;
        var wasPlaying = _playing;
        DropPlayer();
        // Only one URL refresh is made per failure chain. _urlRefreshed stays true until
        // RetryPlayAsync clears it, so a second failure falls through to the error state.
        if (!_urlRefreshed && _model is not null)
        {
            _urlRefreshed = true;
            string? url;
            try
            {
                url = await _model.RefreshAudioUrlAsync();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The page may have closed during the await, and in that case nothing more is done.
            if (_closed)
            {
                return;
            }
            if (url is not null)
            {
                _playUrl = url;
                EnsurePlayer();
                if (_player is not null)
                {
                    // The resume position is applied in MediaOpened through _pendingSeek, and
                    // playback restarts only if it was playing before the failure.
                    _pendingSeek = (long)at.TotalMilliseconds;
                    if (wasPlaying)
                    {
                        TogglePlay();
                    }
                }
                return;
            }
        }
        // Render rebuilds the recording card, and Player then adds the failure text and retry
        // button because _playError is set.
        _playError = true;
        Render();
    }

    /// <summary>
    /// Clears both flags so a later failure again gets one URL refresh. If the refresh returns
    /// null, the previous URL is kept. Playback then starts through TogglePlay.
    /// </summary>
    private async Task RetryPlayAsync()
    {
        _urlRefreshed = false;
        _playError = false;
        DropPlayer();
        if (_model is not null)
        {
            try
            {
                var url = await _model.RefreshAudioUrlAsync();
                _playUrl = url ?? _playUrl;
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        if (_closed)
        {
            return;
        }
        TogglePlay();
    }

    /// <summary>
    /// Resets every playback flag, stops the tick and releases the MediaPlayer, and the next
    /// EnsurePlayer opens a new one.
    /// </summary>
    private void DropPlayer()
    {
        _playTick.Stop();
        _playing = false;
        _opened = false;
        _player?.Close();
        _player = null;
    }

    /// <summary>
    /// Does nothing while the model has no recording. The shown position is clamped to the total,
    /// so 61 s against a 60 s total shows 60 s.
    /// </summary>
    private void UpdatePlayer()
    {
        if (_model?.State.Recording is not { } rec)
        {
            return;
        }
        var total = DurationMs(rec);
        var pos = Math.Min(_player?.Position.TotalMilliseconds ?? 0, Math.Max(0, total));
        var texts = CallsHub.Texts;
        if (_playButton is not null)
        {
            var label = _playing ? PhoneStrings.Pause : PhoneStrings.Listen;
            _playButton.Content = (_playing ? "⏸ " : "▶ ") + label;
            AutomationProperties.SetName(_playButton, label);
        }
        if (_posText is not null)
        {
            _posText.Text = Kit.Duration(TimeSpan.FromMilliseconds(pos)) + " / " + Kit.Duration(TimeSpan.FromMilliseconds(total));
        }
        if (_seek is not null)
        {
            // The flag brackets the Value write so the slider's ValueChanged handler ignores it.
            _seekFromPlayer = true;
            _seek.Maximum = Math.Max(1, total);
            _seek.Value = pos;
            _seekFromPlayer = false;
            // The spoken help text uses whole seconds, because the division result is cast to int.
            AutomationProperties.SetHelpText(_seek,
                PhoneStrings.PositionOf(texts.Duration((int)(pos / 1000)), texts.Duration((int)(total / 1000))));
        }
        // The pinned strip is always updated, because its controls exist from construction
        // regardless of render state.
        var pinLabel = _playing ? PhoneStrings.Pause : PhoneStrings.Listen;
        _pinPlay.Content = (_playing ? "⏸ " : "▶ ") + pinLabel;
        AutomationProperties.SetName(_pinPlay, pinLabel);
        _pinPos.Text = Kit.Duration(TimeSpan.FromMilliseconds(pos)) + " / " + Kit.Duration(TimeSpan.FromMilliseconds(total));
        // Moves the highlight to the transcript segment under the new position.
        UpdateActive();
    }
}
