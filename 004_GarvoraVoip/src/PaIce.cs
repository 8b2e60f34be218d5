/*
 * Validates the iceServers array of a JSON payload into IceServer records, schedules their refresh
 * and merges them with cloud servers. Parse rejects the whole payload on any bad entry.
 * RefreshInMs works from the earliest expiry that Parse attached, and Merge keeps local entries
 * ahead of cloud ones.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Voip;

/// <summary>Validates and merges ICE (STUN/TURN) server lists.</summary>
public static class PaIce
{
    public const long MaxTtlMs = 3_600_000;
    public const long MinRefreshMs = 30_000;
    /// <summary>
    /// The port must have two to five digits, so a URL without a port never matches, and neither
    /// does a bracketed IPv6 host.
    /// </summary>
    private static readonly Regex Url = new(@"^(stun|turn|turns):[A-Za-z0-9.-]{1,253}:[0-9]{2,5}(\?transport=(udp|tcp))?$",
        RegexOptions.CultureInvariant);

    public static IReadOnlyList<IceServer>? Parse(JsonObject data, DateTimeOffset now)
    {
        if (data["iceServers"] is not JsonArray servers || servers.Count is < 1 or > 4) return null;
        var expiresAt = TransportManifests.ParseTime(PaWire.Str(data, "expiresAt"));
        if (expiresAt is null || expiresAt <= now) return null;
        var bounded = now.AddMilliseconds(MaxTtlMs);
        // For example, an expiry two hours ahead is cut to now plus 3,600,000 ms.
        if (expiresAt > bounded) expiresAt = bounded;
        List<IceServer> list = [];
        foreach (var item in servers)
        {
            if (item is not JsonObject server || server["urls"] is not JsonArray urls || urls.Count is < 1 or > 6) return null;
            List<string> endpoints = [.. urls.Select(PaWire.Str)];
            // A single URL that is null or fails the pattern discards every server, not just this
            // one.
            if (endpoints.Any(u => u is null || !Url.IsMatch(u))) return null;
            var user = PaWire.Str(server, "username");
            var pass = PaWire.Str(server, "credential");
            if (user is { Length: > 128 } || pass is { Length: > 128 }) return null;
            // Only servers with a TURN URL carry the credentials' expiry.
            var hasTurn = endpoints.Any(u => u.StartsWith("turn", StringComparison.Ordinal));
            // The turn prefix also matches turns URLs, while STUN-only servers get a null expiry.
            list.Add(new IceServer(endpoints, user, pass, hasTurn ? expiresAt : null));
        }
        return list;
    }

    /// <summary>Half the time to the earliest expiry (at most one hour ahead), but no less than 30 seconds.</summary>
    public static long RefreshInMs(IReadOnlyList<IceServer> local, DateTimeOffset now)
    {
        // If no server has an expiry, the default of one hour ahead gives a refresh in 1,800,000
        // ms.
        var expiry = local.Where(s => s.ExpiresAt.HasValue).Select(s => s.ExpiresAt!.Value).DefaultIfEmpty(now.AddMilliseconds(MaxTtlMs)).Min();
        // For example, an expiry 10 minutes ahead gives 300,000 ms, and an expiry already past
        // gives a negative half, so the 30,000 ms floor applies.
        return Math.Max(MinRefreshMs, (long)(expiry - now).TotalMilliseconds / 2);
    }

    /// <summary>Usable servers without duplicate URL sets. Order: local, then cloud.</summary>
    public static IReadOnlyList<IceServer> Merge(IReadOnlyList<IceServer>? local, IReadOnlyList<IceServer> cloud, DateTimeOffset now)
    {
        List<IceServer> every = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var server in (local ?? []).Concat(cloud))
        {
            if (!server.IsUsable(now)) continue;
            // The URLs are joined in order, so the same URLs in another order count as distinct,
            // and the first server with a key wins.
            var key = string.Join(",", server.Urls);
            if (seen.Add(key)) every.Add(server);
        }
        return every;
    }
}
