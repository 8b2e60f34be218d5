using VelreVan.Api;
using System.Text.Json.Nodes;
using Garvora.Voip;

namespace VelreVan.Board;

public static class PaPhoneChannelCalls
{
    public static Task<PaOutcome> CallAsync(this IPaPhoneChannel ch, string op, JsonObject a)
    {
        // Continuations run off the thread that delivers the channel callback.
        var tcs = new TaskCompletionSource<PaOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A throwing Request becomes NotSent("transport"), which board commands treat as a cloud
        // fallback; TrySetResult ignores a second completion.
        try { ch.Request(op, a, o => tcs.TrySetResult(o)); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { tcs.TrySetResult(new PaOutcome.NotSent("transport")); }
        return tcs.Task;
    }
}

/// Adapts the one phone-channel session to the board's provider contract.
public sealed class PaPhoneChannel : IPaPhoneChannel
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, (IReadOnlySet<string> Topics, IPaTopicListener Listener)> _lineWatch =
        new(StringComparer.Ordinal);
    private PaPhoneSession? _session;
    private PaRpcAdapter? _pa;
    /// <summary>
    /// Count of live Hold handles; the session runs only while this is above zero.
    /// </summary>
    private int _holders;

    public event Action<string>? Changed;

    /// Attach mode: wrap a line the hosting process already owns.
    public void Attach(PaPhoneSession? session, PaRpcAdapter pa)
    {
        lock (_lock)
        {
            _session = session;
            _pa = pa;
            // Attaching while already held starts the new session at once.
            if (_holders > 0) session?.Start();
        }

        // Once the provider is ready, restart the session for current holders.
        pa.CapabilitiesChanged += c =>
        {
            // Restarts only when someone holds, but subscribers hear every capability change.
            if (c.State == PaCapabilities.Kind.Pa)
                lock (_lock)
                    if (_holders > 0) _session?.Start();
            Raise("caps");
        };

        // A new line gets every registered watch.
        pa.LineChanged += line =>
        {
            List<KeyValuePair<string, (IReadOnlySet<string> Topics, IPaTopicListener Listener)>> snap;
            lock (_lock) snap = [.. _lineWatch];
            // Watches are replayed outside the lock.
            foreach (var (key, w) in snap) line.Watch(key, w.Topics, w.Listener);
        };

        {
            // Snapshot under the lock so a watch registering mid-iteration
            // can't mutate the enumerator.
            List<KeyValuePair<string, (IReadOnlySet<string> Topics, IPaTopicListener Listener)>> snap;
            lock (_lock) snap = [.. _lineWatch];
            foreach (var (key, w) in snap) pa.Line.Watch(key, w.Topics, w.Listener);
        }

        if (session != null)
            session.StateChanged += s => Raise($"session:{s}:{session.Reason}");
        Raise("caps");
    }

    private void Raise(string why)
    {
        try { Changed?.Invoke(why); }
        catch (Exception) { /* a subscriber never breaks the source */ }
    }

    public bool Has(string feature) => _pa?.Capabilities.Has(feature) == true;
    public bool HasSession => _session != null;

    /// <summary>
    /// Server wall clock only while capabilities are Ready; null otherwise.
    /// </summary>
    public long? PbxWallMs =>
        _pa?.Capabilities.State == PaCapabilities.Kind.Pa ? _pa.Line.ServerWallMs : null;

    public IDisposable Hold()
    {
        lock (_lock)
            if (++_holders == 1) _session?.Start();
        return new Release(this);
    }

    /// <summary>
    /// Goes to the current session only; nothing is kept for replay, unlike WatchLine.
    /// </summary>
    public void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener) =>
        _session?.Watch(key, topics, listener);

    /// Reconnect-stable form: registration records intent on the line
    /// registry so it survives a session gap, and reconciles onto the current
    /// line when one exists.
    public void WatchLine(string key, IReadOnlySet<string> topics, IPaTopicListener listener)
    {
        PaRpcAdapter? pa;
        lock (_lock)
        {
            // An empty topic set unregisters the key; it is still forwarded so the line clears it
            // too.
            if (topics.Count == 0) _lineWatch.Remove(key);
            else _lineWatch[key] = (topics, listener);
            pa = _pa;
        }
        // Called outside the lock.
        pa?.Line.Watch(key, topics, listener);
    }

    public void Request(string op, JsonObject a, Action<PaOutcome> cb)
    {
        // Read once so a concurrent Attach cannot swap the session between check and call.
        var s = _session;
        if (s != null) s.Request(op, a, cb);
        else cb(new PaOutcome.NotSent("unavailable"));
    }

    public void UploadDiag(string kind, byte[] bytes, Action<PaOutcome> cb)
    {
        var s = _session;
        if (s != null) s.UploadDiag(kind, bytes, cb);
        else cb(new PaOutcome.NotSent("unavailable"));
    }

    public int Uploads => _session?.Streams.Uploads ?? 0;

    // The interface default (transport absent) stays for other adapters and
    // fakes.
    public void Download(string fileRef, long offset, IPaDownloadSink sink, Action<PaOutcome> cb)
    {
        var s = _session;
        if (s != null) s.Download(fileRef, offset, sink, cb);
        else cb(new PaOutcome.NotSent("unavailable"));
    }

    public void CancelDownload(uint streamId) => _session?.CancelDownload(streamId);

    private sealed class Release(PaPhoneChannel ch) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // A second Dispose releases nothing.
            if (Interlocked.Exchange(ref _done, 1) != 0) return;
            lock (ch._lock)
                if (--ch._holders == 0) ch._session?.Stop();
        }
    }
}
