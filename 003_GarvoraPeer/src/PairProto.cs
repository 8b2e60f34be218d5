using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

namespace Garvora.Peer;

/// <summary>The pairing ceremony (SPEC.md §7): its envelopes, the SAS and the codec's limiter.</summary>
public static partial class PairProto
{
    /// <summary>Wrong SAS entries before the pairing link is locked down for <see cref="LockSec"/>.</summary>
    public const int FailMax = 3;

    /// <summary>The span (seconds) the wrong entries are counted over.</summary>
    public const long FailWindowSec = 600;

    /// <summary>How long (seconds) the pairing link stays locked once <see cref="FailMax"/> is reached.</summary>
    public const long LockSec = 600;

    /// <summary>Display name: 1-32 code points, none a control character (Unicode pass by default).</summary>
    private static readonly FieldCheck Name = new(NameOk);

    /// <summary>A 16-byte base64url value.</summary>
    private static readonly FieldCheck B16 = SchemaKit.B64(16);

    /// <summary>A 32-byte base64url value.</summary>
    private static readonly FieldCheck B32b = SchemaKit.B64(32);


    /// <summary>The published addressing hint (TOPOLOGY.md §2.8): a literal <c>host:port</c> of at most
    /// four. The endpoint is never resolved; it is only packed into the link and shown beside it.</summary>
    [GeneratedRegex(@"^(?:\d{1,3}(?:\.\d{1,3}){3}|\[[0-9a-f:]{2,39}]):\d{1,5}$")]
    private static partial Regex AddrRe();

    /// <summary>Whether a value is a valid display name.</summary>
    internal static bool NameOk(object? v)
    {
        // Length > 0 rejects the empty name and the limit of 32 counts code points. The character
        // test runs on UTF-16 units, so surrogate halves pass it. A value that is not a string
        // fails.
        return v is string name && name.Length > 0 && CodePoints(name) <= 32
            && name.All(c => c >= ' ' && c != 127);
    }

    /// <summary>Decoded string length in Unicode code points (a surrogate pair counts once).</summary>
    internal static int CodePoints(string s)
    {
        int n = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // A high surrogate followed by a low one counts as one code point, and a lone
            // surrogate counts by itself. For example, "a😀" has Length 3 and gives 2.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                i++;

            n++;
        }

        return n;
    }


    /// <summary>Decodes and strictly validates one text payload (SPEC.md §3): any deviation is rejected
    /// with a canonical reason.</summary>
    public static (Dictionary<string, object?>? Inner, string? Reason) Parse(string json, EnvClass? cls = null)
    {
        return SchemaKit.Parse(json, cls ?? EnvClass.Pair, Schema);
    }

    /// <summary>Checks a revealed nonce and key set against the commitment sent earlier.</summary>
    public static bool SasVerify(byte[] commit, byte[] nonceA, byte[] keysA)
    {
        // Recomputes the commitment from the revealed nonce and keys, so a change in either one
        // makes this false.
        return P2pBytes.Eq(P2pIds.SasCommit(nonceA, keysA), commit);
    }

    /// <summary>The message schemas by type: envelope class and field checks.</summary>
    internal static readonly IReadOnlyDictionary<string, MsgSchema> Schema = new Dictionary<string, MsgSchema>(StringComparer.Ordinal)
    {
        ["pair.req"] = new(EnvClass.Pair, SchemaKit.F(("name", Name), ("beacon", B32b), ("proof", B32b)), Opt: null),
        ["pair.ok"] = new(EnvClass.Pair, SchemaKit.F(("name", Name), ("beacon", B32b)), Opt: null),
        ["pair.hello"] = new(EnvClass.Pair, SchemaKit.F(("sid", B16), ("name", Name), ("commit", B32b)), Opt: null),
        ["pair.hello2"] = new(EnvClass.Pair, SchemaKit.F(("sid", B16), ("name", Name), ("nonce", B32b)), Opt: null),
        ["pair.reveal"] = new(EnvClass.Pair, SchemaKit.F(("sid", B16), ("nonce", B32b)), Opt: null),
        ["pair.confirm"] = new(EnvClass.Pair, SchemaKit.F(("sid", B16), ("beacon", B32b)), Opt: null),
        ["pair.abort"] = new(EnvClass.Pair, SchemaKit.F(("sid", B16), ("reason", SchemaKit.OneOf("mismatch", "timeout", "user", "limit"))), Opt: null),
        ["ctl.profile"] = new(EnvClass.Ctl, SchemaKit.F(("name", Name)), Opt: null),
        ["ctl.unpair"] = new(EnvClass.Ctl, SchemaKit.F(), Opt: null),
        ["ctl.watch"] = new(EnvClass.Ctl, SchemaKit.F(("ttl", SchemaKit.IntIn(1, 120))), Opt: null),
        ["ctl.probe"] = new(EnvClass.Ctl, SchemaKit.F(), Opt: null),
        ["ctl.addrs"] = new(EnvClass.Ctl, SchemaKit.F(("a",
            new FieldCheck(v => v is List<object?> a && a.Count <= 4 && a.All(x => x is string s && AddrRe().IsMatch(s))))), Opt: null),
        ["ctl.beacon"] = new(EnvClass.Ctl, SchemaKit.F(("beacon", B32b)), Opt: null),
    };

    /// <summary>The consume-on-mismatch limiter (SPEC.md §7.3): per-sender log; the instance lives
    /// binary-side on the codec.</summary>
    public sealed class Limiter
    {
        private readonly Dictionary<string, List<long>> _log = new(StringComparer.Ordinal);

        /// <summary>
        /// Allowed prunes and replaces a sender's list while Fail appends to it, so both take this
        /// one lock.
        /// </summary>
        private readonly System.Threading.Lock _lock = new();

        /// <summary>Whether a new consumer context is still allowed for this sender right now.</summary>
        public bool Allowed(string who, long now)
        {
            using System.Threading.Lock.Scope _ = _lock.EnterScope();
            if (!_log.TryGetValue(who, out List<long>? ts))
                return true;

            // An entry 1200 s old (twice FailWindowSec) can no longer block. A lock needs the
            // newest failure under 600 s old and the third-newest within 600 s of that. Dropping
            // older entries therefore changes no answer and keeps the list bounded.
            List<long> live = ts.Where(t => now - t < FailWindowSec * 2).ToList();
            _log[who] = live;
            int n = live.Count;
            // Blocked only when the last three failures fall within 600 s and the newest is under
            // 600 s old. When n < 3 the first test short-circuits, so the indexing stays in range.
            // For example, failures at 0, 100 and 200 block at 500 and allow again at 800. The
            // newest entry is taken to be the last one, so callers must pass a non-decreasing now.
            return n < FailMax || live[n - 1] - live[n - 3] >= FailWindowSec || now - live[n - 1] >= FailWindowSec;
        }

        /// <summary>Records a consumer context ended without a proof-of-knowledge.</summary>
        public void Fail(string who, long now)
        {
            using System.Threading.Lock.Scope _ = _lock.EnterScope();
            // The first failure for a sender creates its list.
            if (!_log.TryGetValue(who, out List<long>? ts))
                _log[who] = ts = [];

            ts.Add(now);
        }
    }
}
