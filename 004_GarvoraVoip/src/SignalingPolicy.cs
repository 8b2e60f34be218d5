using System.Text.RegularExpressions;

namespace Garvora.Voip;

/// <summary>Backup transport: the parsed and validated fallback spec.</summary> <param name="Path">Server-named path; only wss fallback paths are honored.</param> <param name="Url">wss endpoint, validated by <see cref="SignalingPolicy.ParseFallback"/>.</param> <param name="Cloud">aws/yc.</param>
public sealed record SignalingFallbackSpec(string Path, string Url, string Cloud);

/// <summary>The signaling-transport policy, wire v1.</summary> <param name="Id">^[A-Za-z0-9._-]{1,48}$; "fb1-default" when the row omits it.</param> <param name="Fallback">null when the backup is absent or unusable.</param>
public sealed record SignalingPolicy(string Id, SignalingFallbackSpec? Fallback, TransportTimers Timers)
{
    /// <summary>Old host / absent / unknown v. No fallback, default timers.</summary>
    public static readonly SignalingPolicy None = new("legacy", null, TransportTimers.Defaults);

    // ^wss://host(:port)?(path)?$, printable ASCII, no userinfo/credentials, no space.
    private static readonly Regex WssRe = new(@"^wss://[A-Za-z0-9.-]+(:\d{1,5})?(/[A-Za-z0-9._~/-]*)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Ids outside this pattern, including null and over 48 characters, are replaced by
    /// "fb1-default" in Parse rather than rejected.
    /// </summary>
    private static readonly Regex IdRe = new(@"^[A-Za-z0-9._-]{1,48}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The fallback leg, or null for anything unusable. Refuses absent values and a cloud mismatch fail-closed.
    /// </summary>
    public static SignalingFallbackSpec? ParseFallback(string? path, string? url, string? cloud, string? accountCloud)
    {
        // Unknown path → no follow-up, not a crash.
        var p = SignalingPaths.Parse(path);
        // Only a path that parses and counts as a fallback goes on; a known non-fallback path also
        // yields null.
        if (p is not { } pp || !SignalingPaths.IsFallback(pp)) return null;
        // Trimming lets surrounding whitespace pass, but any inner space or userinfo still fails
        // the pattern below.
        var u = (url ?? "").Trim();
        if (!WssRe.IsMatch(u)) return null;
        // The cloud must be exactly "aws" or "yc", case-sensitive, even when the account cloud is
        // unknown.
        if (cloud != "aws" && cloud != "yc") return null;
        // A cloud that contradicts the account's own is a typed-in mistake: refuse to follow it, fail closed.
        if (accountCloud is not null && cloud != accountCloud) return null;
        // The path is stored as the raw string, so FallbackPath maps only the two wss names and
        // returns null for any other fallback path.
        return new SignalingFallbackSpec(path!, u, cloud!);
    }

    /// <summary>
    /// Only v=1 is understood; anything else yields <see cref="None"/>. A fallback that fails its checks downgrades to null (no follow-up) while the timers are kept.
    /// </summary>
    public static SignalingPolicy? Parse(
        int? v, string? id, string? path, string? url, string? cloud, string? accountCloud,
        IReadOnlyDictionary<string, double>? timers = null, IReadOnlyList<double>? probeBackoff = null)
    {
        // The range 1..1 accepts only v = 1; null and every other version fall back to None, so
        // this never returns null.
        if (v is not (>= 1 and <= 1)) return None;
        // A bad fallback or id downgrades only that field; the timers are still taken from the
        // row.
        return new SignalingPolicy(
            id is not null && IdRe.IsMatch(id) ? id : "fb1-default",
            ParseFallback(path, url, cloud, accountCloud),
            TransportTimers.Of(timers, probeBackoff));
    }

    /// <summary>Phone-side name of Fallback.Path, null when there is no fallback or its path is not a wss one.</summary>
    public SignalingPath? FallbackPath => Fallback?.Path switch
    {
        "relay_wss" => SignalingPath.RelayWss,
        "direct_wss" => SignalingPath.DirectWss,
        _ => null,
    };
}
