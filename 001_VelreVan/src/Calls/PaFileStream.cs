using System.IO;
using System.Text.Json.Nodes;
using VelreVan.Board;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// A read-only stream over one PBX file, fed by the session's download channel. Bytes are kept in
/// memory up to the limit; a dropped download is reopened at the received offset; no data for the
/// stall time, or a read that waits too long, closes the stream with a reason.
/// </summary>
public sealed class PaFileStream : Stream, IPaDownloadSink
{
    private readonly IPaPhoneChannel _channel;
    private readonly string _fileRef;
    private readonly IPaLoop _loop;
    private readonly PaMediaLimits _lim;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    /// <summary>
    /// Chunks in arrival order. _head is the read offset into the front chunk only.
    /// </summary>
    private readonly Queue<byte[]> _chunks = new();
    private int _head;
    /// <summary>
    /// Bytes received but not yet read. This is what MemoryCapBytes limits, not the file size.
    /// </summary>
    private long _buffered;
    /// <summary>
    /// Total bytes accepted since the start. It is both the next expected write offset and the
    /// offset a reopen resumes from.
    /// </summary>
    private long _received;
    private long _position;
    private bool _done;
    private int _reopens;
    /// <summary>
    /// Set only from an Ok reply that carries a numeric streamId. It is cleared on Complete, close
    /// and dispose, so a cancel is sent at most once per stream id.
    /// </summary>
    private uint? _streamId;
    /// <summary>
    /// One timer slot shared by the stall check and the reopen delay. Each re-arm disposes the
    /// previous timer, so only one of them is ever pending.
    /// </summary>
    private IDisposable? _stall;
    private bool _disposed;
    private long _length;

    public PaFileStream(IPaPhoneChannel channel, string fileRef, IPaLoop loop, PaMediaLimits limits, Action<string> log)
    {
        _channel = channel;
        _fileRef = fileRef;
        _loop = loop;
        _lim = limits;
        _log = log;
    }

    /// <summary>The SHA-256 the PBX declared for the whole file, lowercase hex.</summary>
    public string Sha256 { get; private set; } = "";
    public string? Mime { get; private set; }
    /// <summary>Why the stream closed early; null while it is open or after a complete read.</summary>
    public string? CloseReason { get; private set; }
    public event Action<string?>? Closed;

    /// <summary>Opens the download; null on success, else the reason it failed.</summary>
    public async Task<string?> OpenAsync()
    {
        var o = await StartAsync(0).ConfigureAwait(false);
        if (o is not PaOutcome.Ok ok) return ReasonOf(o);
        // A missing or non-numeric size leaves Length at 0. It is never checked against the bytes
        // that actually arrive.
        _length = ok.Data["size"] is JsonValue size && size.TryGetValue<long>(out var n) ? n : 0;
        Sha256 = (Text(ok.Data, "sha256") ?? "").ToLowerInvariant();
        Mime = Text(ok.Data, "mime");
        // Armed under the lock and from the current _received, so writes that came in before the
        // open reply are already counted.
        lock (_gate) ArmStall();
        return null;
    }

    private static string? Text(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private Task<PaOutcome> StartAsync(long offset)
    {
        // Continuations run asynchronously, so the awaiting code never runs inside the channel's
        // callback.
        var tcs = new TaskCompletionSource<PaOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _channel.Download(_fileRef, offset, this, o =>
            {
                // The id is stored before the task completes, so a close that follows can already
                // cancel this download.
                if (o is PaOutcome.Ok ok && ok.Data["streamId"] is JsonValue id && id.TryGetValue<long>(out var sid))
                    lock (_gate) _streamId = (uint)sid;
                tcs.TrySetResult(o);
            });
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A throwing Download is reported as a NotSent outcome, so callers only ever see an
            // outcome. OutOfMemoryException still propagates.
            tcs.TrySetResult(new PaOutcome.NotSent("transport"));
        }
        return tcs.Task;
    }

    /// <summary>
    /// Any other outcome maps to "unavailable", Ok included.
    /// </summary>
    private static string ReasonOf(PaOutcome o) => o switch
    {
        PaOutcome.Failed f => f.Code,
        PaOutcome.NotSent n => n.Reason,
        PaOutcome.Unknown u => u.Reason,
        _ => "unavailable",
    };

    void IPaDownloadSink.Write(long offset, ReadOnlySpan<byte> data)
    {
        lock (_gate)
        {
            // Only a chunk at exactly the expected offset is kept. A repeat or a gap, for example
            // after a reopen, is dropped without an error.
            if (_disposed || CloseReason != null || offset != _received) return;
            // Copied, because the span is only valid for the duration of this call.
            _chunks.Enqueue(data.ToArray());
            _received += data.Length;
            _buffered += data.Length;
            // The chunk that crosses the cap is still queued. Everything buffered so far stays
            // readable after the "memory" close.
            if (_buffered > _lim.MemoryCapBytes) { CloseLocked("memory"); return; }
            // Every accepted chunk restarts the stall timer, so only a silence of StallMs closes
            // the stream.
            ArmStall();
            Monitor.PulseAll(_gate);
        }
    }

