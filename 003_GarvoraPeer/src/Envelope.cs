/*
 * Builds and opens version-1 peer-to-peer envelopes: a plaintext header, a 65-byte HPKE
 * encapsulated key, then ciphertext with tag. Seal pads the JSON payload and writes a header that
 * names the sender in one of two ways: a per-message tag derived from a shared pair key, or its
 * full public keys. It then encrypts with the header as associated data. Open runs the reverse
 * path: size and header checks, recipient and time window, sender lookup, replay check,
 * decryption, unpadding, and only then records the message id. Both sides put the recipient id
 * before the sender id in the HKDF info.
 */
using System.Security.Cryptography;
using System.Text;
using Garvora.Voip;

namespace Garvora.Peer;

/// <summary>
/// P2P-конверт v1: <c>header‖hpke_enc‖ct‖tag</c>.
/// HKDF info = "garvora-p2p/v1 env" ‖ to ‖ from_id (id пары асимметричен).
/// </summary>
public static class Envelope
{
    /// <summary>
    /// FlagKeys is bit 0 of header byte 2; when it is set, the sender field holds full keys instead
    /// of a tag.
    /// </summary>
    public const int Version = 1, FlagKeys = 1;
    public const int MaxEnvelope = 16 * 1024, MaxRingPlaintext = 512, PadBlock = 64;
    public const int EncLen = 65;
    /// <summary>
    /// The header has 42 fixed bytes (version, class, flags, zero byte, 16-byte msgId, 4-byte ts,
    /// 2-byte ttl, 16-byte recipient). An 8-byte sender tag follows, for 50 in total, or 130 bytes
    /// of sender keys, for 172.
    /// </summary>
    public const int HdrTagLen = 50, HdrKeysLen = 172;
    /// <summary>
    /// Allowed clock skew in seconds, applied to both the future bound and the expiry bound.
    /// </summary>
    public const long SkewSec = 60;
    private const string InfoLabel = "garvora-p2p/v1 env";

    public static byte[] BuildHeader(EnvClass cls, byte[] msgId, long ts, int ttl,
                                     byte[] to, byte[]? fromTag, byte[]? fromKeys)
    {
        // Exactly one sender form must be given, and the flag byte is set from whichever one is
        // non-null.
        if (fromTag is null == (fromKeys is null))
            throw new ArgumentException("нужно ровно одно: fromTag или fromKeys");
        if (msgId.Length != 16 || to.Length != 16)
            throw new ArgumentException("msgId/to — 16 байт");
        return P2pBytes.Concat(
            [1, (byte)cls.Id, (byte)(fromKeys is not null ? FlagKeys : 0), 0],
            msgId, P2pBytes.U32(ts), P2pBytes.U16(ttl), to, fromKeys ?? fromTag!);
    }

    // Парсит ЗАГОЛОВОК без расшифровки: routing-поля, байты для AAD и HPKE.
    public static (Header? Hdr, string Reason) ParseHeader(byte[] b)
    {
        // The shortest valid envelope is a tag header, the encapsulated key and 16 more bytes, so
        // 131 bytes. The length is checked again once the flag reveals the real header size.
        if (b.Length < HdrTagLen + EncLen + 16)
            return (null, "format");
        if (b[0] != Version) return (null, "version");
        var cls = EnvClass.OfId(b[1]);
        if (cls is null) return (null, "format");
        // Only bit 0 of the flag byte may be set and byte 3 must be zero, so unknown flags are
        // refused rather than ignored.
        if ((b[2] & ~FlagKeys) != 0 || b[3] != 0) return (null, "format");    // биты 1..7/прочий MUST быть 0
        bool fromKeys = (b[2] & FlagKeys) != 0;
        int hdrLen = fromKeys ? HdrKeysLen : HdrTagLen;
        if (b.Length < hdrLen + EncLen + 16) return (null, "format");
        return (new Header(
            Cls: cls, Kf: fromKeys,
            MsgId: b[4..20],
            Ts: P2pBytes.ReadU32(b, 20),
            Ttl: P2pBytes.ReadU16(b, 24),
            To: b[26..42],
            FromTag: fromKeys ? null : b[42..HdrTagLen],
            FromKeys: fromKeys ? b[42..HdrKeysLen] : null,
            Head: b[..hdrLen],
            Enc: b[hdrLen..(hdrLen + EncLen)],
            Ct: b[(hdrLen + EncLen)..]), null!);
    }

    public static Header? HeaderOrNull(byte[] b) => ParseHeader(b).Hdr;

    public static byte[] InfoOf(byte[] to, byte[] fromPeer)
        => P2pBytes.Concat(P2pBytes.Utf8(InfoLabel), to, fromPeer);

    public static byte[] Pad(string json)
    {
        var u = P2pBytes.Utf8(json);
        if (u.Length > 0xFFFF) throw new ArgumentException("JSON длиннее 65535 байт");
        int t = 2 + u.Length;
        // Example: a 100-byte JSON gives t = 102 and 102 % 64 = 38, so 26 zero bytes follow and
        // the result is 128 bytes. When t is already a multiple of 64, the outer modulo makes the
        // padding zero.
        return P2pBytes.Concat(P2pBytes.U16(u.Length), u, new byte[(PadBlock - t % PadBlock) % PadBlock]);
    }

    public static string? Unpad(byte[] pt)
    {
        // Rejects anything Pad could not have produced: a length that is not a block multiple, a
        // declared length past the buffer, non-zero padding, or invalid UTF-8.
        if (pt.Length < 2 || pt.Length % PadBlock != 0) return null;
        int n = P2pBytes.ReadU16(pt, 0);
        if (2 + n > pt.Length) return null;
        for (int i = 2 + n; i < pt.Length; i++) if (pt[i] != 0) return null;
        try
        {
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(pt, 2, n);
        }
        catch (DecoderFallbackException) { return null; }
    }

