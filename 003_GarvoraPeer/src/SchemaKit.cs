/*
 * Builds per-field validators and a strict JSON message checker that returns either the parsed
 * object or a short reason code. Field checks are FieldCheck delegates grouped by name with F.
 * Parse applies them in a fixed order (type lookup, class, required fields, unknown keys, then
 * optional fields) and stops at the first failure.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garvora.Peer;

internal static class SchemaKit
{
    /// <summary>Целое без дробной части (и в допустимом диапазоне): long/int или double, влезающий в long. Иначе null.</summary>
    public static long? Int(object? v) => v switch
    {
        long l => l,
        int i => i,
        double d when double.IsFinite(d) && d == Math.Floor(d) && Math.Abs(d) < 9.2e18 => (long)d,
        _ => null,
    };

    /// <summary>
    /// Through Int, 5.0 counts as 5 but 5.5 is rejected, and the 9.2e18 limit keeps the cast inside
    /// the long range. Both bounds are inclusive.
    /// </summary>
    public static FieldCheck IntIn(long lo, long hi) => v => Int(v) is { } x && x >= lo && x <= hi;
    public static FieldCheck Str(int max) => v => v is string s && s.Length > 0 && s.Length <= max;
    public static FieldCheck OneOf(params string[] xs) => v => v is string s && xs.Contains(s);
    public static readonly FieldCheck Bool = v => v is bool;

    /// <summary>Строка base64url, которая декодируется ровно в n байт.</summary>
    public static FieldCheck B64(int n) => v => v is string s && P2pBytes.Unb64uOrNull(s) is { } b && b.Length == n;

    public static Dictionary<string, FieldCheck> F(params (string Name, FieldCheck Check)[] kv)
        => kv.ToDictionary(x => x.Name, x => x.Check, StringComparer.Ordinal);

    /// <summary>json-объект со знакомым t и нужным классом + строгая проверка полей, лишние поля запрещены. null-объект → не принимать.</summary>
    public static (Dictionary<string, object?>? Obj, string? Why) Parse(string json, EnvClass cls, IReadOnlyDictionary<string, MsgSchema> schemas)
    {
        var o = PJson.ParseObject(json);
        if (o is null) return (null, "json");
        // A missing or non-string t, or one absent from the table, gives "type".
        if (!(o.TryGetValue("t", out var tv) && tv is string tt && schemas.TryGetValue(tt, out var sc))) return (null, "type");
        // A null class skips this check.
        if (cls is not null && sc.Cls != cls) return (null, "class");
        var opt = sc.Opt ?? new Dictionary<string, FieldCheck>();
        foreach (var (k, check) in sc.Req)
            if (!(o.TryGetValue(k, out var v) && check(v))) return (null, "field:" + k);
        // Only t is exempt, so a ring carrying any other unlisted key, say x, fails with
        // "extra:x".
        foreach (var k in o.Keys)
            if (k != "t" && !sc.Req.ContainsKey(k) && !opt.ContainsKey(k)) return (null, "extra:" + k);
        foreach (var (k, check) in opt)
            if (o.TryGetValue(k, out var v) && !check(v)) return (null, "field:" + k); 
        return (o, null);
    }
}
