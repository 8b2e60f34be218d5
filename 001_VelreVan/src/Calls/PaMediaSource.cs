using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Board;
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// Media source for one PBX: opens and saves files over the session channel and
/// creates playback engines on top of them.
/// </summary>
public sealed class PaMediaSource
{
    private VelreVan.Board.IPaPhoneChannel _channel;

    private ICallAudioFocus _focus;

    private readonly IPaLoop _loop;

    private readonly PaMediaLimits _lim;

    private readonly Action<string> _log;

    /// <summary>
    /// A null loop uses a private one; a null log discards messages.
    /// </summary>
    public PaMediaSource(VelreVan.Board.IPaPhoneChannel channel, ICallAudioFocus focus = null, IPaLoop loop = null, PaMediaLimits limits = null, Action<string> log = null)
    {
        _channel = channel;
        _focus = focus;
        IPaLoop c = loop;
        if (loop == null)
        {
            c = new PaLoop(null);
        }
        _loop = c;
        _lim = limits ?? new PaMediaLimits();
        Action<string> f = log;
        if (log == null)
        {
            f = (_) =>
            {
            };
        }
        _log = f;
    }

    /// <summary>
    /// True when the channel has a session and declares both media stubs.
    /// </summary>
    public bool Equipped
    {
        get
        {
            return _channel.HasSession && _channel.Has("pa-wss-v1") && _channel.Has("pa-files-v1");
        }
    }

    internal VelreVan.Board.IPaPhoneChannel Channel => _channel;

    internal ICallAudioFocus Focus => _focus;

    /// <summary>
    /// Opens a file stream on the server; a failed open disposes the stream and
    /// returns the reason.
    /// </summary>
    public async Task<PaMediaOpen> OpenAsync(
        string fileRef)
    {
        if (!Equipped)
        {
            return new PaMediaOpen(null, "not_equipped");
        }
        PaFileStream s = new PaFileStream(_channel, fileRef, _loop, _lim, _log);
        // A non-null string is the failure reason; null means the stream opened.
        string err = await s.OpenAsync().ConfigureAwait(continueOnCapturedContext: false);
        if (err == null)
        {
            return new PaMediaOpen(s, null);
        }
        // The stream is disposed here because the caller receives only the reason and would never
        // own it.
        s.Dispose();
        return new PaMediaOpen(null, err);
    }

    /// <summary>
    /// Copies the file to destination, hashing the bytes and checking size and
    /// SHA-256 against the stream; a failure mid-copy reports the bytes written so far.
    /// </summary>
    public async Task<PaMediaSaved> SaveAsync(
        string fileRef,
        Stream destination,
        CancellationToken ct = default(CancellationToken))
    {
        PaMediaOpen op = await OpenAsync(fileRef).ConfigureAwait(continueOnCapturedContext: false);
        if (op.Stream == null)
        {
            return new PaMediaSaved(0L, op.Reason);
        }
        using PaFileStream s = op.Stream;
        using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Reads go through a 32 KiB buffer; each chunk is hashed before it is written so the
        // digest covers exactly the bytes delivered.
        byte[] buf = new byte[32768];
        long total = 0L;
        try
        {
            int n;
            // Read is blocking, so it runs on the thread pool; the token only cancels before the
            // read starts, not a read already waiting on the channel.
            while ((n = (await Task.Run<int>(() => s.Read(buf, 0, buf.Length), ct).ConfigureAwait(continueOnCapturedContext: false))) > 0)
            {
                h.AppendData(buf, 0, n);
                await destination.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(continueOnCapturedContext: false);
                total += n;
            }
        }
        catch (PaMediaClosedException x)
        {
            // Every failure path returns the count written so far, so the caller knows how much of
            // destination is partial.
            return new PaMediaSaved(total, x.Reason);
        }
        catch (IOException)
        {
            return new PaMediaSaved(total, "unavailable");
        }
        catch (OperationCanceledException)
        {
            return new PaMediaSaved(total, "cancelled");
        }
        // Size is checked before the hash, so a short or long copy reports "size" rather than
        // "checksum".
        if (total != s.Length)
        {
            return new PaMediaSaved(total, "size");
        }
        // The digest is compared as lowercase hex, so the stream's Sha256 must be lowercase hex to
        // match.
        return (Convert.ToHexStringLower(h.GetHashAndReset()) == s.Sha256)
            ? new PaMediaSaved(total, null)
            : new PaMediaSaved(total, "checksum");
    }

    /// <summary>
    /// Playback engine over this source and a host-supplied media output.
    /// </summary>
    public PaPlayback CreatePlayback(
        IPaMediaOutput output)
        =>
        new PaPlayback(this, output);
}
