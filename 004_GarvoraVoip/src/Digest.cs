using System.Globalization;
using System.Security.Cryptography;
using System.Text;




namespace Garvora.Voip;

/// <summary>
/// RFC 7616 Digest-авторизация.
///
/// Алгоритм выбирается из тех, что прислал сам сервер, сильнейший — по порядку <see cref="Algorithms"/>.
/// </summary>
public static class Digest
{
    /// <summary>
    /// Order is strength, strongest first. Strongest ranks challenges by index here, so reordering
    /// this list changes which offer wins.
    /// </summary>
    public static readonly IReadOnlyList<string> Algorithms = ["SHA-256", "SHA-256-sess", "MD5", "MD5-sess"];

    /// <summary>Вызов не посчитать: алгоритм не из <see cref="Algorithms"/> или в <c>qop</c> нет
    /// <c>auth</c>.</summary>
    public sealed class UnsupportedDigestException(string message) : NotSupportedException(message);

    public sealed record Choice(string Algorithm, string? Qop);

    public static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));

    static string Sha256(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary><c>Digest a=b, c="d e"</c> → словарь с ключами в нижнем регистре. Разделитель —
    /// запятая, между парами терпимо и пробелам; кавычки снимаются.</summary>
    public static Dictionary<string, string> ParseChallenge(string header)
    {
        string s = header.Trim();
        // 6 is the length of "Digest". The scheme word is matched without case and cut off before
        // the pairs are parsed.
        if (s.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) s = s[6..];

        s = s.Trim();
        Dictionary<string, string> d = new(StringComparer.Ordinal);
        int i = 0;

        while (i < s.Length)
        {
            while (i < s.Length && (s[i] is ',' or ' ')) i++;

            int eq = s.IndexOf('=', i);
            // Text after the last '=' that has no '=' of its own is dropped.
            if (eq < 0) break;

            string key = s[i..eq].Trim().ToLowerInvariant();
            int p = eq + 1;

            while (p < s.Length && s[p] == ' ') p++;

            string value;
            if (p < s.Length && s[p] == '"')
            {
                int end = s.IndexOf('"', p + 1);
                // An unclosed quote takes the rest of the header as the value. p then passes the
                // end, which stops the loop.
                if (end < 0) end = s.Length;
                value = s[(p + 1)..end];
                p = end + 1;
            }
            else
            {
                int comma = s.IndexOf(',', p);
                if (comma < 0) comma = s.Length;
                value = s[p..comma].Trim();
                p = comma;
            }

            // Keys are lowercased above, so the ordinal comparer still matches any case. On a
            // duplicate key the last value wins.
            d[key] = value;
            i = p;
        }

        return d;
    }

    /// <summary><paramref name="challenge"/> → <see cref="Choice"/> или <c>null</c>, если алгоритм
    /// не из <see cref="Algorithms"/>. <c>algorithm</c> нет — MD5. <c>qop</c> нет —
    /// <c>Choice(a, null)</c>, иначе должен содержать <c>auth</c>.</summary>
    public static Choice? Choose(IReadOnlyDictionary<string, string> challenge)
    {
        // A missing or blank algorithm means MD5.
        var alg = challenge.TryGetValue("algorithm", out var algRaw) && algRaw.Trim().Length > 0
            ? algRaw.Trim() : "MD5";
        // Returns the list's own spelling, so the header echoes the canonical tag whatever case
        // the server used.
        var a = Algorithms.FirstOrDefault(x => x.Equals(alg, StringComparison.OrdinalIgnoreCase));
        if (a is null) return null;

        if (!challenge.TryGetValue("qop", out var qopRaw)) return new Choice(a, null);

        var s = qopRaw.Split(',')
            .Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).ToList();

        // A qop list that is empty after trimming counts as absent. A list without "auth" (for
        // example only "auth-int") gives null.
        return s.Count == 0       ? new Choice(a, null)
             : s.Contains("auth") ? new Choice(a, "auth")
             :                      null;
    }

    /// <summary>Сильнейший из всех <c>Digest</c>-вариантов в <paramref name="headers"/> (по порядку
    /// <see cref="Algorithms"/>) или <c>null</c>, когда нет ни одного поддержанного.</summary>
    public static Dictionary<string, string>? Strongest(IEnumerable<string> headers) =>
        headers
             .Where(h => h.Trim().StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
             .Select(ParseChallenge)
             .Select(ch => (ch, Choose(ch)))
             .Where(x => x.Item2 is not null)
             .OrderBy(x => Algorithms.ToList().IndexOf(x.Item2!.Algorithm))
        .Select(x => x.ch).FirstOrDefault();

    /// <summary><c>stale=true</c> — nonce сервера устарел (RFC 7616). Тот же логин с новым nonce годен.</summary>
    public static bool IsStale(IReadOnlyDictionary<string, string> challenge) =>
        challenge.TryGetValue("stale", out var v) && v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);








    /// <summary>Ответ под <paramref name="method"/>/<paramref name="uri"/>. Без
    /// <paramref name="cnonce"/> новый; без <paramref name="ha1"/> выводится из пароля (RFC 7616 §3.4.2):
    /// если выбран <c>*sess</c>, то к <c>ha1</c> ещё прикладывается
    /// <c>":" nonce ":" cnonce</c>.
    /// <paramref name="nc"/> шестнадцатеричный.</summary>
    public static (Choice Choice, string Response) Response(
        IReadOnlyDictionary<string, string> challenge, string method, string uri, string user, string password,
        int nc = 1, string? cnonce = null, string? ha1 = null)
    {
        var ch = Choose(challenge)
            ?? throw new UnsupportedDigestException(
                $"digest: algorithm={(challenge.GetValueOrDefault("algorithm") ?? "MD5")} qop={(challenge.GetValueOrDefault("qop") ?? "—")} не поддержан");

        cnonce ??= NewCnonce();

        // Both SHA-256 and SHA-256-sess hash with SHA-256. Everything else hashes with MD5.
        Func<string, string> hash = ch.Algorithm.StartsWith("SHA-256", StringComparison.OrdinalIgnoreCase) ? Sha256 : Md5;

        var realm = challenge.GetValueOrDefault("realm") ?? "";
        var nonce = challenge.GetValueOrDefault("nonce") ?? "";

        // `*sess` берёт A1, влитый с nonce и cnonce. Переданный ha1 при этом берётся как есть.
        string h = ha1?.ToLowerInvariant() ?? hash($"{user}:{realm}:{password}");
        if (ch.Algorithm.EndsWith("-sess", StringComparison.OrdinalIgnoreCase)) h = hash($"{h}:{nonce}:{cnonce}");

        var ha2 = hash(method + ":" + uri);
        // Eight lowercase hex digits: nc=1 gives "00000001", nc=255 gives "000000ff".
        var nsTag = nc.ToString("x8", CultureInfo.InvariantCulture);
        // With qop, cnonce and nc enter the hash. Without it, only HA1:nonce:HA2 are hashed.
        var resp = ch.Qop is not null
            ? hash($"{h}:{nonce}:{nsTag}:{cnonce}:{ch.Qop}:{ha2}")
            : hash($"{h}:{nonce}:{ha2}");

        return (ch, resp);
    }


    public static string Authorization(
        IReadOnlyDictionary<string, string> challenge, string method, string uri, string user, string password,
        int nc = 1, string? cnonce = null, string? ha1 = null)
    {
        // The cnonce is fixed here so the same value goes into the hash and into the header below.
        cnonce ??= NewCnonce();
        var (ch, resp) = Response(challenge, method, uri, user, password, nc, cnonce, ha1);

        var realm = challenge.GetValueOrDefault("realm") ?? "";
        var nonce = challenge.GetValueOrDefault("nonce") ?? "";

        StringBuilder sb = new(
            $"Digest username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", response=\"{resp}\"");
        // `algorithm=<tag>` — эхо выбранного алгоритма, не хардкод `MD5` (см. `Response`).
        sb.Append($", algorithm={ch.Algorithm}");

        // opaque is echoed only when the server sent it.
        if (challenge.TryGetValue("opaque", out var opaque)) sb.Append($", opaque=\"{opaque}\"");
        // nc and cnonce go out only with qop, matching the hash that Response built.
        if (ch.Qop is not null)
            sb.Append($", qop={ch.Qop}, nc={nc.ToString("x8", CultureInfo.InvariantCulture)}, cnonce=\"{cnonce}\"");

        return sb.ToString();
    }


    /// <summary>
    /// 8 random bytes give 16 hex characters.
    /// </summary>
    public static string NewCnonce() => Token(8);


    /// <summary>HEX-токен из <see cref="RandomNumberGenerator.GetBytes(int)"/>.</summary>
    public static string Token(int bytes = 8) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
}
