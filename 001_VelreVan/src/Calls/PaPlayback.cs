/*
 * Plays one file through the host output while giving way to call audio. PlayAsync opens the file
 * through the media source outside the lock and then checks a generation counter, so a later play
 * or stop throws away a stale stream. All other entry points run under the same lock: host
 * callbacks, focus claims and stream closure. Every state change goes through Set, which raises
 * Changed only when the state or reason actually differs.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Board;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// Playback of one file through the host's IPaMediaOutput. A call claiming the
/// audio interrupts playback; a newer play or a stop supersedes an open in flight.
/// </summary>
public sealed class PaPlayback : IDisposable
{
    public PaPlaybackState State
    {
        get; private set;
    }

    public string Reason
    {
        get; private set;
    }

    public PaFileStream Stream
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _stream;
            }
        }
    }

    public event Action<PaPlaybackState> Changed;

    private readonly PaMediaSource _media;

    private readonly IPaMediaOutput _out;

    private PaFileStream _stream;

    /// <summary>
    /// Bumped by every PlayAsync and Stop. Pending opens and Closed handlers compare the value they
    /// captured against it to tell whether they have been superseded.
    /// </summary>
    private int _gen;

    /// <summary>
    /// True once _out.Play has run for the current stream, so Resume knows whether to start
    /// playback or continue it.
    /// </summary>
    private bool _started;

    private readonly Lock _lock = new Lock();

    internal PaPlayback(PaMediaSource media, IPaMediaOutput output)
    {
        _media = media;
        _out = output;
        ICallAudioFocus f = media.Focus;
        if (f != null)
        {
            f.CallAudioClaimed += OnCallClaimed;
        }
    }

    /// <summary>
    /// With no focus object, a call never blocks playback.
    /// </summary>
    private bool CallBusy => _media.Focus?.CallAudioBusy ?? false;

    public async Task<PaPlaybackState> PlayAsync(string fileRef)
    {
        int gen;
        using (_lock.EnterScope())
        {
            gen = ++_gen;
            DropStream();
            _started = false;
            if (CallBusy)
            {
                return Set(PaPlaybackState.Closed, "call_active");
            }
            Set(PaPlaybackState.Opening, null);
        }
        // The open is awaited without holding the lock, so Stop, Pause or another PlayAsync can
        // run in the meantime.
        PaMediaOpen op = await _media.OpenAsync(fileRef).ConfigureAwait(continueOnCapturedContext: false);
        using (_lock.EnterScope())
        {
            // For example, PlayAsync takes gen 1 and then Stop raises _gen to 2. When the open
            // returns, its stream is disposed and the state Stop set is returned.
            if (gen != _gen)
            {
                op.Stream?.Dispose();
                return State;
            }
            PaFileStream s = op.Stream;
            if (s == null)
            {
                return Set(PaPlaybackState.Closed, op.Reason);
            }
            _stream = s;
            // The handler captures gen, so a Closed event from an older stream is ignored by
            // OnStreamClosed.
            s.Closed += why => OnStreamClosed(gen, why);
            // OnCallClaimed may have set Interrupted during the open. The stream is kept but not
            // played, and _started stays false, so Resume later calls Play rather than Resume.
            if (CallBusy || State == PaPlaybackState.Interrupted)
            {
                return Set(PaPlaybackState.Interrupted, "call");
            }
            _out.Play(s, s.Mime ?? "audio/wav");
            _started = true;
            return Set(PaPlaybackState.Playing, null);
        }
    }

    public void Pause()
    {
        using (_lock.EnterScope())
        {
            if (State != PaPlaybackState.Playing)
            {
                return;
            }
            Set(PaPlaybackState.Paused, null);
            _out.Pause();
        }
    }

    public bool Resume()
    {
        using (_lock.EnterScope())
        {
            if (State is not (PaPlaybackState.Paused or PaPlaybackState.Interrupted))
            {
                return false;
            }
            PaFileStream s = _stream;
            if (s == null || CallBusy)
            {
                return false;
            }
            if (!_started)
            {
                _out.Play(s, s.Mime ?? "audio/wav");
            }
            else
            {
                _out.Resume();
            }
            _started = true;
            Set(PaPlaybackState.Playing, null);
            return true;
        }
    }

    public void Stop()
    {
        using (_lock.EnterScope())
        {
            // Stop always resets to Idle, but the output is only told to stop when something may
            // be playing or paused.
            bool active = State is not (PaPlaybackState.Idle or PaPlaybackState.Ended or PaPlaybackState.Closed);
            _gen++;
            DropStream();
            Set(PaPlaybackState.Idle, null);
            if (active)
            {
                _out.Stop();
            }
        }
    }

    public void OnOutputEnded()
    {
        using (_lock.EnterScope())
        {
            if (State != PaPlaybackState.Playing)
            {
                return;
            }
            DropStream();
            Set(PaPlaybackState.Ended, null);
        }
    }

    public void OnOutputFailed(string why)
    {
        using (_lock.EnterScope())
        {
            // The stream's own close reason takes priority over the host's message, with "player"
            // as the last fallback.
            string reason = _stream?.CloseReason ?? why ?? "player";
            DropStream();
            Set(PaPlaybackState.Closed, reason);
        }
    }

    private void OnCallClaimed(string callId)
    {
        using (_lock.EnterScope())
        {
            if (State is not (PaPlaybackState.Opening or PaPlaybackState.Playing))
            {
                return;
            }
            bool wasPlaying = State == PaPlaybackState.Playing;
            Set(PaPlaybackState.Interrupted, "call");
            if (wasPlaying)
            {
                _out.Pause();
            }
        }
    }

    private void OnStreamClosed(int gen, string why)
    {
        using (_lock.EnterScope())
        {
            // A null _stream means it was already dropped, so a Closed arriving after DropStream
            // does nothing.
            if (gen != _gen || _stream == null)
            {
                return;
            }
            _stream = null;
            Set(PaPlaybackState.Closed, why);
            _out.Stop();
        }
    }

    private void DropStream()
    {
        // The field is cleared before disposal so that any handler running during disposal already
        // sees no stream.
        PaFileStream s = _stream;
        _stream = null;
        s?.Dispose();
    }

    private PaPlaybackState Set(PaPlaybackState s, string reason)
    {
        // Repeating the same state and reason is a no-op and raises no event.
        if (State == s && Reason == reason)
        {
            return s;
        }
        State = s;
        Reason = reason;
        // Handler exceptions are swallowed so that a state change made under the lock always
        // completes.
        try
        {
            Changed?.Invoke(s);
        }
        catch (Exception)
        {
        }
        return s;
    }

    public void Dispose()
    {
        ICallAudioFocus f = _media.Focus;
        if (f != null)
        {
            f.CallAudioClaimed -= OnCallClaimed;
        }
        Stop();
    }
}
