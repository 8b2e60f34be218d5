namespace Garvora.Voip.Rtp;

using System.Threading;

/// <summary>Owner-switching façade over <see cref="IRtpAudioPort"/>.
/// One process = one native port; at most one RTP call
/// uses it. The port lives while ≥1 owner is attached; the MOST RECENTLY attached owner is
/// audible, and detaching it hands audio to the next most recent so an ongoing call keeps
/// flowing under a pre-call test (and a second call freezes the first). LastError lets the
/// UI show device-busy (e.g. a desktop softphone holding the device).</summary>
public sealed class RtpAudioHub
{
    public string? LastError { get; private set; }

    public interface IOwner { void OnCapture(short[] pcm, int rate); void FillPlayout(short[] output, int rate); }

    private readonly Func<IRtpAudioPort> _portFactory;
    private readonly List<IOwner> _owners = [];   // stack; last = audible
    private readonly Lock _lock = new();
    private IRtpAudioPort? _port;
    private volatile IOwner? _top;

    public RtpAudioHub(Func<IRtpAudioPort> portFactory) { _portFactory = portFactory; }
    public void Attach(IOwner o)
    {
        lock (_lock)
        {
            // Remove then Add moves a re-attached owner to the top without listing it twice.
            _owners.Remove(o); _owners.Add(o); _top = o;
            if (_port != null) return;
            // The rate is read once per port, so every owner gets the same rate until the port is
            // recreated.
            _port = _portFactory(); _port.OnError = e => LastError = e; int r = _port.SampleRate;
            // Callbacks read the volatile _top without the lock, so an owner switch takes effect
            // on the next frame. With no owner, playout is zero-filled.
            _port.Start(
                pcm => _top?.OnCapture(pcm, r),
                output => { var t = _top; if (t != null) t.FillPlayout(output, r); else Array.Clear(output); });
        }
    }
    public void Detach(IOwner o)
    {
        // An unknown owner is a no-op, so a repeated Detach cannot stop the port under others.
        lock (_lock) { if (!_owners.Remove(o)) return; _top = _owners.Count > 0 ? _owners[^1] : null; if (_owners.Count == 0) { _port?.Stop(); _port = null; } }
    }
    // True iff o is the audible owner.
    public bool IsActive(IOwner o) => ReferenceEquals(_top, o);
}
