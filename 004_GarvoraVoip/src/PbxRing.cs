/*
 * Reads a ringtone kind, signal and group from the X-Garvora-Ring header or from push fields. Each
 * field is validated on its own, and an invalid field becomes null. A result with all three fields
 * null is returned as null, and WithInvite fills gaps from the INVITE's ring.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Garvora.Voip;

/// <summary>X-Garvora-Ring carries the PBX's ringtone kind, signal and group for a call.</summary>
public sealed partial record PbxRing(string? Kind = null, string? Signal = null, string? Group = null)
{
    public const string Header = "X-Garvora-Ring";
    public const string Factory = "factory";

    public static readonly IReadOnlyList<string> Kinds = new ReadOnlyCollection<string>(["distributed", "direct", "internal", "transfer"]);

    /// <summary>
    /// The length cap applies only to catalog signals, since custom signals are fixed at 13
    /// characters.
    /// </summary>
    private const int CatalogMaxLen = 40;

    public bool IsEmpty => Kind == null && Signal == null && Group == null;

    /// <summary>
    /// Lowercase segments joined by single hyphens, as in ring-soft-chime; trailing or doubled
    /// hyphens fail.
    /// </summary>
    [GeneratedRegex("^ring-[a-z0-9]+(?:-[a-z0-9]+)*$")]
    private static partial Regex CatalogRe();
    [GeneratedRegex("^ownr-[a-f0-9]{8}$")]
    private static partial Regex CustomRe();
    [GeneratedRegex("^[A-Za-z0-9._-]{1,80}$")]
    private static partial Regex RefRe();

    /// <summary>Fills values missing here from the INVITE's ring; values already set here win.</summary>
    public PbxRing WithInvite(PbxRing? invite)
        => invite is null ? this : new PbxRing(Kind ?? invite.Kind, Signal ?? invite.Signal, Group ?? invite.Group);

    public static string? ValidKind(string? v)
    {
        var value = v?.Trim().ToLowerInvariant();
        // For example, " Direct " becomes direct.
        return value != null && Kinds.Contains(value) ? value : null;
    }

    public static string? ValidSignal(string? v)
    {
        var value = v?.Trim();
        // Signals are trimmed but not lowercased, so Ring-classic or ownr-ABCDEF12 fail both
        // patterns and give null.
        return value == null || !(value.Length <= CatalogMaxLen && CatalogRe().IsMatch(value))
            && !CustomRe().IsMatch(value) ? null : value;
    }

    public static string? ValidRef(string? v)
    {
        var value = v?.Trim();
        return value == null || !RefRe().IsMatch(value) ? null : value;
    }

    public static PbxRing? Parse(string? header)
    {
        if (string.IsNullOrWhiteSpace(header) || header.Length > 512) return null;
        var values = new Dictionary<string, string>();
        foreach (var item in header.Split(';'))
        {
            var equals = item.IndexOf('=');
            // Parts without '=' or with an empty name are ignored, and the first of a repeated key
            // is kept. For example, kind=Direct; sig="ring-classic"; grp=sales.1 gives direct,
            // ring-classic and sales.1.
            if (equals > 0) values.TryAdd(item[..equals].Trim().ToLowerInvariant(), item[(equals + 1)..].Trim().Trim('"'));
        }
        var ring = new PbxRing(ValidKind(values.GetValueOrDefault("kind")), ValidSignal(values.GetValueOrDefault("sig")), ValidRef(values.GetValueOrDefault("grp")));
        return ring.IsEmpty ? null : ring;
    }

    /// <summary>From push data: kind and signal only, no group.</summary>
    public static PbxRing? FromPush(string? rk, string? rs)
    {
        var ring = new PbxRing(ValidKind(rk), ValidSignal(rs));
        return ring.IsEmpty ? null : ring;
    }
}
