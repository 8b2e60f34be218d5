using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using VelreVan.Calls;
using VelreVan.DeskPhones;

namespace VelreVan.Push
{
    /// <summary>One call-push envelope, parsed from a string-only data map. Epoch fields are whole seconds
    /// except <see cref="SentAtMs"/>; `Parse` does the arithmetic.</summary>
    public sealed partial record CallPush(
        CallPushType Type,
        string CallId,
        string ConnectionId,
        string LocationId,
        long ExpiresAtSec,
        string RingKey = null,
        long? DeadlineAtSec = null,
        int? Attempt = null,
        long? SentAtMs = null,
        string Line = null,
        string LineNumber = null,
        string LineId = null,
        string FreePhone = null,
        string Brand = null,
        bool DeclineAll = false)
    {
        public const string BrandField = "br";

        public const int BrandMaxBytes = 32;

        /// <summary>Grace past a push's own `exp`, ms.</summary>
        public const long ExpiryGraceMs = 60_000;

        /// <summary>Default past-deadline grace, ms, for <see cref="PastDeadline"/>.</summary>
        public const long DeadlineGraceMs = 2_000;

        /// <summary>Upper bound, ms, on how far past its deadline a push still counts as past deadline.</summary>
        public const long DeadlineImplausibleMs = 60_000;

        public const long DeadlineInviteSlackMs = 2_000;

        public const long MinInviteWaitMs = 3_000;

        public const string TIncoming = "call.incoming";
        public const string TCancel = "call.cancel";

        /// <summary>`br`: lowercase dotted name.</summary>
        [GeneratedRegex(@"^[a-z0-9]([a-z0-9-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9-]*[a-z0-9])?)+$")]
        private static partial Regex BrandRe();

        public static string CleanBrand(string raw)
        {
            String tOwn;
            // Trimming and lowercasing come before every check, so " Foo.Bar " is returned as
            // "foo.bar". A null, empty or rejected value comes back as null.
            switch (tOwn = raw?.Trim().ToLowerInvariant())
            {
                case null:
                case { Length: 0 }:
                // The limit counts UTF-8 bytes, not chars, so a non-ASCII char uses more than one
                // byte. A 33-char ASCII value is rejected.
                case { } when Encoding.UTF8.GetByteCount(tOwn) > BrandMaxBytes:
                    tOwn = null;
                    break;
                // The pattern needs at least one dot, so a single label such as "foo" is dropped.
                case { } when !BrandRe().IsMatch(tOwn):
                    tOwn = null;
                    break;
            }
            return tOwn;
        }

        /// <summary>`exp`: the push's expiry, epoch seconds.</summary>
        public long ExpiresAtSec { get; init; } = ExpiresAtSec;

        /// <summary>Server ring key, `incoming` only. `[A-Za-z0-9]{8,40}`; a malformed key parses to null rather than failing the push.</summary>
        public string RingKey { get; init; } = RingKey;

        /// <summary>`dl`: ringing deadline, epoch seconds.</summary>
        public long? DeadlineAtSec { get; init; } = DeadlineAtSec;

        /// <summary>`att` (1..20).</summary>
        public int? Attempt { get; init; } = Attempt;

        /// <summary>`st`: server-stamped send time.</summary>
        public long? SentAtMs { get; init; } = SentAtMs;

        /// <summary>`ln`: per-line display name, `incoming` only.</summary>
        public string Line { get; init; } = Line;

        /// <summary>`lnum`: line number for display, `incoming` only.</summary>
        public string LineNumber { get; init; } = LineNumber;

        /// <summary>`lid`: line id, `incoming` only.</summary>
        public string LineId { get; init; } = LineId;

        /// <summary>`fp`: FreePhone claim, `incoming` only.</summary>
        public string FreePhone { get; init; } = FreePhone;

        /// <summary>`br`: brand, cleaned by <see cref="CleanBrand"/>.</summary>
        public string Brand { get; init; } = Brand;

        /// <summary>`da`: decline-all signal, `incoming` only.</summary>
        public bool DeclineAll { get; init; } = DeclineAll;

        /// <summary>True when `nowMs` is past the deadline by more than `graceMs` but by no more than `implausibleMs`.</summary>
        public bool PastDeadline(long nowMs, long graceMs = DeadlineGraceMs, long implausibleMs = DeadlineImplausibleMs)
        {
            // With no deadline, a push is never past its deadline.
            if (DeadlineAtSec is not long dl) return false;
            // The deadline is in seconds and is scaled to ms. With dl=1000 and nowMs=1_003_000,
            // the overshoot is 3000, which is over the 2000 grace and within 60000, so the result
            // is true. At 61 s over, the result is false.
            long overshootMs = nowMs - dl * 1000L;
            return overshootMs > graceMs && overshootMs <= implausibleMs;
        }

        /// <summary>True when `nowMs` is past `exp` plus `graceMs`.</summary>
        public bool Expired(long nowMs, long graceMs = ExpiryGraceMs) => nowMs > ExpiresAtSec * 1000L + graceMs;

        /// <summary>Whether this data map is a call push at all: exact `call.incoming`/`call.cancel`.</summary>
        public static bool IsCallPush(System.Collections.Generic.IReadOnlyDictionary<string, string> data) =>
            data.TryGetValue("t", out var t) && t.Trim() is TIncoming or TCancel;

        /// <summary>Parse a data map into a call push, or null unless it's the documented shape.
        /// Extra keys are ignored.</summary>
        public static CallPush Parse(System.Collections.Generic.IReadOnlyDictionary<string, string> data)
        {
            CallPushType type;
            // Get has already trimmed the value. Matching is exact and case-sensitive, like
            // IsCallPush.
            switch (Get(data, "t"))
            {
                case TIncoming:
                    type = CallPushType.Incoming;
                    break;
                case TCancel:
                    type = CallPushType.Cancel;
                    break;
                default:
                    return null;
            }

            var callId = Safe(Get(data, "callId"));
            var connectionId = Safe(Get(data, "cid"));
            var locationId = Safe(Get(data, "loc"));
            // If any one identifier is missing or fails SafeId, the whole push is rejected.
            if (callId is null || connectionId is null || locationId is null) return null;

            long? exp = Long(Get(data, "exp"), false);
            // A missing, unparseable, zero or negative `exp` rejects the push. A fractional `exp`
            // is truncated, so 10.9 becomes 10.
            if (exp is not long e || e <= 0) return null;

            bool incoming = type == CallPushType.Incoming;
            // A malformed ring key only drops the key; the push is still accepted.
            string ringKey = incoming ? Get(data, "ringKey") is { } rk && RingKeyRe().IsMatch(rk) ? rk : null : null;
            // A fractional deadline rounds up, so 10.2 becomes 11 and the deadline is never moved
            // earlier. A deadline of zero or less is treated as absent.
            long? deadlineAtSec = Long(Get(data, "dl"), true) is long dl && dl > 0 ? dl : null;
            long? stMs = Long(Get(data, "st"), false) is long st && st > 0
                ? st
                : null;
            // The range check runs before the cast, so the int conversion cannot overflow. An
            // out-of-range attempt is dropped without rejecting the push.
            int? attempt = Long(Get(data, "att"), false) is long a && a is >= 1 and <= 20 ? (int)a : null;
            string line = incoming ? CallLine.Clean(Get(data, "ln")) : null;
            string lineNumber = incoming ? CallLine.ParseNumber(Get(data, "lnum")) : null;
            string lineId = incoming ? CallLine.ParseId(Get(data, "lid")) : null;
            string brand = CleanBrand(Get(data, BrandField));
            bool declineAll = incoming && DeclineAllSignal.FromPush(Get(data, "da"));

            return new CallPush(type, callId, connectionId, locationId, e, ringKey, deadlineAtSec, attempt, stMs, line, lineNumber, lineId,
                incoming ? FreePhoneClaim.Parse(Get(data, "fp")) : null,
                brand, declineAll);
        }

        /// <summary>
        /// A missing key gives null. A whitespace-only value gives "", which Safe and Long both
        /// treat as absent.
        /// </summary>
        private static string Get(System.Collections.Generic.IReadOnlyDictionary<string, string> d, string k) =>
            d.TryGetValue(k, out var v) ? v.Trim() : null;

        private static string Safe(string v) => v is not null && SafeId().IsMatch(v) ? v : null;

        /// <summary>An integer, or a finite decimal rounded up (`ceil`) or truncated; null when absent or unparseable.</summary>
        private static long? Long(string v, bool ceil)
        {
            if (string.IsNullOrEmpty(v)) return null;
            // Integers are parsed as long first, so values beyond double precision stay exact.
            if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long i)) return i;
            // NaN and infinities give null.
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d)
                ? (long)(ceil ? Math.Ceiling(d) : Math.Truncate(d))
                : null;
        }

        /// <summary><c>[A-Za-z0-9][A-Za-z0-9._:-]{0,127}</c>: every opaque identifier field.</summary>
        [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$")]
        private static partial Regex SafeId();

        /// <summary>`[A-Za-z0-9]{8,40}`: the server's ring key.</summary>
        [GeneratedRegex("^[A-Za-z0-9]{8,40}$")]
        private static partial Regex RingKeyRe();
    }
}
