/*
 * Builds SIP digest credentials. ParseChallenge turns a challenge header into a map with lowercase
 * keys. Authorization reads realm, nonce, algorithm, qop and opaque from that map, computes the
 * MD5 response and formats the header value. Hashes and random tokens are lowercase hex, and a
 * missing cnonce comes from Token.
 */
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Voip;

/// <summary>
/// Digest-аутентификация SIP-регистрации (RFC 2617/3261). Hex канонический
/// (lowercase) — сравнение с фикстурами побайтовое, ToLower на выходе запрещён.
/// </summary>
public static class Digest
{
    public static string Md5(string s)
        => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>"Digest realm=..., nonce=..., qop=\"auth\"" → пары (имя в нижнем регистре, значение).</summary>
    public static Dictionary<string, string> ParseChallenge(string header)
    {
        var body = header.Trim();
        if (body.StartsWith("Digest", StringComparison.Ordinal)) body = body["Digest".Length..];
        body = body.Trim();
        var res = new Dictionary<string, string>();
        int i = 0;
        // For Digest realm="sip", nonce="n1", qop="auth,auth-int" this yields realm=sip, nonce=n1,
        // qop=auth,auth-int; quoted values keep their commas, and a repeated key overwrites the
        // earlier one.
        while (i < body.Length)
        {
            while (i < body.Length && (body[i] == ',' || body[i] == ' ')) i++;
            int eq = body.IndexOf('=', i);
            if (eq < 0) break;
            string k = body[i..eq].Trim().ToLowerInvariant();
            int v = eq + 1, end;
            string val;
            if (v < body.Length && body[v] == '"')
            {
                end = body.IndexOf('"', v + 1);
                // An unterminated quote takes the rest of the header; end++ then steps past the
                // closing quote so scanning resumes at the separator.
                if (end < 0) end = body.Length;
                val = body[(v + 1)..end];
                end++;
            }
            else
            {
                end = body.IndexOf(',', v);
                if (end < 0) end = body.Length;
                val = body[v..end].Trim();
            }
            res[k] = val;
            i = end;
        }
        return res;
    }

    /// <summary>Authorization-заголовок (значение без префикса "Authorization: ").</summary>
    public static string Authorization(
        IReadOnlyDictionary<string, string> challenge,
        string method, string uri, string user, string password,
        int nc = 1, string? cnonce = null)
    {
        cnonce ??= NewCnonce();
        // A missing realm or nonce is hashed and sent as an empty string.
        string realm = challenge.GetValueOrDefault("realm") ?? "";
        string nonce = challenge.GetValueOrDefault("nonce") ?? "";
        // An absent algorithm counts as MD5; any other algorithm throws instead of producing a
        // response the server would reject.
        if (challenge.TryGetValue("algorithm", out var alg) && !alg.Equals("MD5", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"алгоритм digest {alg} не поддержан");
        // Only the auth option is taken from a qop list; if it offers only auth-int, qop stays
        // null and the response is computed without nc and cnonce.
        string? qop = challenge.TryGetValue("qop", out var qopRaw)
            ? qopRaw.Split(',').Select(x => x.Trim()).FirstOrDefault(x => x.Equals("auth", StringComparison.OrdinalIgnoreCase))
            : null;
        string ha1 = Md5($"{user}:{realm}:{password}");
        string ha2 = Md5($"{method}:{uri}");
        // nc=1 gives "00000001", and the same string is both hashed and sent.
        string ncs = nc.ToString("x8");
        string response = qop != null
            ? Md5($"{ha1}:{nonce}:{ncs}:{cnonce}:{qop}:{ha2}")
            : Md5($"{ha1}:{nonce}:{ha2}");
        var sb = new StringBuilder();
        sb.Append($"Digest username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", response=\"{response}\"");
        sb.Append(", algorithm=MD5");
        if (challenge.TryGetValue("opaque", out var opq)) sb.Append($", opaque=\"{opq}\"");
        if (qop != null) sb.Append($", qop={qop}, nc={ncs}, cnonce=\"{cnonce}\"");
        return sb.ToString();
    }

    /// <summary>
    /// Token(8) yields 16 hex characters.
    /// </summary>
    public static string NewCnonce() => Token(8);

    /// <summary>Криптостойкий токен (hex, вдвое длиннее байт): cnonce Digest, Call-ID,
    /// branch, from-tag.</summary>
    public static string Token(int bytes = 8) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
}
