/*
 * Encrypts and authenticates outgoing RTP and RTCP and verifies and decrypts incoming packets,
 * using six session keys derived once from a master key. Outbound RTP infers its rollover counter
 * from sequence wrap, and outbound RTCP uses a 31-bit counter. Inbound state is kept per SSRC.
 * Every public method holds one lock, and the overloads without an explicit counter call the
 * explicit ones while still holding it. A bad tag throws SrtpAuthException, and a replayed index
 * returns null.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Garvora.Voip.Rtp;

/// <summary>Auth tag не сошёлся — пакет выбрасывается; глотаешь в event-receive.</summary>
public sealed class SrtpAuthException : CryptographicException
{
    public SrtpAuthException()
        : base("srtp auth") { }
}

/// <summary>Однонаправленный SRTP по RFC 3711: KDF, AES-CM + HMAC-SHA1-80, replay-окно.</summary>
public sealed class SrtpContext : IDisposable
{
    /// <summary>Inbound-cтейт на SSRC (RFC 3711): roc по трекингу, SL — последний принятый seq.</summary>
    private sealed class In
    {
        /// <summary>
        /// Highest sequence accepted for this SSRC; with Roc it forms the reference index
        /// Roc*65536+Sl that GuessIndex starts from.
        /// </summary>
        public int Sl;

        public long Roc;

        /// <summary>Replay-окно RTP; у RTCP своё окно на SSRC.</summary>
        public readonly ReplayWindow Replay;

        public In(int sl, long roc)
        {
            Sl = sl;
            Roc = roc;
            Replay = new();
        }
    }

    private readonly Lock _lock = new();

    private readonly Aes _rtpAes;

    private readonly Aes _rtcpAes;

    private readonly byte[] _rtpSalt;

    private readonly byte[] _rtcpSalt;

    private readonly HMACSHA1 _rtpMac;

    private readonly HMACSHA1 _rtcpMac;

    private long _outRoc;

    private long _outRtcpIndex;

    private int _outLastSeq = -1;

    private readonly Dictionary<uint, In> _inbound = [];

    private readonly Dictionary<uint, ReplayWindow> _inRtcpReplay = [];

    public SrtpSuite Suite
    {
        get;
    }

    public SrtpContext(
        SrtpSuite suite,
        SrtpMasterKey master)
    {
        Suite = suite;
        _rtpAes = Aes.Create();
        // Labels 0–2 give the RTP cipher key, auth key and salt, and labels 3–5 give the RTCP
        // ones; lengths 16, 20 and 14 fit AES-128, HMAC-SHA1 and a 14-byte salt.
        _rtpAes.Key = SrtpCrypto.Kdf(master.Key, master.Salt, 0, 16);
        _rtpMac = new(SrtpCrypto.Kdf(master.Key, master.Salt, 1, 20));
        _rtpSalt = SrtpCrypto.Kdf(master.Key, master.Salt, 2, 14);
        _rtcpAes = Aes.Create();
        _rtcpAes.Key = SrtpCrypto.Kdf(master.Key, master.Salt, 3, 16);
        _rtcpMac = new(SrtpCrypto.Kdf(master.Key, master.Salt, 4, 20));
        _rtcpSalt = SrtpCrypto.Kdf(master.Key, master.Salt, 5, 14);
    }

    private static void XorKeystream(
        Aes aes,
        byte[] salt,
        uint ssrc,
        long index,
        Span<byte> buf)
    {
        // A header-only packet has no payload, so no keystream is generated.
        if (buf.Length == 0)
        {
            return;
        }

        var ks = SrtpCrypto.Keystream(aes, SrtpCrypto.Iv(salt, ssrc, index), buf.Length);
        for (int i = 0; i < buf.Length; i++)
        {
            buf[i] ^= ks[i];
        }
    }

    private static byte[] Roc4(long roc)
    {
        var r = new byte[4];
        // Only the low 32 bits are written, big-endian; they are appended to the authenticated
        // data and never sent.
        BinaryPrimitives.WriteUInt32BigEndian(r, (uint)roc);
        return r;
    }

    private static byte[] Mac(HMACSHA1 mac, ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        var buf = new byte[a.Length + b.Length];
        a.CopyTo(buf);
        b.CopyTo(buf.AsSpan(a.Length));
        return mac.ComputeHash(buf);
    }

    // ── RTP outbound ──
    public byte[] ProtectRtp(
        byte[] rtp,
        long roc)
    {
        lock (_lock)
        {
            int hLen = RtpPacket.HeaderLength(rtp);
            int seq = Bytes.U16(rtp, 2);
            uint ssrc = Bytes.U32(rtp, 8);
            var outBuf = (byte[])rtp.Clone();
            // The index is ROC*65536+SEQ, so ROC 1 and SEQ 5 give 65541. Only bytes after the
            // header are encrypted, and the tag covers the encrypted packet plus the ROC,
            // truncated to the suite's tag length.
            XorKeystream(_rtpAes, _rtpSalt, ssrc, roc * 65536 + seq, outBuf.AsSpan(hLen));
            byte[] a = Mac(_rtpMac, outBuf, Roc4(roc));
            return Bytes.Concat(outBuf, a.AsSpan(0, Suite.RtpTagLen));
        }
    }

    public byte[] ProtectRtp(byte[] rtp)
    {
        lock (_lock)
        {
            int seq = Bytes.U16(rtp, 2);
            // roc++ только при переносе SEQ 65535→0 (иначе ложный инкремент даёт расхождение до 65536)
            if (_outLastSeq >= 0 && seq < _outLastSeq && _outLastSeq - seq > 32768)
            {
                // For example, last 65535 and now 2 give a gap of 65533, which is over 32768, so
                // ROC increases; it wraps at 2^32.
                _outRoc = (_outRoc + 1) & 0xFFFFFFFFL;
            }

            _outLastSeq = seq;
            return ProtectRtp(rtp, _outRoc);
        }
    }

    public byte[] UnprotectRtp(
        ReadOnlySpan<byte> srtp,
        long roc)
    {
        lock (_lock)
        {
            int tag = Suite.RtpTagLen;
            // минимум: 12-байтный RTP-заголовок + auth-тег
            if (srtp.Length < 12 + tag)
            {
                throw new RtpException("short");
            }

            // The tag is recomputed over everything before it plus the given ROC and compared in
            // constant time before anything is decrypted.
            var a = Mac(_rtpMac, srtp[..^tag], Roc4(roc))[..tag];
            if (!CryptographicOperations.FixedTimeEquals(a, srtp[^tag..]))
            {
                throw new SrtpAuthException();
            }

            var rtp = srtp[..^tag].ToArray();
            int hLen = RtpPacket.HeaderLength(rtp);
            XorKeystream(_rtpAes, _rtpSalt, Bytes.U32(rtp, 8), roc * 65536 + Bytes.U16(rtp, 2), rtp.AsSpan(hLen));
            return rtp;
        }
    }

    // ── SSRC-aware API ──
    public byte[]? UnprotectRtp(
        ReadOnlySpan<byte> srtp)
    {
        lock (_lock)
        {
            if (srtp.Length < 12 + Suite.RtpTagLen)
            {
                throw new RtpException("short");
            }

            uint ssrc = Bytes.U32(srtp, 8);
            int seq = Bytes.U16(srtp, 2);
            _inbound.TryGetValue(ssrc, out var ib);
            // An unknown SSRC is taken as ROC 0 with index = SEQ. A known one gets its ROC guessed
            // from Sl, so Sl 65500, ROC 3 and SEQ 10 give ROC 4 and index 262154.
            var r = ib is null ? (0L, seq + 0L) : SrtpCrypto.GuessIndex(ib.Sl, ib.Roc, seq);
            // Replayed or too-old indexes are dropped before the HMAC is computed; a first packet
            // from an SSRC has no window yet.
            if (ib is not null && ib.Replay.Check(r.Item2) != ReplayWindow.Verdict.Accept)
            {
                return null;
            }

            // ROC и replay-окно обновляются только после проверки auth-тега (RFC 3711 §3.3.1)
            byte[] pkt = UnprotectRtp(srtp, r.Item1);
            // State for a new SSRC is created only after its tag has verified.
            var inb = ib ?? (_inbound[ssrc] = new In(seq, 0));
            inb.Replay.Commit(r.Item2);
            // The reference only moves forward, so a late reordered packet does not pull Sl and
            // Roc back.
            if (r.Item2 > inb.Roc * 65536 + inb.Sl || ib is null)
            {
                inb.Roc = r.Item1;
                inb.Sl = seq;
            }

            return pkt;
        }
    }

    // ── RTCP ──
    public byte[] ProtectRtcp(
        byte[] rtcp,
        long index)
    {
        lock (_lock)
        {
            var b = (byte[])rtcp.Clone();
            // The first 8 bytes, header and sender SSRC, stay in clear; that SSRC feeds the IV.
            XorKeystream(_rtcpAes, _rtcpSalt, Bytes.U32(rtcp, 4), index, b.AsSpan(8));
            var e = new byte[4];
            // The top bit marks the packet as encrypted, and the low 31 bits carry the index; the
            // tag covers the body plus this word.
            BinaryPrimitives.WriteUInt32BigEndian(e, 0x80000000u | (uint)(index & 0x7FFFFFFF));
            byte[] a = _rtcpMac.ComputeHash([.. b, .. e]);
            return Bytes.Concat(b, e, a.AsSpan(0, Suite.RtcpTagLen));
        }
    }

    public byte[] ProtectRtcp(
        byte[] rtcp)
    {
        lock (_lock)
        {
            long index = _outRtcpIndex;
            // The counter wraps from 0x7FFFFFFF back to 0.
            _outRtcpIndex = (_outRtcpIndex + 1) & 0x7FFFFFFF;
            return ProtectRtcp(rtcp, index);
        }
    }

    public (byte[] rtcp, long index)? UnprotectRtcp(
        ReadOnlySpan<byte> srtcp)
    {
        lock (_lock)
        {
            int tag = Suite.RtcpTagLen;
            // The minimum is an 8-byte header, the 4-byte E/index word and the tag.
            if (srtcp.Length < 12 + tag)
            {
                throw new RtpException("short rtcp");
            }

            // The tag covers the E/index word too, so the index is trusted only after this check.
            byte[] a = _rtcpMac.ComputeHash(srtcp[..^tag].ToArray())[..tag];
            if (!CryptographicOperations.FixedTimeEquals(a, srtcp[^tag..]))
            {
                throw new SrtpAuthException();
            }

            uint word = Bytes.U32(srtcp, srtcp.Length - tag - 4);
            long index = word & 0x7FFFFFFF;
            uint ssrc = Bytes.U32(srtcp, 4);
            if (!_inRtcpReplay.TryGetValue(ssrc, out var rp))
            {
                // Each sending SSRC gets its own 64-entry window on its first authenticated
                // packet.
                _inRtcpReplay[ssrc] = rp = new(64);
            }

            if (rp.Check(index) != ReplayWindow.Verdict.Accept)
            {
                return null;
            }

            rp.Commit(index);
            // The word and the tag are cut off; if the E bit is clear the body is returned as
            // received.
            byte[] body = srtcp[..^(tag + 4)].ToArray();
            if ((word & 0x80000000u) != 0)
            {
                XorKeystream(_rtcpAes, _rtcpSalt, ssrc, index, body.AsSpan(8));
            }

            return (body, index);
        }
    }

    public void Dispose()
    {
        _rtpAes.Dispose();
        _rtcpAes.Dispose();
        _rtpMac.Dispose();
        _rtcpMac.Dispose();
    }

    public override string ToString() => $"SrtpContext({Suite}, ***)";
}
