using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.Voip;

/// <summary>Per-session stream multiplexer: credit-controlled downloads and uploads.</summary>
public sealed class PaStreamMux
{
    private readonly Dictionary<uint, Down> _down = new();
    private readonly Dictionary<uint, Up> _up = new();
    private readonly Queue<uint> _upOrder = new(); // round-robin among active up streams

    public int Downloads => _down.Count;
    public bool HasDownload(uint streamId) => _down.ContainsKey(streamId);
    public int Uploads => _up.Count;
    /// <summary>
    /// At most two streams in total, counting both directions.
    /// </summary>
    public bool CanOpen => _down.Count + _up.Count < 2;

    private sealed class Down
    {
        public readonly uint Id;
        public readonly long Size;
        public readonly string Sha256;
        public readonly IPaDownloadSink Sink;
        public readonly IncrementalHash? Hash; // null when resuming at an offset
        public long Next, Granted, Consumed;

        public Down(uint id, long size, string sha256, long offset, IPaDownloadSink sink)
        {
            Id = id;
            Size = size;
            Sha256 = sha256;
            Sink = sink;
            // Hashing only covers bytes seen from offset 0, so a resumed stream keeps no hash and
            // completes without a SHA-256 check.
            Hash = offset == 0 ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
            Next = Granted = Consumed = offset;
        }
    }

    private sealed class Up
    {
        public readonly uint Id;
        public readonly byte[] Data;
        public long Sent;
        public long Credit;

        public Up(uint id, byte[] data, long credit)
        {
            Id = id;
            Data = data;
            Credit = credit;
        }
    }

    /// <summary>A verified <c>stream.opened</c> for a download. <c>null</c> ⇒ reject (bad fields or the id is taken). Returns the initial client credit to grant.</summary>
    public int? Opened(JsonObject data, long offset, IPaDownloadSink sink)
    {
        if (PaJson.Long(data["streamId"]) is not (>= 1 and <= uint.MaxValue and var id)
            || PaJson.Long(data["size"]) is not { } size || size < 0 || offset > size)
            return null;
        if (PaWire.Str(data, "sha256") is not { Length: 64 } sha256) return null;
        // Upload and download ids share one id space.
        if (_down.ContainsKey((uint)id) || _up.ContainsKey((uint)id)) return null; // duplicate id
        var d = new Down((uint)id, size, sha256, offset, sink);
        _down[(uint)id] = d;
        if (size == offset)
        {
            // The stream is already removed and the sink completed, so no credit is granted.
            Finish(d, null); // empty or complete: no frames expected, validate now
            return 0;
        }
        // Initial window is 128 KiB or the remainder, whichever is smaller. E.g. size 1000 at
        // offset 0 grants 1000.
        var credit = (int)Math.Min(PaBinary.CreditWindow, size - offset);
        d.Granted = offset + credit;
        return credit;
    }

    /// <summary>A validated binary chunk. Stream-level failures are per-stream errors; structural violations (<c>protocolError</c>) kill the server-to-client direction.</summary>
    public (uint Id, int IncreaseBytes, bool Error, bool ProtocolError) OnBinary(byte[] frame)
    {
        if (!PaBinary.TryParse(frame, out var id, out var off, out var body))
            return (0, 0, false, true);
        if (!_down.TryGetValue(id, out var d))
            return (id, 0, false, true); // unknown or already terminal
        var end = (long)off + body.Length;
        if ((long)off != d.Next || end > d.Granted || end > d.Size)
        {
            // When several checks fail, the reason is reported as offset first, then size, then
            // credit.
            Finish(d, (long)off != d.Next ? "offset" : end > d.Size ? "size" : "credit");
            return (id, 0, true, false);
        }
        d.Sink.Write((long)off, body.Span);
        d.Hash?.AppendData(body.Span);
        d.Next = end;
        d.Consumed = end;
        if (d.Next == d.Size)
        {
            var ok = d.Hash is null || Convert.ToHexStringLower(d.Hash.GetHashAndReset()) == d.Sha256;
            Finish(d, ok ? null : "sha256");
            return (id, 0, false, false);
        }
        // Credit is topped up only once 64 KiB or less is outstanding, refilling toward a 128 KiB
        // window. E.g. Granted 131072, Consumed 70000: 61072 outstanding, so 70000 more is granted
        // unless less of the file remains.
        var ungranted = d.Granted - d.Consumed;
        if (ungranted > 65536L) // enough credit still outstanding
            return (id, 0, false, false);
        var grant = (int)Math.Min(PaBinary.CreditWindow - ungranted, d.Size - d.Granted);
        if (grant <= 0) return (id, 0, false, false);
        d.Granted += grant;
        return (id, grant, false, false);
    }

    /// <summary>Send failure / cancel: terminal without completion.</summary>
    public void Drop(uint id, string? why)
    {
        if (_down.TryGetValue(id, out var d)) Finish(d, why);
        _up.Remove(id);
    }

    /// <summary>Connection teardown: every open stream is interrupted.</summary>
    public void DropAll(string why)
    {
        // Copied first because Finish removes entries from _down during the loop.
        foreach (var d in _down.Values.ToList()) Finish(d, why);
        _up.Clear();
        _upOrder.Clear();
    }

    private void Finish(Down d, string? error)
    {
        _down.Remove(d.Id);
        d.Hash?.Dispose();
        // Sink exceptions are swallowed so the stream stays removed and DropAll keeps going.
        try { d.Sink.Complete(error is null, error); } catch { }
    }

    /// <summary>Register a bounded in-memory upload. False when the per-session budget is spent or the id is taken.</summary>
    public bool StartUpload(uint streamId, byte[] data, int initialCredit)
    {
        if (streamId == 0 || data.Length > PaBinary.UploadMax
            || !CanOpen || _up.ContainsKey(streamId) || _down.ContainsKey(streamId)) return false;
        _up[streamId] = new Up(streamId, data, Math.Clamp(initialCredit, 0, PaBinary.CreditWindow));
        _upOrder.Enqueue(streamId);
        return true;
    }

    /// <summary>
    /// Unknown ids and non-positive grants are ignored. Credit never exceeds 128 KiB.
    /// </summary>
    public void Grant(uint streamId, int bytes) { if (_up.TryGetValue(streamId, out var u) && bytes > 0) u.Credit = Math.Min(u.Credit + bytes, PaBinary.CreditWindow); }

    /// <summary>Next upload chunk under the credit and the 32 KiB chunk cap; round-robin interleaves streams (each frame self-declares its stream). Returns the frame, whether the stream finished, and the id.</summary>
    public (uint Id, byte[] Frame, bool Finished)? NextChunk()
    {
        for (var tries = _upOrder.Count; tries > 0; tries--)
        {
            var id = _upOrder.Dequeue();
            // Dropped uploads stay queued and are discarded here.
            if (!_up.TryGetValue(id, out var u)) continue;
            var left = u.Data.Length - u.Sent;
            var n = (int)Math.Min(Math.Min(left, PaBinary.ChunkMax), u.Credit);
            // A stream without credit goes to the back. The loop runs once per queued id, so each
            // is tried at most once per call. An empty upload still sends one zero-length frame
            // and finishes.
            if (n <= 0 && left > 0) { _upOrder.Enqueue(id); continue; } // no credit yet
            var frame = PaBinary.Frame(id, (ulong)u.Sent, u.Data.AsSpan((int)u.Sent, n));
            u.Sent += n;
            u.Credit -= n;
            var done = u.Sent == u.Data.Length;
            if (done) _up.Remove(id); else _upOrder.Enqueue(id);
            return (id, frame, done);
        }
        return null;
    }
}
