using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Telemetry;

namespace VelreVan.Diag;

/// <summary>
/// Builds the Garvora Telemetry diagnostic event(s) for the SIP phone. Pure: the
/// send layer (<see cref="SendAsync"/>) takes the POST + clock as delegates.
/// </summary>
public static class PhoneDiagnostics
{
    public const string App = "sipphone";
    public const string Kind = "diagnostics";
    public const string Sdk = "garvora-phone-windows/1";
    public const string ErrorName = "SipPhoneDiagnostics";
    public const string SourceRemoteLog = "remote-log";

    public const int MaxLogChars = 256 * 1024;
    public const int MaxParts = 7;
    public const int MaxCrumbs = 40;
    public const int MaxCrumbChars = 900;
    public const int MaxEventBytes = 44 * 1024;
    const int MaxExtra = 45;
    const int MaxExtraValue = 100;
    const int CrumbOverhead = 60;    // console crumb: {t,type,msg} framing
    const int EventOverhead = 6144;  // event envelope: id/tags/error/runtime/user

    /// <summary>A valid support code, else null (never invent one).</summary>
    public static string? ValidSupportCode(string? sc) => TelemetryUser.ValidCode(sc);

    /// <summary>
    /// RandomId and ToBase36 both index this 36-char table, so its length is the radix of every
    /// generated id.
    /// </summary>
    static readonly char[] B32 = "0123456789abcdefghijklmnopqrstuvwxyz".ToCharArray();
    static readonly char[] PathSep = { '/' };
    static readonly char[] PortSep = { ':' };

