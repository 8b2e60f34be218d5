/*
 * Verifies and decodes signed route manifests. A token is split into three base64url parts, and
 * the header must name ES256 and the expected type. The signing key is found by its kid among the
 * active trust key and its successors, and the P-256 signature over the first two parts is checked
 * before the payload is parsed. The payload is then checked against the tenant, the validity
 * window and the stored machineEpoch/rev sequence, and a new trust record is returned for the
 * caller to keep. TryVerify turns failures into codes; PayloadOf reads the payload with no checks
 * at all.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Voip;

/// <summary>
/// Манифест маршрутов клиента (<c>transport.v1</c>). Версия 1 — компактный JWS
/// (<c>typ garvora-transport+jws</c>) на ECDSA P-256: {header}.{payload}.{signature}.
///
/// Подпись проверяется только ключами из заякоренного <see cref="TransportTrust"/>;
/// проверка отката/последовательности — без сети.
/// </summary>
public static class TransportManifests
{
    /// <summary>Тип JWS — часть подписанного заголовка.</summary>
    public const string Typ = "garvora-transport+jws";

    /// <summary>Жёсткий потолок размера токена. Выше — отказ до декода.</summary>
    public const int MaxToken = 6144;

    /// <summary>
    /// Drift allowed on each side of the window: with now 10:00, notBefore 10:04 is accepted (10:05
    /// is not earlier than 10:04), while notBefore 10:06 is rejected.
    /// </summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Pin fingerprints must be exactly 64 lowercase hex characters; uppercase hex fails.
    /// </summary>
    private static readonly Regex Hex64 = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Unpadded base64url alphabet; the empty string also matches.
    /// </summary>
    private static readonly Regex B64u = new("^[A-Za-z0-9_-]*$", RegexOptions.CultureInvariant);
    private const string P256Oid = "1.2.840.10045.3.1.7";

    /// <summary>Проверить токен: подпись + разбор + полная последовательность. Бросает
    /// <see cref="TransportManifestException"/> с кодом/причиной; успех — манифест и новый trust
    /// (для сохранения).</summary>
    public static (TransportManifest Manifest, TransportTrust Trust) Verify(
        string token, TransportTrust trust, DateTimeOffset now)
    {
        // Without an active key nothing can be verified, so this fails before the token is even
        // looked at.
        if (string.IsNullOrEmpty(trust.Key)) throw Fail("no_trust", "нет доверенного identity (нужен cloud bootstrap)");
        // The size cap is applied before splitting and decoding, so an oversized token costs no
        // parsing work.
        if (token.Length > MaxToken) throw Fail("malformed", $"длина {token.Length}");
        var parts = token.Split('.');
        if (parts.Length != 3) throw Fail("malformed", "не компактный JWS");

        // header
        var hb = DecodeB64u(parts[0]);
        var pb = DecodeB64u(parts[1]);
        var sig = DecodeB64u(parts[2]);
        // An empty part decodes to an empty array and passes here, but it fails later: an empty
        // header fails the header check, and an empty signature fails the length check.
        if (hb == null || pb == null || sig == null) throw Fail("malformed", "base64url");
        string? alg = null; string? kid = null; string? typ = null;
        try
        {
            // A header that is not JSON, or not an object, leaves all three fields null, and the
            // next check turns that into bad_alg.
            if (JsonNode.Parse(hb) is JsonObject h) { alg = Str(h, "alg"); kid = Str(h, "kid"); typ = Str(h, "typ"); }
        }
        catch (JsonException) { }
        if (alg != "ES256" || typ != Typ) throw Fail("bad_alg", "заголовок");

        // ключи доверия: активный и преемники по отпечатку
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys are indexed by kid, the lowercase hex SHA-256 of their DER. The active key is added
        // first and TryAdd keeps it if a successor has the same kid. Keys that do not decode as
        // P-256 SPKI are left out.
        var active = Spki(trust.Key);
        if (active != null) keys[active.Kid] = trust.Key;
        foreach (var s in trust.Successors)
            if (Spki(s) is { } su) keys.TryAdd(su.Kid, s);
        // signerSpki is the stored base64url string, not the DER.
        if (kid == null || !keys.TryGetValue(kid, out var signerSpki)) throw Fail("unknown_key", "kid не доверен");
        // подписант не равен активному ключу — это преемник
        var succession = signerSpki != trust.Key;

        var spki = Spki(signerSpki) ?? throw Fail("unknown_key", "ключ");
        // IEEE P1363 (R||S), не DER.
        if (sig.Length != 64) throw Fail("bad_signature", $"подпись {sig.Length} байт");
        bool ok;
        using (var ec = ECDsa.Create())
        {
            // The signed input is the ASCII text of the header and payload exactly as received,
            // joined by a dot, so any change to the encoded text breaks verification.
            ec.ImportSubjectPublicKeyInfo(spki.Der, out _);
            ok = ec.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), sig,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        if (!ok) throw Fail("bad_signature", "подпись не сходится");

        // разбор (только после подписи)
        var m = ParsePayload(pb) ?? throw Fail("malformed", "полезная нагрузка");
        // Exact string comparison with the trusted key string that passed the signature check.
        if (m.IdentityKey != signerSpki) throw Fail("key_mismatch", "identityKey полезной нагрузки ≠ подписанту");
        // An empty stored tenant accepts any tenant, and the new trust then records the one
        // accepted.
        if (trust.Tenant != "" && m.Tenant != trust.Tenant)
            throw Fail("wrong_tenant", "чужая точка");
        var me = Counter(m.MachineEpoch);
        var rev = Counter(m.Rev);
        // -1 marks a value Counter rejected: not plain unsigned digits, or too large for a long.
        if (me < 0 || rev < 0) throw Fail("malformed", "machineEpoch/rev не счётчики");
        var nb = ParseTime(m.NotBefore);
        var na = ParseTime(m.NotAfter);
        // Both timestamps must parse, and notAfter must be strictly later than notBefore.
        if (nb is not { } nbt || na is not { } nat || na <= nbt)
            throw Fail("malformed", "notBefore/notAfter");
        if (now + ClockSkew < nbt) throw Fail("not_yet_valid", "notBefore " + m.NotBefore);
        if (now - ClockSkew > nat) throw Fail("expired", "notAfter " + m.NotAfter);

        // полная версионная последовательность
        var te = Counter(trust.MachineEpoch);
        // An empty stored counter gives -1, so any valid first manifest passes the sequence checks
        // below.
        var tr = Counter(trust.Rev);
        // Example with a stored epoch of 3 and rev of 10: epoch 2 fails; epoch 3 with rev 9 fails;
        // epoch 3 with rev 10 passes only with the identical payload text; epoch 4 passes with any
        // rev. A successor signer needs epoch 4 or higher.
        if (me < te) throw Fail("epoch_rollback", "machineEpoch " + m.MachineEpoch + " < принятой " + trust.MachineEpoch);
        // преемник обязан поднять machineEpoch
        if (succession && me <= te) throw Fail("successor_epoch", "преемник с machineEpoch " + m.MachineEpoch + " ≤ " + trust.MachineEpoch);
        // один machineEpoch: откат rev запрещён; тот же rev разрешён только идентично
        if (me == te && rev < tr) throw Fail("rev_rollback", "rev " + m.Rev + " < принятого " + trust.Rev);
        // This compares the raw base64url payload text, so an equivalent payload that is encoded
        // differently still conflicts. When no payload is stored, the check is skipped.
        if (me == te && rev == tr && !string.IsNullOrEmpty(trust.Payload) && trust.Payload != parts[1])
            throw Fail("rev_conflict", "тот же rev " + m.Rev + " с другим содержимым");
        // Every listener needs a port in 1..65535 and at least one pin. A port missing from the
        // payload was parsed as 0, so it fails here.
        foreach (var lst in m.Listeners)
        {
            if (lst.Port is <= 0 or > 65535 || lst.Pins.Count == 0)
                throw Fail("malformed", "слушатель " + lst.Name);
            foreach (var p in lst.Pins)
                if (!Hex64.IsMatch(p.Sha256) || p.State is not ("current" or "next"))
                    throw Fail("malformed", "пин слушателя " + lst.Name);
        }

        // новый trust: сохранённые преемники + объявленный в манифесте
        var succ = succession ? new List<string>() : [.. trust.Successors];
        // A successor equal to the signer is ignored. Any other successor must decode as P-256
        // SPKI, or the whole manifest fails. After a succession the old successors are dropped,
        // and only the newly declared one is kept.
        if (!string.IsNullOrEmpty(m.Successor) && m.Successor != signerSpki)
        {
            if (Spki(m.Successor) == null) throw Fail("malformed", "successor");
            if (!succ.Contains(m.Successor)) succ.Add(m.Successor);
        }
        // The signer becomes the active key. The raw payload text is stored for the same-rev
        // comparison on the next call.
        return (m, new TransportTrust(m.Tenant, signerSpki, succ, m.Rev, m.MachineEpoch, parts[1]));
    }

    /// <summary>Без исключений: код отказа вместо исключения.</summary>
    public static (TransportManifest? Manifest, TransportTrust Trust, string? Code) TryVerify(
        string token, TransportTrust trust, DateTimeOffset now)
    {
        // On failure the trust passed in is returned unchanged, so the returned trust can be
        // stored in either case. A CryptographicException from key import is reported as
        // bad_signature.
        try
        {
            var (m, t) = Verify(token, trust, now);
            return (m, t, null);
        }
        catch (TransportManifestException e) { return (null, trust, e.Code); }
        catch (CryptographicException) { return (null, trust, "bad_signature"); }
    }

    /// <summary>Полезная нагрузка подписанного токена без проверки подписи — для отображения и
    /// записи причины отказа в журнал.</summary>
    public static TransportManifest? PayloadOf(string token)
    {
        // There is no size, signature, tenant or sequence check, so the result must not be treated
        // as verified.
        var parts = token.Split('.');
        byte[]? pb;
        return parts.Length == 3 && (pb = DecodeB64u(parts[1])) != null ? ParsePayload(pb) : null;
    }

    /// <summary>Метка времени ISO 8601 (обязательно с <c>T</c>); без смещения считается UTC.</summary>
    internal static DateTimeOffset? ParseTime(string? s) =>
        s is { Length: > 0 } && s.Contains('T') && DateTimeOffset.TryParse(s,
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var d) ? d : null;

    /// <summary>machineEpoch/rev как счётчик: чистые цифры без знака; иначе -1.</summary>
    private static long Counter(string? s) =>
        s is { Length: > 0 } && PaWire.Counter.IsMatch(s)
            && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1;

    /// <summary>
    /// Bad input makes this return null rather than throw: non-object JSON, a version other than 1,
    /// or a listener or pin that is not an object. Missing string fields become empty strings,
    /// except machineId, successor and a pin's notAfter, which stay null.
    /// </summary>
    private static TransportManifest? ParsePayload(byte[] pb)
    {
        JsonObject o;
        try
        {
            if (JsonNode.Parse(pb) is not JsonObject o2) return null;
            o = o2;
        }
        catch (JsonException) { return null; }
        // v must be an integer JSON value equal to 1.
        if (o["v"] is not JsonValue vv || !vv.TryGetValue<int>(out var v) || v != 1) return null;

        // Elements that PaWire.Str maps to null are dropped; a missing or non-array key gives an
        // empty list.
        List<string> Strs(string key) =>
            o[key] is JsonArray arr ? arr.Select(PaWire.Str).OfType<string>().ToList() : [];

        try
        {
            var listeners = new List<TmListener>();
            if (o["listeners"] is JsonArray la)
                foreach (var n in la)
                {
                    if (n is not JsonObject lo) return null;
                    var pins = new List<TmPin>();
                    if (lo["pins"] is JsonArray pa)
                        foreach (var pn in pa)
                        {
                            if (pn is not JsonObject po) return null;
                            pins.Add(new TmPin(Str(po, "sha256") ?? "", Str(po, "state") ?? "", Str(po, "notAfter")));
                        }
                    listeners.Add(new TmListener(
                        Str(lo, "name") ?? "",
                        lo["port"] is JsonValue pv && pv.TryGetValue<int>(out var port) ? port : 0,
                        Str(lo, "proto") ?? "", pins));
                }
            return new TransportManifest(v, Str(o, "tenant") ?? "", Str(o, "machineId"),
                Str(o, "machineEpoch") ?? "", Str(o, "rev") ?? "", Str(o, "issuedAt") ?? "",
                Str(o, "notBefore") ?? "", Str(o, "notAfter") ?? "",
                Strs("hosts"), Strs("ips"), listeners, Str(o, "identityKey") ?? "",
                Str(o, "successor"));
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// A property that is absent, JSON null or not a string (a number, for example) gives null.
    /// </summary>
    private static string? Str(JsonObject o, string k) =>
        o.TryGetPropertyValue(k, out var n) && n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>base64url → байты; null при малформеде (строгий алфавит, без «=»).</summary>
    internal static byte[]? DecodeB64u(string s)
    {
        // A length with remainder 1 modulo 4 can never be valid base64. Other lengths are padded
        // to a multiple of four: "abc" gets one '=', "ab" gets two.
        if (!B64u.IsMatch(s) || s.Length % 4 == 1) return null;
        var b = s.Replace('-', '+').Replace('_', '/');
        b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
        try { return Convert.FromBase64String(b); }
        catch (FormatException) { return null; }
    }

    /// <summary>SPKI P-256 в base64url → DER и kid (hex SHA-256 от DER); лишние байты
    /// или другая кривая — null.</summary>
    private static SpkiKey? Spki(string s)
    {
        var der = DecodeB64u(s);
        if (der == null) return null;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(der, out var read);
            // Requiring read == der.Length rejects trailing bytes after the SPKI, and the OID
            // check limits keys to P-256.
            if (read != der.Length || ec.ExportParameters(false).Curve.Oid?.Value != P256Oid)
                return null;
            // The kid is the lowercase hex SHA-256 of the exact DER bytes, which is what the
            // header's kid must equal.
            return new SpkiKey(der, Convert.ToHexStringLower(SHA256.HashData(der)));
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// This returns the exception instead of throwing it, so call sites can write throw Fail(...)
    /// and use it in ?? throw expressions.
    /// </summary>
    private static TransportManifestException Fail(string code, string detail) => new(code, detail);

    private sealed record SpkiKey(byte[] Der, string Kid);
}
