using System.Text.RegularExpressions;
using VelreVan.Calls;
using VelreVan.DeskPhones;

namespace VelreVan.Push;

/// <summary>
/// Wake-up push payload. Alıcı `t`: <c>call.incoming</c> = çalmayı başlat;
/// <c>call.cancel</c> = çalmayı bitir.
/// </summary>
public sealed partial record CallPush(
    CallPushType Type,
    string CallId,
    string ConnectionId,
    string LocationId,
    long ExpiresAtSec,
    string? RingKey = null,
    long? DeadlineAtSec = null,
    int? Attempt = null,
    long? SentAtMs = null,
    string? Line = null,
    string? LineNumber = null,
    string? LineId = null,
    string? FreePhone = null)
{
    /// <summary>Exp sonrası pay: bu süre de geçince push süresi dolmuş sayılır.</summary>
    public const long ExpiryGraceMs = 60_000;
    /// <summary>Alıcı: deadline sonrası gösterim payı.</summary>
    public const long DeadlineGraceMs = 2_000;
    /// <summary>Deadline'dan bundan daha fazla geç kalmak akla yatkın sayılmaz
    /// (birim/saat hatası) ve deadline geçmiş sayılmaz.</summary>
    public const long DeadlineImplausibleMs = 60_000;
    public const long DeadlineInviteSlackMs = 2_000;
    public const long MinInviteWaitMs = 3_000;

    /// <summary>t alanı değeri — `call.incoming`.</summary>
    public const string TIncoming = "call.incoming";
    /// <summary>t alanı değeri — `call.cancel`.</summary>
    public const string TCancel = "call.cancel";

    /// <summary>
    /// Example: ExpiresAtSec 100 counts as expired only once nowMs exceeds 160_000 with the default
    /// grace.
    /// </summary>
    public Boolean Expired(Int64 nowMs, Int64 graceMs = ExpiryGraceMs) => nowMs > (ExpiresAtSec * 1000) + graceMs;

    /// <summary>Deadline (+ pay) geçti mi. DeadlineAtSec yok ⇒ false; akla yatkın
    /// olmayan gecikme de false.</summary>
    public Boolean PastDeadline(long nowMs, long graceMs = DeadlineGraceMs, long implausibleMs = DeadlineImplausibleMs)
    {
        if (DeadlineAtSec is not { } deadlineSec) return false;
        long lateMs = nowMs - (deadlineSec * 1000);
        // Example: with DeadlineAtSec 1000 and nowMs 1_005_000, lateMs is 5000, so the deadline
        // counts as passed. At 1_070_000 the 70_000 ms delay is treated as a unit or clock error,
        // and this returns false.
        return lateMs > graceMs && !(lateMs > implausibleMs);
    }

    /// <summary>FCM data alanı çağrı push'ı mı.</summary>
    public static Boolean IsCallPush(IReadOnlyDictionary<string, string> data) => data.TryGetValue("t", out var v) && v.Trim() is TIncoming or TCancel;

    /// <summary>Push data → payload. t tanımsız/bilinmeyen veya callId/cid/loc/exp
    /// eksikse null.</summary>
    public static CallPush? Parse(IReadOnlyDictionary<string, string> data)
    {
        // Get trims the value, so padded type strings still match, as in IsCallPush.
        var type = Get(data, "t") switch
        {
            TIncoming => CallPushType.Incoming,
            TCancel => CallPushType.Cancel,
            _ => (CallPushType?)null,
        };
        if (type is not { } t) return null;
        if (Safe(Get(data, "callId")) is not { } cid || Safe(Get(data, "cid")) is not { } connectionId ||
            Safe(Get(data, "loc")) is not { } locationId)
        {
            return null;
        }

        // exp is required and must be positive. A fractional value truncates, so "0.5" gives 0 and
        // the message is rejected.
        if (Long(Get(data, "exp"), false) is not { } exp || exp <= 0)
        {
            return null;
        }

        // Ring key and line fields are read only for incoming pushes. A cancel leaves them null
        // even if the data carries them.
        var ring = t == CallPushType.Incoming ? Get(data, "ringKey") : null;
        string? ringKey = ring != null && RingKeyRe().IsMatch(ring)
            ? ring
            : null;
        string? line = t == CallPushType.Incoming
            ? CallLine.Clean(Get(data, "ln"))
            : null;
        string? lineNumber = t == CallPushType.Incoming
            ? CallLine.ParseNumber(Get(data, "lnum"))
            : null;
        string? lineId = t == CallPushType.Incoming
            ? CallLine.ParseId(Get(data, "lid"))
            : null;
        string? freePhone = t == CallPushType.Incoming
            ? FreePhoneClaim.Parse(Get(data, "fp"))
            : null;
        // Bad optional fields become null instead of failing the parse. Only dl rounds up, and att
        // must fall between 1 and 20.
        return new CallPush(
            t,
            cid,
            connectionId,
            locationId,
            exp,
            ringKey,
            Long(Get(data, "dl"), true) is { } dl and > 0 ? dl : null,
            Long(Get(data, "att"), false) is { } att and >= 1 and <= 20 ? (int)att : null,
            Long(Get(data, "st"), false) is { } st and > 0 ? st : null,
            line,
            lineNumber,
            lineId,
            freePhone);
    }

    /// <summary>Data alanı (null-safe + trim).</summary>
    private static String? Get(IReadOnlyDictionary<String, String> d, String k) => !d.TryGetValue(k, out var v) ? null : v.Trim();

    private static String? Safe(String? v) => v == null || !SafeId().IsMatch(v) ? null : v;

    /// <summary>Sayı ön-işi — INVARIANT. Tam sayı ya da sonlu double
    /// (ceil ise yukarı yuvarlanır, değilse kesilir).</summary>
    private static Int64? Long(String? v, Boolean ceil)
    {
        if (String.IsNullOrEmpty(v))
        {
            return null;
        }

        // Integers are tried first so large values keep full precision instead of going through
        // double. Exponent forms like "1e3" fall through to the double parse.
        if (Int64.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out Int64 w))
        {
            return w;
        }

        if (Double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out Double f) && Double.IsFinite(f))
        {
            // Example: "12.3" becomes 13 with ceil and 12 without. "-1.5" truncates toward zero to
            // -1.
            return (Int64)(ceil ? Math.Ceiling(f) : Math.Truncate(f));
        }

        return null;
    }

    /// <summary>
    /// Ids are 1 to 128 characters and must start with a letter or digit.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$")]
    private static partial Regex SafeId();

    /// <summary>ringKey: 8–40 alnum.</summary>
    [GeneratedRegex("^[A-Za-z0-9]{8,40}$")]
    private static partial Regex RingKeyRe();
}
