namespace Garvora.Voip;

/// <summary>Windows and queue budgets of a resumable relay SIP session (<see cref="RelaySipConnection"/>).
/// Defaults come from <see cref="TransportContract.RelayResume"/>.</summary>
public sealed record RelaySessionTiming
{
    public int OpenTimeoutMs { get; init; } = TransportTimers.Defaults.ConnectBudgetMs;
    public int ReorderWaitMs { get; init; } = TransportContract.RelayResume["reorderWaitMs"];
    public int ResumeReplyMs { get; init; } = 2000;
    public int HoldSec { get; init; } = TransportContract.RelayResume["holdSec"];
    public int QueueFrames { get; init; } = TransportContract.RelayResume["clientQueueFrames"];
    public int QueueBytes { get; init; } = TransportContract.RelayResume["clientQueueBytes"];
    public IReadOnlyList<int> RetryMs { get; init; } = TransportContract.RelayResumeRetryMs;
}

/// <summary>Outbound frames of a resumable relay session, numbered from 1. Frames already written stay
/// until a resume acknowledges them, or until the budget pushes the oldest out; frames not yet written
/// (socket down, resuming) must fit in the budget.</summary>
internal sealed class RelayOutbox(int frames, int bytes)
{
    private readonly LinkedList<(ulong Seq, string Text, int Bytes)> _items = new();
    private int _bytes;
    private ulong _sent;

    /// <summary>Seq of the last frame added (0 before the first).</summary>
    public ulong NextSeq { get; private set; }

    /// <summary>Queues a frame; null when it is not written now and there is no room for it.</summary>
    public ulong? Add(string text, bool writeAllowed)
    {
        var size = System.Text.Encoding.UTF8.GetByteCount(text);
        if (!writeAllowed)
        {
            var unsent = _items.Where(i => i.Seq > _sent).ToList();
            if (unsent.Count + 1 > frames || unsent.Sum(i => i.Bytes) + size > bytes) return null;
        }
        var seq = ++NextSeq;
        _items.AddLast((seq, text, size));
        _bytes += size;
        if (writeAllowed) _sent = seq;
        Trim();
        return seq;
    }

    public void MarkSent(ulong upTo)
    {
        _sent = Math.Max(_sent, upTo);
        Trim();
    }

    /// <summary>Drops what <paramref name="ack"/> covers and returns the rest to write again; null when
    /// a frame after <paramref name="ack"/> is no longer held.</summary>
    public IReadOnlyList<(ulong Seq, string Text)>? Resend(ulong ack)
    {
        while (_items.First is { } f && f.Value.Seq <= ack) { _bytes -= f.Value.Bytes; _items.RemoveFirst(); }
        var first = _items.First?.Value.Seq ?? NextSeq + 1;
        if (ack > NextSeq || first != ack + 1) return null;
        return _items.Select(i => (i.Seq, i.Text)).ToList();
    }

    private void Trim()
    {
        while ((_items.Count > frames || _bytes > bytes) && _items.First is { } f && f.Value.Seq <= _sent)
        { _bytes -= f.Value.Bytes; _items.RemoveFirst(); }
    }
}

/// <summary>Inbound frames of a relay session in seq order: repeats are dropped, frames after a gap wait
/// until it closes or <see cref="SkipGap"/> gives it up. <see cref="Ack"/> is the last seq delivered.</summary>
internal sealed class RelayInbox
{
    private readonly SortedDictionary<ulong, string> _waiting = new();

    public ulong Ack { get; private set; }
    public bool HasGap => _waiting.Count > 0;

    public IEnumerable<string> Receive(ulong? seq, string payload)
    {
        if (seq is not { } s) return [payload];
        if (s <= Ack) return [];
        _waiting[s] = payload;
        return Drain();
    }

    /// <summary>Gives up the frames missing before the first waiting one and delivers from there.</summary>
    public IReadOnlyList<string> SkipGap()
    {
        if (_waiting.Count == 0) return [];
        Ack = _waiting.Keys.First() - 1;
        return Drain();
    }

    private List<string> Drain()
    {
        var outp = new List<string>();
        while (_waiting.Remove(Ack + 1, out var text)) { Ack++; outp.Add(text); }
        return outp;
    }
}

/// <summary>The cloud relay signaling path (<see cref="SignalingPath.RelayWss"/>): each open is one resumable
/// <see cref="RelaySipConnection"/>, admitted by a grant from <paramref name="grants"/> over a socket from
/// <paramref name="sockets"/>. A grant still usable is reused unless the relay refused it.</summary>
public sealed class RelaySipConnector(IRelayGrantSource grants, IRelaySocketFactory sockets,
    RelaySessionTiming? timing = null, Func<DateTimeOffset>? now = null) : IRelayConnector
{
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    private readonly Lock _lock = new();
    private RelayGrant? _grant;

    public ISipConnection Open(SignalingFallbackSpec spec, SipConnectionSink sink, Action<string>? log)
    {
        var c = new RelaySipConnection(spec, GrantAsync, sockets, sink, log ?? (_ => { }), timing ?? new RelaySessionTiming(), _now);
        c.Start();
        return c;
    }

    private async Task<RelayGrantResult> GrantAsync(bool fresh)
    {
        lock (_lock)
            if (!fresh && _grant is { } g && g.Usable(_now())) return RelayGrantResult.Ok(g);
        var r = await grants.RelayGrantAsync().ConfigureAwait(false);
        lock (_lock) _grant = r.Grant;
        return r;
    }
}
