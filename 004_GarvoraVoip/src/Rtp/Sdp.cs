/*
 * Parses and builds SDP for a single audio stream. Parse splits the text into lines and attaches
 * each a= and c= line to the latest m= section, or to the session before any m=. Decorate then
 * turns each section's attributes into typed fields and inherits the session direction and
 * connection. Negotiate takes the first live audio section of the remote description and chooses a
 * codec, telephone-event, SRTP keys, direction and ptime. It returns Ok, or a 488 Fail with a
 * reason code. Build writes the local description, with rejected placeholder m-lines around the
 * audio one.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Voip.Rtp;

/// <summary>Реестр SDES-suite'ов — data-driven: новый suite = запись sdpName + длины тега.</summary>
public sealed record SrtpSuite(string SdpName, int RtpTagLen, int RtcpTagLen)
{
    /// <summary>
    /// Tag lengths are the bytes of the authentication tag on RTP and RTCP; the _32 suite shortens
    /// only the RTP tag, to 4 bytes.
    /// </summary>
    public static readonly SrtpSuite AesCm128HmacSha1_80 = new("AES_CM_128_HMAC_SHA1_80", 10, 10);
    public static readonly SrtpSuite AesCm128HmacSha1_32 = new("AES_CM_128_HMAC_SHA1_32", 4, 10);

    public static readonly IReadOnlyList<SrtpSuite> All = [AesCm128HmacSha1_80, AesCm128HmacSha1_32];
    /// <summary>
    /// Exact, case-sensitive match on the SDP name; an unknown name gives null.
    /// </summary>
    public static SrtpSuite? Of(string name) => All.FirstOrDefault(s => s.SdpName == name);
    public override string ToString() => SdpName;
}

/// <summary>Мастер-ключ SDES: k(16) || s(14) = 30 байт, отдаётся base64 в SDP.</summary>
public sealed class SrtpMasterKey
{
    public byte[] Key { get; }
    public byte[] Salt { get; }
    public SrtpMasterKey(byte[] key, byte[] salt)
    {
        // Key and salt lengths are fixed at 16 and 14 bytes, the 30-byte layout that
        // ParseKeyParams splits on receive.
        if (key.Length != 16 || salt.Length != 14) throw new ArgumentException("srtp: ключ 16 + соль 14 байт");
        Key = key; Salt = salt;
    }
    /// <summary>
    /// Base64 of the key followed by the salt, as written after inline: in a=crypto.
    /// </summary>
    public string Inline() => Convert.ToBase64String(Key.Concat(Salt).ToArray());
    /// <summary>
    /// Prints no key bytes.
    /// </summary>
    public override string ToString() => "SrtpMasterKey(***)";
    public static SrtpMasterKey Random() => new(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16),
                                                System.Security.Cryptography.RandomNumberGenerator.GetBytes(14));
}

/// <summary>LIMITATION: m-секции подряд, bundle (один m-line с пачкой pt) не поддержан.
/// Профили кроме RTP/AVP и RTP/SAVP отвергаются в negotiate.</summary>
public static class Sdp
{
    /// <summary>
    /// Telephone-event payload types offered for 8 kHz and 48 kHz codecs respectively, as used by
    /// OfferTelephoneEvents.
    /// </summary>
    public const int TePt = 101;
    public const int TePt48K = 110;

    /// <summary>
    /// RFC 3551 static payload types, used when a section lists a pt without its own rtpmap.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, SdpRtpmap> StaticPt = new Dictionary<int, SdpRtpmap>
    {
        [0] = new("PCMU", 8000, 1), [3] = new("GSM", 8000, 1), [4] = new("G723", 8000, 1),
        [8] = new("PCMA", 8000, 1), [9] = new("G722", 8000, 1), [13] = new("CN", 8000, 1),
        [18] = new("G729", 8000, 1),
    };

    /// <summary>
    /// Codecs this side can negotiate, keyed in upper case, each with the clock the remote rtpmap
    /// must match.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> Known = new Dictionary<string, int>
        { ["PCMU"] = 8000, ["PCMA"] = 8000, ["G722"] = 8000, ["OPUS"] = 48000 };

    public static readonly IReadOnlyList<string> SrtpSuites =
        ["AES_CM_128_HMAC_SHA1_80", "AES_CM_128_HMAC_SHA1_32"];
    /// <summary>
    /// Only these remote ptime values are accepted; any other value falls back to the local
    /// setting.
    /// </summary>
    public static readonly IReadOnlyList<int> Ptimes = [10, 20, 30, 40, 60];

    private static readonly HashSet<string> Dirs = ["sendrecv", "sendonly", "recvonly", "inactive"];

    private static readonly Regex Conn = new(@"^IN (IP4|IP6) (\S+)$");
    /// <summary>
    /// Groups are the media type, the port (a /count suffix is skipped), the proto, and the rest as
    /// the format list. For example, "audio 49170 RTP/AVP 0 101" gives audio, 49170, RTP/AVP and "0
    /// 101".
    /// </summary>
    private static readonly Regex MLine = new(@"^(\w+) (\d+)(?:/\d+)? ([A-Za-z/]+) ?(.*)$");
    private static readonly Regex RtpmapRe = new(@"^rtpmap:(\d+) ([^/\s]+)/(\d+)(?:/(\d+))?$");
    private static readonly Regex FmtpRe = new(@"^fmtp:(\d+) (.*)$");
    private static readonly Regex PtimeRe = new(@"^ptime:(\d+)$");
    private static readonly Regex RtcpRe = new(@"^rtcp:(\d+)(?: IN (IP4|IP6) (\S+))?$");
    private static readonly Regex CryptoRe = new(@"^crypto:(\d+) (\S+) (\S+)(?: (.*))?$");
    /// <summary>
    /// Group 1 is the base64 key material; group 2 holds the |-separated trailing fields such as a
    /// lifetime or an MKI.
    /// </summary>
    private static readonly Regex Inline = new(@"^inline:([A-Za-z0-9+/=]+)((?:\|[^|]+)*)$");
    private static readonly Regex Ttl = new(@"/\d+$");
    /// <summary>
    /// The answer mirrors the offer: a peer that only sends gets recvonly back, and the reverse.
    /// </summary>
    private static readonly Dictionary<string, string> AnswerDir = new()
        { ["sendrecv"] = "sendrecv", ["sendonly"] = "recvonly", ["recvonly"] = "sendonly", ["inactive"] = "inactive" };

    // --- parse ---------------------------------------------------------

    private static SdpConnection ParseConn(string v)
    {
        var m = Conn.Match(v);
        if (!m.Success) throw new SdpException("bad c=: " + v);
        return new SdpConnection(m.Groups[1].Value, Ttl.Replace(m.Groups[2].Value, "").ToLowerInvariant());
    }

    public static SdpSession Parse(string raw, bool lenient = true)
    {
        // Strict mode rejects LF-only input; any CRLF in the text satisfies this check.
        if (!lenient && raw.Contains('\n') && !raw.Contains("\r\n"))
            throw new SdpException("SDP must use CRLF");

        // Splitting on both separators and trimming stray CRs lets lenient mode accept either line
        // ending; blank lines are dropped.
        var lines = raw.Split(["\r\n", "\n"], StringSplitOptions.None)
                       .Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0);
        string? o = null;
        SdpConnection? session = null;
        var sessionAttrs = new List<string>();
        var media = new List<SdpMedia>();
        List<string>? cur = null;
        SdpMedia? curMedia = null;
        foreach (var line in lines)
        {
            // Each line must start with a lower-case letter followed by '='. Only m, c, o and a
            // are used; other keys such as v, s and t are read and ignored.
            if (line.Length < 2 || line[1] != '=' || line[0] is < 'a' or > 'z')
                throw new SdpException("bad line: " + line);
            var k = line[0];
            var v = line[2..];
            switch (k)
            {
                case 'm':
                    var mm = MLine.Match(v);
                    if (!mm.Success) throw new SdpException("bad m=: " + v);
                    var attrs = new List<string>();
                    var fmts = mm.Groups[4].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => int.TryParse(x, out var n) ? n : -1).ToList();
                    curMedia = new SdpMedia(mm.Groups[1].Value, int.Parse(mm.Groups[2].Value),
                                            mm.Groups[3].Value, fmts, attrs);
                    // From here on, a= lines go to this section's list; before any m= they go to
                    // sessionAttrs.
                    cur = attrs;
                    media.Add(curMedia);
                    break;
                case 'c':
                    // A c= before the first m= is the session connection; after that it belongs to
                    // the current section.
                    if (curMedia is null) session = ParseConn(v);
                    else curMedia.Connection = ParseConn(v);
                    break;
                case 'o': o = v; break;
                case 'a': (cur ?? sessionAttrs).Add(v); break;
            }
        }
        if (media.Count == 0) throw new SdpException("no m=");
        // Runs once all lines are read, so each section sees the complete session attributes and
        // session connection.
        foreach (var m in media) Decorate(m, sessionAttrs, session);
        return new SdpSession(o, session, sessionAttrs, media);
    }

    private static void Decorate(SdpMedia m, List<string> sessionAttrs, SdpConnection? sessionConn)
    {
        // The session-level direction is the default. A direction attribute in the section
        // overrides it, and the last one wins if there are several.
        m.Direction = sessionAttrs.FirstOrDefault(Dirs.Contains) ?? "sendrecv";
        foreach (var a in m.Attrs)
        {
            if (Dirs.Contains(a)) m.Direction = a;
            else if (a == "rtcp-mux") m.RtcpMux = true;
            else
            {
                Match r;
                // The rtpmap channel count defaults to 1 when there is no /channels part, and a
                // later rtpmap for the same pt replaces an earlier one.
                if ((r = RtpmapRe.Match(a)).Success)
                    m.Rtpmap[int.Parse(r.Groups[1].Value)] =
                        new(r.Groups[2].Value, int.Parse(r.Groups[3].Value),
                            int.TryParse(r.Groups[4].Value, out var ch) ? ch : 1);
                else if ((r = FmtpRe.Match(a)).Success)
                    m.Fmtp[int.Parse(r.Groups[1].Value)] = r.Groups[2].Value.Trim();
                else if ((r = PtimeRe.Match(a)).Success)
                    m.Ptime = int.Parse(r.Groups[1].Value);
                else if ((r = RtcpRe.Match(a)).Success)
                    m.Rtcp = new(int.Parse(r.Groups[1].Value),
                        r.Groups[3].Value?.Length > 0 ? r.Groups[3].Value.ToLowerInvariant() : null);
                else if ((r = CryptoRe.Match(a)).Success)
                    m.Crypto.Add(new(int.Parse(r.Groups[1].Value), r.Groups[2].Value,
                                     r.Groups[3].Value, r.Groups[4].Value));
            }
        }
        // The media-level c= wins; the session c= fills in only when the section has none, and
        // RemoteAddr throws when both are missing.
        m.Connection ??= sessionConn;
    }

    /// <summary>
    /// An rtpmap in the section overrides the static table, so a remapped static pt follows the
    /// section.
    /// </summary>
    public static SdpRtpmap? CodecOf(SdpMedia m, int pt) =>
        m.Rtpmap.GetValueOrDefault(pt) ?? StaticPt.GetValueOrDefault(pt);

    /// <summary>Возвращает (key, salt, session_params) — единственное место, знающее про inline-грамматику.
    /// null = криптоматериал непригоден для этого medium'а (не SRTP-бросок): caller выберет другой tag
    /// или отвергнет m-секцию 488.
    /// LIFETIME: session_params-токены (kdr/UNENCRYPTED_SRCC/…) игнорируются, KDR>0 не поддержан.</summary>
    public static (byte[] key, byte[] salt, string sessionParams)? ParseKeyParams(string kp)
    {
        // Returns null instead of throwing for anything unusable, so PickCrypto can move on to the
        // next crypto line.
        var m = Inline.Match(kp);
        if (!m.Success) return null;
        byte[] raw;
        try { raw = Convert.FromBase64String(m.Groups[1].Value); }
        catch (FormatException) { return null; }
        // reencode-check: C#-декодер терпимее питоновского (lenient base64 принимает \r\n,
        // остаток без паддинга), спорные inline-значения отвергаются как в питоне.
        if (raw.Length != 30 || Convert.ToBase64String(raw) != m.Groups[1].Value) return null;
        string? sp = null;
        // Of the trailing fields, the last one containing ':' (an MKI in len:value form) becomes
        // sessionParams; a lifetime alone leaves it null.
        foreach (var t in m.Groups[2].Value.Split('|', StringSplitOptions.RemoveEmptyEntries))
            if (t.Contains(':')) sp = t;   // MKI вида len:value
        // The key is the first 16 decoded bytes and the salt the remaining 14.
        return (raw[..16], raw[16..30], sp!);
    }

    private static SdpSrtp? PickCrypto(SdpMedia m)
    {
        // Crypto lines are tried in order and the first acceptable one wins; key and salt are
        // returned as lowercase hex.
        foreach (var c in m.Crypto)
        {
            // session-params (m.Crypto[].session_params по RFC 4568) и MKI (len:value,
            // m.Crypto[].key_params MKI) не парсим — при их наличии ни один тег не берётся.
            if (!SrtpSuites.Contains(c.Suite) || c.KeyParams.Contains(';')) continue;
            var ck = ParseKeyParams(c.KeyParams);
            // Any MKI or session parameter makes this tag be skipped rather than partly honoured.
            if (ck is null || ck.Value.sessionParams != null || c.SessionParams.Length > 0) continue;
            return new SdpSrtp(c.Tag, c.Suite, Bytes.Hex(ck.Value.key), Bytes.Hex(ck.Value.salt));
        }
        return null;
    }

    private static bool CanSend(string d) => d is "sendrecv" or "sendonly";
    private static bool CanRecv(string d) => d is "sendrecv" or "recvonly";

    private static SdpRemote RemoteAddr(SdpMedia m)
    {
        // RTCP goes to the RTP port under rtcp-mux, else to the a=rtcp port, else to port + 1;
        // port 4000 with neither gives 4001.
        var conn = m.Connection ?? throw new SdpException("no c=");
        return new(conn.Family, conn.Addr, m.Port,
                   m.RtcpMux ? m.Port : (m.Rtcp?.Port ?? m.Port + 1), m.RtcpMux);
    }

    public static Negotiation Negotiate(string role, RtpLineMedia local, SdpSession remote,
                                       SdpLocalOffer? localOffer = null,
                                       IReadOnlySet<string>? supported = null,
                                       IReadOnlyDictionary<string, int>? clocks = null)
    {
        // By default every Known codec is supported, at its Known clock.
        supported ??= Known.Keys.ToHashSet();
        clocks ??= Known;
        int audioIdx = -1;
        // Only the first audio section with a nonzero port is negotiated; other live sections are
        // just reported by type in selectedMedia.
        for (int i = 0; i < remote.Media.Count; i++)
            if (remote.Media[i].Type == "audio" && remote.Media[i].Port != 0) { audioIdx = i; break; }
        if (audioIdx < 0) return new Negotiation.Fail(488, "no-audio");
        var me = remote.Media[audioIdx];
        var selectedMedia = remote.Media.Where((x, i) => i != audioIdx && x.Port != 0).Select(x => x.Type).ToList();
        // The answerer matches against its configured codec list, filtered to supported names. The
        // offerer matches against what it offered and must pass localOffer.
        var myCodecs = role == "answerer" ? local.CodecList.Select(c => c.ToUpperInvariant()).Where(supported.Contains).ToList()
                                          : (localOffer ?? throw new ArgumentException("offerer без localOffer"))
                                                .Codecs.Select(c => c.Name.ToUpperInvariant()).ToList();

        SdpCodec? codec = null;
        var teByClock = new Dictionary<int, int>();
        // Walks the remote format list in order, so the remote's first choice that is also local
        // and at the expected clock wins. For telephone-event, the first pt seen for each clock is
        // kept.
        foreach (var pt in me.Fmts)
        {
            var cm = CodecOf(me, pt);
            if (cm is null) continue;
            var nameUp = cm.Name.ToUpperInvariant();
            if (nameUp == "TELEPHONE-EVENT") { teByClock.TryAdd(cm.Clock, pt); continue; }
            // Only an exact lowercase "opus" keeps that spelling; other names are upper-cased.
            // Opus is given 2 channels.
            if (codec is null && myCodecs.Contains(nameUp) && clocks.TryGetValue(nameUp, out var ck) && ck == cm.Clock)
                codec = new(cm.Name == "opus" ? "opus" : nameUp, pt, cm.Clock, nameUp == "OPUS" ? 2 : 1, null);
        }
        if (codec is null) return new Negotiation.Fail(488, "no-common-codec");
        // The telephone-event pt must share the chosen codec's clock, so an 8 kHz event does not
        // pair with Opus at 48 kHz.
        int? tePt = teByClock.TryGetValue(codec.Clock, out var t) ? t : null;

        var proto = me.Proto.ToUpperInvariant();
        bool wantSrtp = proto == "RTP/SAVP";
        // Profiles other than RTP/AVP and RTP/SAVP, such as UDP/TLS/RTP/SAVPF, fail here.
        if (!wantSrtp && proto != "RTP/AVP") return new Negotiation.Fail(488, "unsupported-profile");

        SdpSrtp? srtp = null;
        if (wantSrtp)
        {
            srtp = PickCrypto(me);
            if (srtp is null) return new Negotiation.Fail(488, "srtp-unsupported");
        }
        else if (me.Crypto.Count > 0 && local.Srtp != "off")
        {
            // Plain RTP/AVP with a=crypto lines still picks keys unless local SRTP is off; a
            // failed pick just leaves srtp null.
            srtp = PickCrypto(me);
        }
        if (srtp is null && local.Srtp == "sdesMandatory") return new Negotiation.Fail(488, "srtp-required");
        // An offerer that did not offer SRTP drops any keys the remote sent.
        if (role == "offerer" && srtp is not null && localOffer?.Srtp != true) srtp = null;

        bool zeroHost = me.Connection?.Addr is "0.0.0.0" or "::";
        bool canSend, canRecv, isHold;
        string answerDir;
        if (role == "answerer")
        {
            // With a zero host the answer is recvonly, whatever direction was offered.
            answerDir = zeroHost ? "recvonly" : AnswerDir[me.Direction!];
            canSend = CanSend(answerDir) && !zeroHost;
            canRecv = CanRecv(answerDir);
            isHold = zeroHost || me.Direction is "sendonly" or "inactive";
        }
        else
        {
            var my = localOffer!.Direction;
            answerDir = my;   // для буквального offerer это дословный echo офера (RFC 3264 §6.1)
            // The offerer can send only if its own direction allows sending and the remote's
            // allows receiving; receiving needs the reverse.
            canSend = CanSend(my) && CanRecv(me.Direction!) && !zeroHost;
            canRecv = CanRecv(my) && CanSend(me.Direction!);
            isHold = zeroHost || ((me.Direction is "sendonly" or "inactive") && my == "sendrecv");
        }

        // rfc4733 falls back to inband when no matching telephone-event pt was negotiated; other
        // modes pass through unchanged.
        string dtmfMode = local.DtmfMode == "rfc4733" ? (tePt is not null ? "rfc4733" : "inband") : local.DtmfMode;
        // A remote ptime of 25, for example, is not listed, so the local PtimeMs is used.
        int ptime = me.Ptime is int pt0 && Ptimes.Contains(pt0) ? pt0 : local.PtimeMs;
        // The event range defaults to 0-15 when the remote gave no fmtp for the telephone-event
        // pt.
        return new Negotiation.Ok(codec,
            tePt is null ? null : new SdpTelephoneEvent(tePt.Value, me.Fmtp.GetValueOrDefault(tePt.Value) ?? "0-15"),
            dtmfMode, answerDir, canSend, canRecv, isHold, RemoteAddr(me), ptime, srtp,
            selectedMedia, AudioIndex: audioIdx);
    }

    /// <summary>RFC 4733: telephone-event собственный на каждый clock codec'а: 101 для 8000 Гц,
    /// 110 для 48000 Гц (Opus); прочие частоты пропускаются.</summary>
    public static Dictionary<int, int> OfferTelephoneEvents(IEnumerable<SdpCodec> codecs) =>
        codecs.Select(c => c.Clock).Distinct().Where(c => c == 8000 || c == 48000)
              .ToDictionary(c => c, c => c == 8000 ? TePt : TePt48K);

    private static string RtpmapLine(SdpCodec c)
    {
        // The channel suffix appears only above 1: opus at pt 111, 48000 Hz, 2 channels gives
        // "a=rtpmap:111 opus/48000/2", and any fmtp follows on its own line.
        var a = $"a=rtpmap:{c.Pt} {c.Name}/{c.Clock}" + (c.Channels > 1 ? $"/{c.Channels}" : "");
        return a + (c.Fmtp is not null ? $"\r\na=fmtp:{c.Pt} {c.Fmtp}" : "");
    }

    public static string Build(long sessionId, long version, string addr, int port,
        IReadOnlyList<SdpCodec> codecs, int? tePt, string teEvents = "0-16",
        string direction = "sendrecv", int ptimeMs = 20, (int tag, SrtpSuite suite, SrtpMasterKey key)? crypto = null,
        bool? savp = null, bool rtcpMux = false, int? rtcpPort = null,
        IReadOnlyList<string>? mediaOrder = null, int audioIndex = 0, IReadOnlyList<string>? rejectedProtos = null,
        IReadOnlyDictionary<int, int>? tePts = null)
    {
        // The profile is SAVP when savp says so, and otherwise whenever crypto is given.
        bool av = savp ?? crypto is not null;
        // The address family is IP6 when the address contains ':', and IP4 otherwise.
        var fam = addr.Contains(':') ? "IP6" : "IP4";
        var sb = new StringBuilder();
        sb.Append("v=0\r\n");
        sb.Append($"o=- {sessionId} {version} IN {fam} {addr}\r\n");
        sb.Append("s=Garvora Phone\r\n");
        sb.Append($"c=IN {fam} {addr}\r\n");
        sb.Append("t=0 0\r\n");
        int rej = 0;
        var order = mediaOrder ?? ["audio"];
        for (int i = 0; i < order.Count; i++)
        {
            if (i != audioIndex)
            {
                // Non-audio slots are written with port 0 to reject them, taking rejectedProtos in
                // order (RTP/AVP once that list runs out); pt 0 fills the required format field.
                sb.Append($"m={order[i]} 0 {(rejectedProtos is not null && rej < rejectedProtos.Count ? rejectedProtos[rej] : "RTP/AVP")} 0\r\n");
                rej++;
                continue;
            }
            // tePts — почастотный словарь {clock: pt}; tePt — скаляр для 8 kHz.
            if (tePts is null)
            {
                // Without a per-clock dictionary, the scalar tePt is offered only for 8 kHz.
                var te = new Dictionary<int, int>();
                if (tePt is int p1) te[8000] = p1;
                tePts = te;
            }
            // Telephone-event pts are appended after the codec pts, sorted by pt value.
            var tpList = tePts.OrderBy(kv => kv.Value).ToList();
            var pts = codecs.Select(c => c.Pt).Concat(tpList.Select(kv => kv.Value));
            sb.Append($"m=audio {port} {(av ? "RTP/SAVP" : "RTP/AVP")} {string.Join(" ", pts)}\r\n");
            foreach (var c in codecs) sb.Append(RtpmapLine(c)).Append("\r\n");
            foreach (var (cr, pt) in tpList)
                sb.Append($"a=rtpmap:{pt} telephone-event/{cr}\r\na=fmtp:{pt} {teEvents}\r\n");
            if (crypto is { } cx)
                sb.Append($"a=crypto:{cx.tag} {cx.suite.SdpName} inline:{cx.key.Inline()}\r\n");
            // rtcp-mux takes precedence; an explicit a=rtcp is written only when its port differs
            // from port + 1, the port a peer assumes by default.
            if (rtcpMux) sb.Append("a=rtcp-mux\r\n");
            else if (rtcpPort is int rp && rp != port + 1) sb.Append($"a=rtcp:{rp}\r\n");
            sb.Append($"a=ptime:{ptimeMs}\r\n");
            sb.Append($"a={direction}\r\n");
        }
        return sb.ToString();
    }
}