    public static string TimeVerdict(EnvClass cls, long ts, int ttl, long now)
    {
        // Example: ts = 1000 and ttl = 300 give "ok" up to now = 1360 and "expired" from 1361. A
        // ts more than 60 s ahead of now is "future".
        if (ttl < 1 || ttl > cls.TtlMax) return "ttl";
        if (ts > now + SkewSec) return "future";
        return now > ts + ttl + SkewSec ? "expired" : "ok";
    }

    public static byte[] Seal(IP2pIdentity me, PeerKeys peer, byte[]? pairKey,
                              EnvClass cls, byte[] msgId, long ts, int ttl,
                              string json, IDhKey? eph = null)
    {
        var pt = Pad(json);
        if (cls == EnvClass.Ring && pt.Length > MaxRingPlaintext)
            throw new ArgumentException("ring: открытый текст > 512 Б (push)");
        // Without a pair key the header carries the sender's full keys, and only classes whose
        // KeysAllowed is set may be sent that way.
        if (pairKey is null && !cls.KeysAllowed)
            throw new ArgumentException("класс " + cls.Wire + " не шлётся незнакомцу");
        var header = BuildHeader(cls, msgId, ts, ttl, peer.PeerId,
                                 pairKey is null ? null : P2pIds.FromTag(pairKey, msgId),
                                 pairKey is null ? me.Keys : null);
        // The recipient id comes first in the info, matching what Open rebuilds from the header's
        // To field and the resolved sender.
        var sealed_ = Hpke.Seal(peer.DhPub, InfoOf(peer.PeerId, me.PeerId), header, pt,
                                eph ?? SoftDhKey.Random(), me.DhKey);
        byte[] e = P2pBytes.Concat(header, sealed_.Enc, sealed_.Ct);
        if (e.Length > MaxEnvelope) throw new ArgumentException("конверт > 16 КиБ");
        return e;
    }

    public static Opened Open(byte[] buf, IP2pIdentity me, IReadOnlyCollection<PairedKeys> peers,
                              long now, OpenPolicy policy, ReplayCache? replay)
    {
        if (buf.Length > MaxEnvelope) return new Opened.Fail("too_big");
        var (h, why) = ParseHeader(buf);
        if (h is null) return new Opened.Fail(why!);
        if (!P2pBytes.Eq(h.To, me.PeerId)) return new Opened.Fail("not_for_me");
        if (TimeVerdict(h.Cls, h.Ts, h.Ttl, now) is not "ok" and var v)
            return new Opened.Fail(v);

        byte[] defaultSender, senderDh;
        bool known;
        PeerKeys senderKeys;
        if (h.Kf)
        {
            if (!h.Cls.KeysAllowed) return new Opened.Fail("unknown_sender");
            PeerKeys k;
            try
            {
                // The 130-byte keys field splits into its first 65 and remaining 65 bytes; an
                // ArgumentException from the constructor becomes "format".
                k = new PeerKeys(h.FromKeys![..EncLen],
                                 h.FromKeys![EncLen..130]);
            }
            catch (ArgumentException) { return new Opened.Fail("format"); }
            var chosen = peers.FirstOrDefault(x => P2pBytes.Eq(x.PeerId, k.PeerId));
            known = chosen is not null;
            // A sender that is not in the peer list gets through only when the policy flag for its
            // class is on: PairWindow for Pair, StrangersShow for every other class.
            if (chosen is null &&
                !(h.Cls == EnvClass.Pair ? policy.PairWindow : policy.StrangersShow))
                return new Opened.Fail("unknown_sender");
            defaultSender = k.PeerId; senderDh = k.DhPub; senderKeys = k;
        }
        else
        {
            // A tag header is matched by recomputing each paired peer's tag for this msgId, so the
            // cost grows with the number of peers.
            var p = peers.FirstOrDefault(x => P2pBytes.Eq(P2pIds.FromTag(x.PairKey, h.MsgId), h.FromTag!));
            if (p is null) return new Opened.Fail("unknown_sender");
            defaultSender = p.PeerId; senderDh = p.Keys.DhPub; known = true; senderKeys = p.Keys;
        }
        // The replay check runs before decryption, so a duplicate costs no HPKE work.
        if (replay is not null && replay.Seen(defaultSender, h.MsgId, now))
            return new Opened.Fail("dup");

        byte[] pt;
        try
        {
            pt = Hpke.Open(h.Enc, me.DhKey, InfoOf(h.To, defaultSender),
                           h.Head, h.Ct, senderDh);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return new Opened.Fail("auth");
        }
        var json = Unpad(pt);
        if (json is null) return new Opened.Fail("format");
        // The id is recorded only after decryption and unpadding succeed, so an envelope that
        // fails authentication never enters the cache.
        replay?.Record(defaultSender, h.MsgId, h.Ts, h.Ttl, now);
        return new Opened.Ok(h.Cls, h.MsgId, h.Ts, h.Ttl, defaultSender, known, senderKeys, json);
    }

    /// <summary>
    /// Head is the raw header bytes, passed unchanged as associated data in Open. Enc is the 65
    /// bytes after the header, and Ct is everything after that, tag included.
    /// </summary>
    public sealed record Header(
        EnvClass Cls, bool Kf, byte[] MsgId, long Ts, int Ttl, byte[] To,
        byte[]? FromTag, byte[]? FromKeys, byte[] Head, byte[] Enc, byte[] Ct);
}
