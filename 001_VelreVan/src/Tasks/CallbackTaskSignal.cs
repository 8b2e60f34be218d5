/*
 * Turns task offer, withdraw and state signals from three sources into one immutable record: push
 * data maps, JSON frames sent to a given recipient, and WNS payloads. A WNS payload is either a
 * raw JSON object or toast XML whose launch attribute carries a query string. WnsData flattens
 * that payload into a string map, returned only when IsTaskPush accepts it, so the result can go
 * straight to FromPush. Any id or word field that fails its fixed pattern becomes null, and
 * deadlines are converted to Unix milliseconds. KeepsWaiting and KeepsOffer then classify a parsed
 * signal against fixed reason and state sets.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelreVan.Api;

namespace VelreVan.Tasks;

public sealed record CallbackTaskSignal(
        CallbackTaskSignal.SignalKind Kind,
        string TaskId,
        int Round = 0,
        string? LocationId = null,
        string? OwnerId = null,
        long? DeadlineAtMs = null,
        string? Reason = null,
        long? SentAtMs = null,
        string? State = null
)
{
    public const string TOffer = "callback.task.offer";
    public const string TWithdraw = "callback.task.withdraw";

    public const string FrameOffer = "task.offer";
    public const string FrameWithdraw = "task.withdraw";
    public const string FrameState = "task.state";

    /// <summary>
    /// Withdraw keeps waiting only on a waiting reason, while State keeps waiting on either a
    /// waiting state or a waiting reason, since &amp;&amp; binds tighter than ||. Offer never keeps
    /// waiting.
    /// </summary>
    public bool KeepsWaiting => Kind switch
    {
        SignalKind.Withdraw => Reason is not null && WaitingReasons.Contains(Reason),
        SignalKind.State => State is not null && WaitingStates.Contains(State) || Reason is not null && WaitingReasons.Contains(Reason),
        _ => false
    };

    public bool KeepsOffer => Kind == SignalKind.Withdraw && Reason is not null && KeepReasons.Contains(Reason);

    public static bool IsTaskPush(IReadOnlyDictionary<string, string> data)
        => data.TryGetValue("t", out var type) && type.StartsWith("callback.task.", StringComparison.Ordinal);

    public static CallbackTaskSignal? FromPush(IReadOnlyDictionary<string, string> data)
    {
        // Push data yields only Offer or Withdraw, so State signals can come only from frames.
        var kind = data.GetValueOrDefault("t")?.Trim() switch { TOffer => SignalKind.Offer, TWithdraw => SignalKind.Withdraw, _ => (SignalKind?)null };
        if (kind is not { } k) return null;

        var taskId = data.GetValueOrDefault("taskId")?.Trim();
        if (taskId is null || !TaskIdRe.IsMatch(taskId)) return null;

        // The long keys win over their short aliases: "deadlineAt" before "dl", and "reason"
        // before "why".
        var deadlineText = (data.GetValueOrDefault("deadlineAt") ?? data.GetValueOrDefault("dl"))?.Trim();
        var deadline = deadlineText is null ? (long?)null : TimeMs(deadlineText);
        var reasonText = (data.GetValueOrDefault("reason") ?? data.GetValueOrDefault("why"))?.Trim();
        var roundText = data.GetValueOrDefault("round")?.Trim();
        // Only rounds from 0 to 10000 are kept; anything else, including text that doesn't parse,
        // becomes 0. Fractional text such as "3.7" is truncated to 3 by Number.
        var round = roundText is not null && Number(roundText) is { } rn && rn >= 0 && rn <= 10000 ? (int)rn : 0;
        // Withdraw drops the deadline, only Withdraw keeps a reason, and SentAtMs must be positive
        // or it becomes null.
        return new CallbackTaskSignal(
            k, taskId, round,
            data.GetValueOrDefault("loc")?.Trim() is { } loc && SafeIdRe.IsMatch(loc) ? loc : null,
            data.GetValueOrDefault("own")?.Trim() is { } own && SafeIdRe.IsMatch(own) ? own : null,
            kind == SignalKind.Withdraw ? null : deadline,
            kind == SignalKind.Withdraw && reasonText is not null && WordRe.IsMatch(reasonText) ? reasonText : null,
            data.GetValueOrDefault("st")?.Trim() is { } st && Number(st) is { } stN && stN > 0 ? stN : null);
    }

    public static CallbackTaskSignal? FromFrame(string text, string me)
    {
        // Malformed JSON gives null instead of throwing.
        try { using var doc = JsonDocument.Parse(text); return FromFrame(doc.RootElement, me); }
        catch (JsonException) { return null; }
    }

    public static CallbackTaskSignal? FromFrame(JsonElement o, string me)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;
        var kind = PhoneJson.Str(o, "type") switch { FrameOffer => SignalKind.Offer, FrameWithdraw => SignalKind.Withdraw, FrameState => SignalKind.State, _ => (SignalKind?)null };
        if (kind is not { } k) return null;
        // Fields come from "payload" when that is an object and otherwise from the frame root;
        // "for" and "locationId" also fall back to the root.
        var pl = PhoneJson.Obj(o, "payload") ?? o;
        var target = PhoneJson.Str(pl, "for") ?? PhoneJson.Str(o, "for");
        // Frames are ignored when me is empty or the target doesn't match it exactly.
        if (string.IsNullOrEmpty(me) || target != me) return null;

        var taskId = PhoneJson.Str(pl, "taskId")?.Trim();
        if (taskId is null || !TaskIdRe.IsMatch(taskId)) return null;
        var deadlineValue = PhoneJson.Prop(pl, "deadlineAt");
        // String deadlines go through TimeMs, and numbers must be positive integers scaled by
        // SecondsOrMs. Any other kind, or a zero or negative number, gives null.
        var deadline = deadlineValue is { } dl && dl.ValueKind switch
        {
            JsonValueKind.String => true,
            JsonValueKind.Number when dl.TryGetInt64(out var n) && n > 0 => true,
            _ => false
        } ? dl.ValueKind == JsonValueKind.String ? TimeMs(dl.GetString() ?? "") : SecondsOrMs(dl.GetInt64()) : (long?)null;
        var locationId = PhoneJson.Str(pl, "locationId") ?? PhoneJson.Str(o, "locationId");
        var roundValue = PhoneJson.Int(pl, "round");
        var round = roundValue is { } r && r >= 0 && r <= 10000 ? r : 0;
        var reason = PhoneJson.Str(pl, "reason");
        var state = PhoneJson.Str(pl, "state");
        // Frames never set OwnerId or SentAtMs. The deadline is kept only for Offer, the reason
        // for Withdraw and State, and the state only for State.
        return new CallbackTaskSignal(k, taskId, round,
            locationId is not null && SafeIdRe.IsMatch(locationId) ? locationId : null,
            null,
            k != SignalKind.Offer ? null : deadline,
            k != SignalKind.Offer && reason is not null && WordRe.IsMatch(reason) ? reason : null,
            null,
            k == SignalKind.State && state is not null && WordRe.IsMatch(state) ? state : null);
    }

    public static IReadOnlyDictionary<string, string>? WnsData(string? toastXmlOrRawJson)
    {
        var raw = toastXmlOrRawJson?.Trim();
        if (string.IsNullOrEmpty(raw)) return null;
        Dictionary<string, string>? dict = null;

        // Only string and number properties are kept, and numbers are stored as their raw JSON
        // text.
        if (raw.StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                dict = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                        dict[p.Name] = p.Value.ToString();
                }
            }
            catch (JsonException) { return null; }
        }
        else
        {
            // The first launch="..." value is HTML-decoded and the text after its first '?' is
            // split into pairs. For example, launch="app?t=callback.task.offer&amp;taskId=a1"
            // gives t and taskId entries. Keys without '=' get empty values, and later duplicate
            // keys overwrite earlier ones. With no launch match, dict stays null.
            var m = LaunchRe.Match(raw);
            if (m.Success)
            {
                var decoded = System.Net.WebUtility.HtmlDecode(m.Groups[1].Value);
                var q = decoded.IndexOf('?');
                if (q < 0) return null;
                dict = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var pair in decoded[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var i = pair.IndexOf('=');
                    var k = System.Net.WebUtility.UrlDecode(i < 0 ? pair : pair[..i]);
                    if (k.Length > 0) dict[k] = i < 0 ? "" : System.Net.WebUtility.UrlDecode(pair[(i + 1)..]);
                }
            }
        }

        return dict is not null && IsTaskPush(dict) ? dict : null;
    }

    private static long? Number(string s)
    {
        // Integers are tried first; otherwise finite floats are truncated toward zero, so "1.5e3"
        // gives 1500. NaN and infinities give null.
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? (long)d : null;
    }

    /// <summary>
    /// Values at or above 100_000_000_000 count as milliseconds and smaller ones as seconds, so
    /// 1_700_000_000 becomes 1_700_000_000_000.
    /// </summary>
    private static long SecondsOrMs(long v) => v >= 100_000_000_000L ? v : v * 1000L;

    private static long? TimeMs(string s)
    {
        // Date parsing is used only when the text isn't made purely of digits, signs and dots, so
        // "1700000000" is read as epoch seconds. Dates without an offset are taken as UTC.
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto) && !IsPlainNumber(s))
            return dto.ToUnixTimeMilliseconds();
        return Number(s) is { } n && n > 0 ? SecondsOrMs(n) : null;
    }

    private static bool IsPlainNumber(string s) => s.Length > 0 && s.All(c => char.IsAsciiDigit(c) || c is '+' or '-' or '.');

    public enum SignalKind { Offer, Withdraw, State }

    /// <summary>
    /// These sets use the default case-sensitive comparer, which matches because WordRe already
    /// limits words to lowercase.
    /// </summary>
    public static readonly IReadOnlySet<string> WaitingReasons = new HashSet<string>(["window", "ended"]);
    public static readonly IReadOnlySet<string> WaitingStates = new HashSet<string>(["waiting", "hours"]);
    public static readonly IReadOnlySet<string> KeepReasons = new HashSet<string>(["busy"]);

    /// <summary>
    /// An id starts with a letter or digit and is at most 128 characters long; location and owner
    /// ids share this pattern.
    /// </summary>
    private static readonly Regex TaskIdRe = new(@"^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$", RegexOptions.CultureInvariant);
    private static readonly Regex SafeIdRe = TaskIdRe;
    /// <summary>
    /// A reason or state word is 1 to 32 lowercase letters, underscores or hyphens.
    /// </summary>
    private static readonly Regex WordRe = new(@"^[a-z_-]{1,32}$", RegexOptions.CultureInvariant);
    private static readonly Regex LaunchRe = new("launch=\"([^\"]*)\"", RegexOptions.CultureInvariant);
}
