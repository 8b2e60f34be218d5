/*
 * Defines the call signalling messages as a table that maps each message type to its delivery
 * class, its required field checks and its optional field checks. Parse, ClassOf and IsPp1 all
 * read that same table, so adding an entry makes a new type known to all three. Parse passes the
 * table on to SchemaKit.Parse.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Garvora.Peer;

/// <summary>
/// Слой v1 (звонки): «кто/куда звонит». Parse — строгая проверка сообщений сигнализации по Schema,
/// ClassOf — класс доставки для типа сообщения.
/// </summary>
public static partial class Pp1
{
    public const long RingSec = 30;
    public const long RingGraceSec = 5;
    public const long MediaSec = 8;
    public const long TombSec = 600;
    /// <summary>
    /// Upper bound of the gen field in offer, answer and ice, which must be an integer from 1 to
    /// 16.
    /// </summary>
    public const int MaxGen = 16;

    /// <summary>
    /// A call id must be a string of exactly 22 characters drawn from letters, digits, underscore
    /// and hyphen; a 21-character string or a number fails.
    /// </summary>
    static readonly FieldCheck CallId = v => v is string s && Id128Re().IsMatch(s);
    /// <summary>
    /// Accepts a whole number given as long, int or double, so 3.0 passes while 3.5, 0 and 17 fail.
    /// </summary>
    static readonly FieldCheck Gen = SchemaKit.IntIn(1, MaxGen);

    /// <summary>
    /// Only ring uses class Ring and only cancel uses Cancel; every other type is Sig. In ring, v
    /// must equal 1, and video, if sent, must be false.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, MsgSchema> Schema =
        new Dictionary<string, MsgSchema>(StringComparer.Ordinal)
        {
            ["ring"] = new(
                EnvClass.Ring,
                SchemaKit.F(("callId", CallId), ("v", SchemaKit.IntIn(1, 1))),
                SchemaKit.F(("name", SchemaKit.Str(32)), ("video", v => v is bool bb && !bb))),
            ["ringing"] = new(EnvClass.Sig, SchemaKit.F(("callId", CallId)), null),
            ["accept"] = new(EnvClass.Sig, SchemaKit.F(("callId", CallId)), null),
            ["decline"] = new(
                EnvClass.Sig,
                SchemaKit.F(("callId", CallId)),
                SchemaKit.F(("reason", SchemaKit.OneOf("user", "stranger_blocked", "unsupported")))),
            ["busy"] = new(EnvClass.Sig, SchemaKit.F(("callId", CallId)), null),
            ["cancel"] = new(EnvClass.Cancel, SchemaKit.F(("callId", CallId)), null),
            ["offer"] = new(
                EnvClass.Sig,
                SchemaKit.F(("callId", CallId), ("gen", Gen), ("sdp", SchemaKit.Str(6000))),
                SchemaKit.F(("turn", v => v is Dictionary<string, object?>))),
            ["answer"] = new(
                EnvClass.Sig,
                SchemaKit.F(("callId", CallId), ("gen", Gen), ("sdp", SchemaKit.Str(6000))), null),
            ["ice"] = new(
                EnvClass.Sig,
                SchemaKit.F(("callId", CallId), ("gen", Gen),
                    ("c", v => v is List<object?> cc && cc.Count <= 16 && cc.All(x => SchemaKit.Str(300)(x)))),
                SchemaKit.F(("end", SchemaKit.Bool))),
            ["reneg"] = new(
                EnvClass.Sig,
                SchemaKit.F(("callId", CallId)),
                SchemaKit.F(("why", SchemaKit.OneOf("network", "media")))),
            ["hold"] = new(EnvClass.Sig, SchemaKit.F(("callId", CallId), ("on", SchemaKit.Bool)), null),
            ["bye"] = new(
                EnvClass.Sig,
                SchemaKit.F(("callId", CallId), ("reason", SchemaKit.OneOf("hangup", "media_failed", "error"))),
                null),
        };

    /// <summary>null-объект и причина — сообщение не принимать; иначе — (объект, null).</summary>
    public static (Dictionary<string, object?>? Obj, string? Why) Parse(string json, EnvClass cls = null!)
        => SchemaKit.Parse(json, cls, Schema);

    /// <summary>Класс для t из схемы; не pp1-t — ArgumentException.</summary>
    public static EnvClass ClassOf(string t) => Schema.TryGetValue(t, out var s) ? s.Cls : throw new ArgumentException("не pp1: " + t);

    /// <summary>
    /// Returns false for null instead of throwing, unlike ClassOf.
    /// </summary>
    public static bool IsPp1(string? t) => t is not null && Schema.ContainsKey(t);

    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9_-]{22}$")]
    private static partial System.Text.RegularExpressions.Regex Id128Re();
}