    /// <summary>Brand = host with the API subdomain stripped.</summary>
    public static string BrandOf(string apiRoot)
    {
        string host = apiRoot.Trim();
        // Without "://" the whole trimmed input is taken as the host.
        int scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) host = host[(scheme + 3)..];
        host = host.Split(PathSep)[0].Split(PortSep)[0].ToLowerInvariant();
        return host.StartsWith("api.", StringComparison.Ordinal) ? host[4..] : host;
    }

    /// <summary>10-char base36 envelope id.</summary>
    public static string RandomId()
    {
        Span<char> s = stackalloc char[10];
        for (int i = 0; i < s.Length; i++) s[i] = B32[RandomNumberGenerator.GetInt32(B32.Length)];
        return new string(s);
    }

    /// <summary>Events for the report, oldest part first, newest-part-last.</summary>
    public static IReadOnlyList<JsonObject> Build(
        DiagnosticsReport report, string brand, long nowMs, Func<string> idGen)
    {
        // Lines are scrubbed before the tail budget is counted, so MaxLogChars applies to scrubbed
        // text.
        List<string> lines = Tail(report.LogLines.Select(DiagScrubber.Scrub).ToList());
        List<List<string>> parts = ChunkByBudget(PackCrumbs(lines));
        // Parts run oldest first, so trimming from the front drops the oldest log: with 9 parts,
        // parts 1 and 2 are dropped.
        if (parts.Count > MaxParts) parts = parts.Skip(parts.Count - MaxParts).ToList(); // keep newest
        // An empty log still yields one event, so the tags, runtime and extra settings are still
        // reported.
        if (parts.Count == 0) parts.Add(new List<string>()); // header-only diagnostic
        // One diag id is shared by all parts; each event also draws its own envelope id from
        // idGen.
        var diagId = idGen();
        return parts.Select((crumbs, i) => Event(report, brand, nowMs, idGen, diagId, i + 1, parts.Count, crumbs)).ToList();
    }

    /// <summary>The body the edge expects: <c>{ v, sdk, sentAt, events: [event] }</c>.</summary>
    public static string Batch(JsonObject ev, long nowMs) => new JsonObject
    {
        ["v"] = 1,
        ["sdk"] = Sdk,
        ["sentAt"] = nowMs,
        ["events"] = new JsonArray { ev.DeepClone() },
    }.ToJsonString();

    /// <summary>
    /// POSTs every part to <c>/telemetry/errors</c>, one event per request. Throws on a
    /// 5xx or a failed (0) part so the caller can surface a real error.
    /// </summary>
    public static async Task<DiagnosticsSent> SendAsync(
        DiagnosticsReport report, string apiRoot,
        Func<string, string, CancellationToken, Task<int>> post,
        Func<long> nowMs, CancellationToken ct = default, Func<string>? idGen = null)
    {
        string root = apiRoot.Trim().TrimEnd('/');
        long now = nowMs();
        var events = Build(report, BrandOf(root), now, idGen ?? RandomId);
        foreach (var ev in events)
        {
            // Every part carries the same sentAt. Parts are posted one at a time, so a throw stops
            // the remaining parts after the earlier ones have gone out.
            int status = await post(root + "/telemetry/errors", Batch(ev, now), ct).ConfigureAwait(false);
            // 4xx statuses do not throw; only 0 and 5xx count as a failure.
            if (status >= 500 || status == 0) throw new HttpRequestException($"telemetry HTTP {status}");
        }
        // Build always returns at least one event, so index 0 exists.
        var tags = events[0]["tags"]!.AsObject();
        return new DiagnosticsSent(tags["diag"]!.GetValue<string>(), events.Count);
    }

    /// <summary>Keep the newest lines totalling ≤ MaxLogChars (scan newest→oldest).</summary>
    static List<string> Tail(List<string> lines)
    {
        int total = 0, start = lines.Count;
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            // The +1 counts the joining newline. The loop breaks before start moves, so a newest
            // line longer than MaxLogChars leaves an empty result.
            total += lines[i].Length + 1;
            if (total > MaxLogChars) break;
            start = i;
        }
        return lines.GetRange(start, lines.Count - start);
    }

    /// <summary>Pack newest-last lines into ≤ MaxCrumbChars crumbs.</summary>
    static List<string> PackCrumbs(List<string> lines)
    {
        var crumbs = new List<string>();
        var cur = new StringBuilder();
        foreach (string line in lines)
        {
            string rest = line;
            // Pieces are exactly 900 chars. The remainder falls through and can share a crumb with
            // the following lines.
            while (rest.Length > MaxCrumbChars) // hard-split a giant unbroken line
            {
                if (cur.Length > 0) { crumbs.Add(cur.ToString()); cur.Clear(); }
                crumbs.Add(rest[..MaxCrumbChars]);
                rest = rest[MaxCrumbChars..];
            }
            // The +1 is the '\n' separator appended below.
            if (cur.Length > 0 && cur.Length + 1 + rest.Length > MaxCrumbChars)
            {
                crumbs.Add(cur.ToString());
                cur.Clear();
            }
            if (cur.Length > 0) cur.Append('\n');
            cur.Append(rest);
        }
        if (cur.Length > 0) crumbs.Add(cur.ToString());
        return crumbs;
    }

    /// <summary>
    /// Split crumbs into events under the 44 KB ceiling. Budget per crumb is its UTF-8
    /// bytes + framing, against the ceiling less the envelope overhead; at most
    /// MaxCrumbs crumbs per event.
    /// </summary>
    static List<List<string>> ChunkByBudget(List<string> crumbs)
    {
        var parts = new List<List<string>>();
        var cur = new List<string>();
        int total = 0;
        foreach (string c in crumbs)
        {
            // Bytes, not chars, because the cap is on wire size. Each event gets 45056 - 6144 =
            // 38912 bytes for crumbs.
            int bytes = Encoding.UTF8.GetByteCount(c) + CrumbOverhead;
            // The Count > 0 guard puts every crumb into some part, even one that alone exceeds the
            // budget.
            if (cur.Count > 0 && (cur.Count >= MaxCrumbs || total + bytes > MaxEventBytes - EventOverhead))
            {
                parts.Add(cur);
                cur = new List<string>();
                total = 0;
            }
            cur.Add(c);
            total += bytes;
        }
        if (cur.Count > 0) parts.Add(cur);
        return parts;
    }

    static string Cut(string s, int max) => s.Length <= max ? s : s[..max];

    static JsonObject Event(DiagnosticsReport r, string brand, long nowMs, Func<string> idGen,
        string diagId, int part, int parts, List<string> crumbs)
    {
        var breadcrumbs = new JsonArray(crumbs.Select(c => (JsonNode)new JsonObject
        {
            // Every crumb carries the report time, not the time of its log lines.
            ["t"] = nowMs,
            ["type"] = "console",
            ["msg"] = c,
        }).ToArray());

        var extra = new JsonObject();
        foreach (var kv in r.Snapshot.Take(MaxExtra))
            extra[Cut(kv.Key, MaxCrumbs)] = Cut(DiagScrubber.Scrub(kv.Value), MaxExtraValue);

        var tags = new JsonObject
        {
            ["diag"] = diagId,
            ["part"] = $"{part}/{parts}",
            ["source"] = Cut(r.Source, MaxCrumbs),
            ["model"] = "Windows PC",
            ["windows"] = Cut(r.OsVersion, MaxCrumbs),
        };

        var runtime = new JsonObject
        {
            ["ua"] = Cut($"VelreVan-Windows/{r.AppVersion} ({r.OsVersion})", 200),
            ["platform"] = "windows",
            ["appVersion"] = Cut(r.AppVersion, 32),
        };
        if (r.Lang is not null) runtime["lang"] = r.Lang;
        if (r.TimeZone is not null) runtime["tz"] = r.TimeZone;

        // The id is the base36 timestamp followed by a 10-char random suffix.
        var ev = new JsonObject
        {
            ["v"] = 1,
            ["id"] = ToBase36(nowMs) + idGen(),
            ["ts"] = nowMs,
            ["app"] = App,
            ["brand"] = brand,
            ["env"] = r.Env,
            ["kind"] = Kind,
            ["level"] = "error",
            ["handled"] = true,
            ["mechanism"] = "manual",
            ["error"] = new JsonObject
            {
                ["name"] = ErrorName,
                ["message"] = "Garvora Phone: diagnostics report from the PC (" + r.Source + ")",
            },
            ["page"] = new JsonObject { ["route"] = "sipphone/" + r.Source, ["visible"] = true },
        };
        if (ReleaseShaOf(r) is { } sha) ev["release"] = new JsonObject { ["sha"] = sha };
        if (r.LocationId is { Length: > 0 } loc) ev["location"] = Cut(loc, 64);
        ev["runtime"] = runtime;
        ev["breadcrumbs"] = breadcrumbs;
        ev["tags"] = tags;
        if (ValidSupportCode(r.SupportCode) is { } sc)
            ev["user"] = new JsonObject { ["sc"] = sc };
        if (extra.Count > 0) ev["extra"] = extra;
        return ev;
    }

    /// <summary>
    /// Accept a SHA ONLY when the trimmed, lowercased value is 7..40 chars AND every
    /// char is an ASCII hex digit. Anything else — null/blank/non-hex/out-of-range
    /// — yields null. The report's value is preferred over the compile-time build info.
    /// </summary>
    internal static string? ReleaseShaOf(DiagnosticsReport r)
    {
        // The report's value wins over build info. If both are null, no release is attached.
        string? sha = (r.ReleaseSha ?? TelemetryBuildInfo.Current?.Sha)
            ?.Trim().ToLowerInvariant();
        if (sha is { Length: >= 7 and <= MaxCrumbs } && sha.All(char.IsAsciiHexDigit))
            return sha;
        return null;
    }

    /// <summary>Base36 of the epoch timestamp.</summary>
    static string ToBase36(long v)
    {
        // Zero or negative timestamps encode as "0", since the loop emits nothing for them.
        if (v <= 0) return "0";
        var sb = new StringBuilder();
        for (long n = v; n > 0; n /= 36) sb.Insert(0, B32[n % 36]);
        return sb.ToString();
    }
}
