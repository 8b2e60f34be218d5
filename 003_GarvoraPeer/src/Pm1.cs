/*
 * Validates and builds the JSON frames exchanged between a peer and the server, and the byte
 * strings they sign. Parse caps the frame's UTF-8 size, parses it, looks up a schema by the "t"
 * value, checks the sending direction, then runs CheckFields on required and optional fields.
 * Field checks are built from small builders (B64, Arr, Obj) and SchemaKit helpers, and Obj reuses
 * CheckFields, so unknown keys are rejected in nested objects as well. The rest covers the signed
 * auth and put messages, a counter-based proof of work with a solver and a checker, and TURN
 * usernames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Garvora.Peer;
// The v1 peer<->server frames: JSON objects discriminated by "t", each with a
// direction and an exhaustive field set.

public static class Pm1
{
    /// <summary>
    /// Parse compares this against the UTF-8 byte count, not the character count, so multi-byte
    /// text reaches the cap sooner.
    /// </summary>
    public const int MaxFrame = 20480;   // 20 KiB, checked before anything is parsed

	/// <summary>
	/// The value must be a string that decodes, and the decoded length must fall within min..max
	/// inclusive. Key uses B64(65, 65), which means exactly 65 bytes.
	/// </summary>
	private static FieldCheck B64(int min, int max) => new FieldCheck(v =>
		v is string s && P2pBytes.Unb64uOrNull(s) is { } b && b.Length >= min
		    && b.Length <= max);

	/// <summary>
	/// Every element must pass the element check. An empty list passes.
	/// </summary>
	private static FieldCheck Arr(int max, FieldCheck each) => new FieldCheck(v =>
		v is List<object?> l && l.Count <= max && l.All(x => each.Invoke(x)));

	/// <summary>
	/// When opt is omitted it becomes empty, so any key beyond req fails the nested check.
	/// </summary>
	private static FieldCheck Obj(
		Dictionary<string, FieldCheck> req,
		Dictionary<string, FieldCheck>? opt = null)
		=> new FieldCheck(v =>
			v is Dictionary<string, object?> m && CheckFields(m, req, opt ?? new()) == null);

	// "field:<k>" | "extra:<k>" | null. Any key not in the frame's field set is
	// a hard reject: `extra` may not be used to smuggle data.
	private static string? CheckFields(
		Dictionary<string, object?> m,
		Dictionary<string, FieldCheck> req,
		Dictionary<string, FieldCheck> opt)
	{
		// Checks run as required, then extra, then optional, so the reported error is the first
		// failure in that order. A required key that is present with a null value is still passed
		// to its check.
		foreach (var (k, check) in req)
			if (!m.TryGetValue(k, out var x) || !check(x)) return "field:" + k;
		// "t" is exempt because Parse has already matched it against Frames.
		foreach (var k in m.Keys)
			if (k != "t" && !req.ContainsKey(k) && !opt.ContainsKey(k)) return "extra:" + k;
		// An absent optional field is fine. One that is present must pass its check.
		foreach (var (k, check) in opt)
			if (m.TryGetValue(k, out var x) && !check(x)) return "field:" + k;
		return null;
	}

	/// <summary>
	/// The auth push "provider" is checked by exact, case-sensitive membership in this list.
	/// </summary>
	public static readonly IReadOnlyList<string> Providers =
		new[] { "fcm", "apns", "apnsVoip", "hms", "rustore", "wns" };

	/// <summary>
	/// The err frame's "code" must be one of these strings.
	/// </summary>
	public static readonly IReadOnlyList<string> Errors = new[]
	{
		"bad_frame", "bad_sig", "bad_pow", "challenge_expired", "not_registered",
		"banned", "rate_limited", "quota", "too_big", "bad_envelope", "expired",
		"not_allowed", "box_full", "turn_quota", "turn_budget", "contour_disabled",
		"internal",
	};

	private static readonly FieldCheck Key = B64(65, 65);
	private static readonly FieldCheck Peer = new FieldCheck(v =>
		P2pIds.ParsePeerIdOrNull(v) != null);
	/// <summary>
	/// Range 0..4294967295 inclusive.
	/// </summary>
	private static readonly FieldCheck U32v = SchemaKit.IntIn(0, 0xffffffffL);
	/// <summary>
	/// The value must decode, be no longer than Envelope.MaxEnvelope, and have a header that
	/// Envelope.HeaderOrNull accepts.
	/// </summary>
	private static readonly FieldCheck Env = new FieldCheck(v =>
		v is string s && P2pBytes.Unb64uOrNull(s) is var b
		    && b != null && b.Length <= Envelope.MaxEnvelope
		    && Envelope.HeaderOrNull(b) != null);
	/// <summary>
	/// TURN credentials allow at most 6 URLs of up to 200 characters each, with ttl between 1 and
	/// 3600.
	/// </summary>
	private static readonly FieldCheck Creds = Obj(SchemaKit.F(
		("urls", Arr(6, SchemaKit.Str(200))),
		("username", SchemaKit.Str(128)),
		("credential", SchemaKit.Str(128)),
		("ttl", SchemaKit.IntIn(1, 3600))));

	/// <summary>
	/// Dir is compared with Parse's dir argument. Frames the peer sends, such as hello and auth,
	/// use 'c', and the server's replies use 's'.
	/// </summary>
	private sealed record FrameSchema(
		char Dir,
		Dictionary<string, FieldCheck> Req,
		Dictionary<string, FieldCheck>? Opt = null);

	/// <summary>
	/// Ordinal comparer, so a frame type must match exactly, including case.
	/// </summary>
	private static readonly Dictionary<string, FrameSchema> Frames =
		new Dictionary<string, FrameSchema>(StringComparer.Ordinal)
		{
			["hello"] = new FrameSchema('c', SchemaKit.F(
				("v", SchemaKit.IntIn(1, 1)),
				("signPub", Key),
				("dhPub", Key),
				("app", Obj(SchemaKit.F(
					("platform", SchemaKit.OneOf("android", "ios", "windows", "linux")),
					("ver", SchemaKit.Str(32)))))),
				SchemaKit.F(("guest", SchemaKit.Bool))),
			["challenge"] = new FrameSchema('s', SchemaKit.F(
				("nonce", B64(32, 32)), ("aud", SchemaKit.Str(64)), ("exp", U32v)),
				SchemaKit.F(("pow", Obj(SchemaKit.F(("bits", SchemaKit.IntIn(0, 28))))))),
			["auth"] = new FrameSchema('c', SchemaKit.F(
				("sig", B64(64, 64))),
				SchemaKit.F(
					("pow", B64(8, 8)),
					("push", Obj(SchemaKit.F(
						("provider", new FieldCheck(v =>
							v is string s && Providers.Contains(s))),
						("token", SchemaKit.Str(4096))),
						SchemaKit.F(("env", SchemaKit.OneOf("prod", "sandbox"))))),
					("strangers", SchemaKit.Bool))),
			["ok"] = new FrameSchema('s', SchemaKit.F(
				("peerId", Peer), ("hb", SchemaKit.IntIn(10, 600)),
				("reconnectAt", U32v)),
				SchemaKit.F(
					("stun", Arr(4, SchemaKit.Str(200))),
					("limits", Obj(new(), SchemaKit.F(
						("putPerMin", SchemaKit.IntIn(1, 10000)),
						("ringPerHour", SchemaKit.IntIn(1, 10000)),
						("turnSecPerDay", SchemaKit.IntIn(0, 86400))))))),
			["allow"] = new FrameSchema('c', new(),
				SchemaKit.F(
					("add", Arr(60, Peer)),
					("remove", Arr(60, Peer)))),
			["allow.ok"] = new FrameSchema('s', SchemaKit.F(
				("n", SchemaKit.IntIn(0, 60)))),
			["pairwin"] = new FrameSchema('c', SchemaKit.F(
				("h", B64(32, 32)), ("ttl", SchemaKit.IntIn(1, 300)))),
			["put"] = new FrameSchema('c', SchemaKit.F(("env", Env))),
			["put.ok"] = new FrameSchema('s', SchemaKit.F(
				("msgId", B64(16, 16)),
				("reach", SchemaKit.OneOf("live", "push", "queued", "none")))),
			["dlv"] = new FrameSchema('s', SchemaKit.F(("env", Env))),
			["ack"] = new FrameSchema('c', SchemaKit.F(("msgId", B64(16, 16)))),
			["turn"] = new FrameSchema('c', SchemaKit.F(("callId", SchemaKit.Str(22)))),
			["turn.ok"] = new FrameSchema('s', SchemaKit.F(
				("self", Creds), ("peer", Creds), ("quotaSec", SchemaKit.IntIn(0, 86400)))),
			["ping"] = new FrameSchema('c', new()),
			["pong"] = new FrameSchema('s', new()),
			["bye"] = new FrameSchema('c', new(),
				SchemaKit.F(("revoke", SchemaKit.Bool))),
			["err"] = new FrameSchema('s', SchemaKit.F(
				("code", new FieldCheck(v =>
					v is string s && Errors.Contains(s)))),
				SchemaKit.F(("ref", SchemaKit.Str(32)), ("retryAfter", SchemaKit.IntIn(0, 86400)))),
		};

	/// <summary>
	/// Returns either the parsed body or an error code, never both. A null dir skips the direction
	/// check.
	/// </summary>
	public static (Dictionary<string, object?>? Body, string? Error) Parse(
		string text, char? dir)
	{
		// The size check comes first so an oversized frame is rejected without being parsed.
		if (Encoding.UTF8.GetByteCount(text) > MaxFrame)
			return (null, "too_big");
		var m = PJson.ParseObject(text);
		if (m == null) return (null, "bad_frame:json");
		// An unknown type and a frame sent in the wrong direction (next line) return the same
		// error.
		if (m.GetValueOrDefault("t") is not string t || !Frames.TryGetValue(t, out var fs))
			return (null, "bad_frame:type");
		if (dir is { } d && fs.Dir != d) return (null, "bad_frame:type");
		// Errors take the form "bad_frame:field:sig" or "bad_frame:extra:foo".
		if (CheckFields(m, fs.Req, fs.Opt ?? new()) is { } bad)
			return (null, "bad_frame:" + bad);
		return (m, null);
	}

	/// <summary>
	/// Pairs are applied in order, so a later duplicate key, including "t", overwrites the earlier
	/// value.
	/// </summary>
	public static string Encode(string t, params (string, object?)[] kv)
	{
		var m = PJson.Obj(("t", t));
		foreach (var (k, v) in kv) m[k] = v;
		return PJson.Encode(m);
	}

	/// <summary>
	/// The layout is a fixed label, aud, a newline, the nonce, the raw peer id, and one guest byte
	/// (1 or 0). This binds the signature to the audience and the guest choice.
	/// </summary>
	public static byte[] AuthMessage(string aud, byte[] nonce, byte[] peerId, bool guest)
	{
		return P2pBytes.Concat(
			P2pBytes.Utf8("garvora-p2p/v1 pm-auth\n"), P2pBytes.Utf8(aud),
			P2pBytes.Utf8("\n"), nonce, peerId, new[] { (byte)(guest ? 1 : 0) });
	}

    /// <summary>
    /// The signer uses its own PeerId. VerifyAuth recomputes the id from signPub and dhPub, so a
    /// signature verifies only if those keys derive the same id.
    /// </summary>
    public static byte[] SignAuth(IP2pIdentity me, string aud, byte[] nonce, bool guest)
        => me.Sign(AuthMessage(aud, nonce, me.PeerId, guest));

    public static bool VerifyAuth(byte[] signPub, byte[] dhPub,
        string aud, byte[] nonce, bool guest, byte[] sig)
    {
        try
        {
            return P256.VerifyRaw(signPub,
                AuthMessage(aud, nonce, P2pIds.PeerIdRaw(signPub, dhPub), guest), sig);
        }
        catch (ArgumentException)
        {
            // An invalid signPub throws ArgumentException, which is reported as a failed
            // verification instead of propagating.
            return false;   // off-curve signPub
        }
    }

	/// <summary>
	/// The hash covers a fixed label, the challenge nonce, signPub and the 8-byte counter, so a
	/// solution is tied to one key and one challenge.
	/// </summary>
	public static byte[] PowHash(byte[] nonce, byte[] signPub, byte[] c)
		=> Hkdf.Sha256(P2pBytes.Utf8("garvora-p2p/v1 pow"), nonce, signPub, c);

	/// <summary>
	/// Counts leading zero bits across the bytes. For bytes 00 00 1F: 8 + 8 + (27 - 24) = 19.
	/// All-zero input gives 8 times its length.
	/// </summary>
	public static int LeadingZeroBits(ReadOnlySpan<byte> h)
	{
		int n = 0;
		foreach (var b in h)
		{
			if (b == 0) n += 8; else { n += BitOperations.LeadingZeroCount((uint)b) - 24; break; }
		}
		return n;
	}

	/// <summary>
	/// The counter must be exactly 8 bytes. With bits = 0 any 8-byte counter passes.
	/// </summary>
	public static bool PowOk(byte[] nonce, byte[] signPub, byte[] c, int bits)
		=> c.Length == 8 && LeadingZeroBits(PowHash(nonce, signPub, c)) >= bits;

	/// <summary>
	/// Counts an 8-byte big-endian counter up from zero until it passes <see cref="PowOk"/>.
	/// </summary>
	public static byte[] PowSolve(byte[] nonce, byte[] signPub, int bits)
	{
		// The same buffer is rewritten on each try and returned once it passes. The loop has no
		// bound, so the cost roughly doubles with each extra required bit.
		var c = new byte[8];
		for (ulong i = 0; ; i++)
		{
			System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(c, i);
			if (PowOk(nonce, signPub, c, bits)) return c;
		}
	}

	/// <summary>
	/// ts is written with the invariant culture, so it is plain decimal digits. The envelope goes
	/// in as a Sha256 hash rather than raw bytes.
	/// </summary>
	public static byte[] PutRequestMessage(string aud, long ts, byte[] nonce, byte[] env)
		=> P2pBytes.Concat(
			P2pBytes.Utf8("garvora-p2p/v1 pm-put\n"), P2pBytes.Utf8(aud), P2pBytes.Utf8("\n"),
			P2pBytes.Utf8(ts.ToString(System.Globalization.CultureInfo.InvariantCulture)),
			P2pBytes.Utf8("\n"), nonce, Hkdf.Sha256(env));

	public static string PutRequestBody(
		IP2pIdentity me, string aud, long ts, byte[] env, byte[]? nonce = null)
	{
		// Uses a fresh 16-byte random nonce unless the caller supplies one.
		var n = nonce ?? P2pBytes.Random(16);
		return PJson.Encode(PJson.Obj(
			("env", P2pBytes.B64u(env)),
			("signPub", P2pBytes.B64u(me.SignPub)),
			("dhPub", P2pBytes.B64u(me.DhPub)),
			("ts", ts),
			("nonce", P2pBytes.B64u(n)),
			("sig", P2pBytes.B64u(me.Sign(PutRequestMessage(aud, ts, n, env))))));
	}

	/// <summary>
	/// peerIdText needs at least 10 characters and callId at least 8; otherwise Substring throws.
	/// For example, expires 1234 gives "1234:p2p-" followed by characters 2–9 of the peer id, "-",
	/// and the first 8 characters of callId.
	/// </summary>
	public static string TurnUsername(long expires, string peerIdText, string callId)
		=> $"{expires.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
		   + $":p2p-{peerIdText.Substring(2, 8)}-{callId.Substring(0, 8)}";
}