    void IPaDownloadSink.Complete(bool ok, string error)
    {
        lock (_gate)
        {
            if (_disposed || CloseReason != null) return;
            _streamId = null;
            // A successful end stops the stall timer for good. Read then drains the queue and
            // returns 0.
            if (ok) { _done = true; _stall?.Dispose(); Monitor.PulseAll(_gate); return; }
            // _reopens is never reset, so ReopenMax limits reopens over the whole life of the
            // stream, not in a row.
            if (_reopens >= _lim.ReopenMax) { CloseLocked(error ?? "unavailable"); return; }
            _reopens++;
            _log($"pa file {_fileRef}: {error}, reopen {_reopens} at {_received}");
            _stall?.Dispose();
            // Replaces the stall timer, so no stall can fire during the reopen delay.
            _stall = _loop.Later(_lim.ReopenDelayMs, Reopen);
        }
    }

    /// <summary>
    /// Runs on the loop after the delay. It re-checks the state first, because the stream may have
    /// closed or been disposed while waiting.
    /// </summary>
    private async void Reopen()
    {
        long offset;
        lock (_gate)
        {
            if (_disposed || CloseReason != null) return;
            // Resume from what was accepted, so the offset matches the check in Write.
            offset = _received;
        }
        var o = await StartAsync(offset).ConfigureAwait(false);
        lock (_gate)
        {
            if (o is PaOutcome.Ok) ArmStall();
            else CloseLocked(ReasonOf(o));
        }
    }

    /// <summary>
    /// Callers hold _gate.
    /// </summary>
    private void ArmStall()
    {
        _stall?.Dispose();
        var at = _received;
        _stall = _loop.Later(_lim.StallMs, () =>
        {
            lock (_gate)
                if (!_done && _received == at) CloseLocked("stalled");
        });
    }

    /// <summary>
    /// Callers hold _gate. The first reason wins, and later calls are ignored.
    /// </summary>
    private void CloseLocked(string reason)
    {
        if (CloseReason != null) return;
        CloseReason = reason;
        _stall?.Dispose();
        if (_streamId is { } id) _channel.CancelDownload(id);
        _streamId = null;
        Monitor.PulseAll(_gate);
        var closed = Closed;
        // The handler is captured now and raised through the loop, so it never runs while _gate is
        // held.
        _loop.Post(() => closed?.Invoke(reason));
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            // The deadline is set once per call, so waking without data does not extend the wait.
            var deadline = Environment.TickCount64 + _lim.ReadTimeoutMs;
            while (_chunks.Count == 0 && !_done && CloseReason == null && !_disposed)
            {
                var left = deadline - Environment.TickCount64;
                // A read timeout closes the whole stream with "timeout", not just this call.
                if (left <= 0) { CloseLocked("timeout"); break; }
                // The cast assumes ReadTimeoutMs fits in an int.
                Monitor.Wait(_gate, (int)left);
            }
            // Data already buffered is returned even after a close. The exception comes only once
            // the queue is empty.
            if (_chunks.Count == 0)
            {
                // Returns 0 only after a successful Complete with everything read.
                if (_done) return 0;
                throw new PaMediaClosedException(CloseReason ?? "disposed");
            }
            var n = 0;
            // Example: count 10 with chunks of 6 and 8 bytes and _head 0 takes all 6, drops that
            // chunk, then takes 4 of the 8, leaving _head at 4.
            while (n < count && _chunks.Count > 0)
            {
                var c = _chunks.Peek();
                var take = Math.Min(count - n, c.Length - _head);
                Array.Copy(c, _head, buffer, offset + n, take);
                n += take;
                _head += take;
                if (_head == c.Length) { _chunks.Dequeue(); _head = 0; }
            }
            _buffered -= n;
            _position += n;
            return n;
        }
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// The size declared at open, or 0. It is not the number of bytes received.
    /// </summary>
    public override long Length => _length;
    /// <summary>
    /// Counts bytes handed out by Read.
    /// </summary>
    public override long Position { get => _position; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <summary>
    /// Dispose does not set CloseReason or raise Closed. A blocked Read wakes and throws with
    /// "disposed", and later writes and completions are ignored.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                _disposed = true;
                _stall?.Dispose();
                if (_streamId is { } id) _channel.CancelDownload(id);
                _streamId = null;
                Monitor.PulseAll(_gate);
            }
        }
        base.Dispose(disposing);
    }
}
