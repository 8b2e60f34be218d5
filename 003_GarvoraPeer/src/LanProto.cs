using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Peer;

/// <summary>Родной LAN-транспорт (§8): TCP сервис <c>_garvora-p2p._tcp</c>, порт 42917. Envelope, keys-probe/keys и heartbeat — фреймы <c>[len(4)][kind(1)][body]</c>; первый фрейм соединения определяет роль (Envelope или keys-probe).</summary>
public static partial class LanProto
{
    public const string Service = "_garvora-p2p._tcp";
    public const int DefaultPort = 42917;

    public const int KindHeartbeat = 0;
    public const int KindEnvelope = 1;
    public const int KindKeysProbe = 2;
    public const int KindKeys = 3;

    public const int FirstFrameSec = 3;
    public const int HeartbeatSec = 25;
    public const int MaxUnauth = 8;
    public const int MaxUnauthPerSec = 4;
    public const int MaxLive = 16;
    public const int MaxFrame = 16385;

    /// <summary>
    /// The length prefix counts the kind byte as well as the body, so an empty body gives 1; a
    /// 10-byte body gives prefix 11 and a 15-byte frame.
    /// </summary>
    public static byte[] Frame(int kind, byte[]? body = null) => P2pBytes.Concat(P2pBytes.U32(1 + (body?.Length ?? 0)), [(byte)kind], body ?? []);

    /// <summary>Вердикт по накопленному буферу первых байт. <see cref="Verdict.Wait"/> — переспрашивать после следующих байт. Keys-probe принимается только в окне сопряжения и только без тела.</summary>
    public static Verdict FirstFrameVerdict(byte[] b, bool pairWindow)
    {
        if (b.Length < 4) return Verdict.Wait;
        long len = P2pBytes.ReadU32(b, 0);
        // A zero or oversized length closes at once, so waiting for one frame never needs more
        // than 4 + MaxFrame bytes.
        if (len is < 1 or > MaxFrame) return Verdict.Close;
        if (b.Length < 4 + len) return Verdict.Wait;
        // b[4] is in range because len >= 1 and the whole frame is present. Heartbeat or keys as a
        // first frame closes.
        return b[4] switch
        {
            KindEnvelope => Verdict.Envelope,
            KindKeysProbe when pairWindow && len == 1 => Verdict.Keys,
            _ => Verdict.Close,
        };
    }

    /// <summary>Тело keys: signPub, dhPub, длина имени (0..255 байт utf-8), имя. Длину name — байтами (UTF-8), не символами.</summary>
    public static byte[] KeysBody(IP2pIdentity me, string name)
    {
        byte[] nm = P2pBytes.Utf8(name);
        // This cuts by bytes and may split a multi-byte character; UTF8.GetString on the reading
        // side turns a broken tail into U+FFFD.
        if (nm.Length > 255) nm = nm[..255];
        return P2pBytes.Concat(me.SignPub, me.DhPub, [(byte)nm.Length], nm);
    }

    public static (PeerKeys Keys, string Name)? ParseKeysBody(byte[] b)
    {
        // Layout is 65-byte signPub, 65-byte dhPub, a name length byte at offset 130, then the
        // name. An empty name gives 131 bytes, a 5-byte name gives 136.
        if (b.Length < 131) return null;
        int nameLen = b[130];
        // The length must match exactly, so trailing bytes reject the body.
        if (b.Length != 131 + nameLen) return null;
        try
        {
            // An ArgumentException from either key check gives null instead of propagating.
            return (new PeerKeys(P256.CheckPub(b[..65]), P256.CheckPub(b[65..130])), Encoding.UTF8.GetString(b, 131, nameLen));
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>TXT (§8.1): v, nc (nonce), tg (тег маяка с тем же nonce). При Off публикации нет. При All добавляются n (имя) и pm=1.</summary>
    public static Dictionary<string, string>? TxtRecord(byte[] beaconKey, long utcDay, byte[] nc, Visibility visibility, string? name)
    {
        if (visibility == Visibility.Off) return null;
        Dictionary<string, string> txt = new(StringComparer.Ordinal)
        {
            ["v"] = "1",
            ["nc"] = P2pBytes.Hex(nc),
            ["tg"] = P2pBytes.Hex(P2pIds.BeaconTag(beaconKey, utcDay, nc)),
        };
        if (visibility == Visibility.All)
        {
            txt["n"] = name ?? "";
            txt["pm"] = "1";
        }
        return txt;
    }

    /// <summary>Узнавание: nc и tg — по 16 hex-символов; тег сверяется за сегодняшний и вчерашний день.</summary>
    public static TKey? Recognize<TKey>(IReadOnlyDictionary<string, string>? txt, IEnumerable<(TKey Key, byte[] BeaconKey)> peers, long utcDay)
    {
        if (txt == null || txt.GetValueOrDefault("v") != "1"
            || !Hex16().IsMatch(txt.GetValueOrDefault("nc") ?? "") || !Hex16().IsMatch(txt.GetValueOrDefault("tg") ?? ""))
            return default;
        // Indexing is safe here because both keys passed the regex above.
        byte[] nc = P2pBytes.Unhex(txt["nc"]);
        byte[] tg = P2pBytes.Unhex(txt["tg"]);
        foreach ((TKey key, byte[] beaconKey) in peers)
            foreach (long d in new[] { utcDay, utcDay - 1 })
                if (P2pBytes.Eq(P2pIds.BeaconTag(beaconKey, d, nc), tg))
                    return key;
        return default;
    }

    /// <summary>
    /// Only lowercase hex is accepted, and 16 characters decode to 8 bytes.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{16}$")]
    private static partial Regex Hex16();

    public enum Verdict { Close, Envelope, Keys, Wait }
    public enum Visibility { Off, Own, All }
}
