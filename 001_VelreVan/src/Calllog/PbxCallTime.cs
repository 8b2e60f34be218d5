using System.Text.Json;
using VelreVan.Api;

namespace VelreVan.Calllog;

/// <summary>Call ids begin with the call's start second. Pure.</summary>
public static class PbxCallTime
{
    public const long SlackMs = 60_000;

    /// <summary>"1782650247.16414245" → its UTC millis; null for everything
    /// that is not a 10-digit-second id.</summary>
    public static long? OfCallId(string? callId)
    {
        // An id with no dot is parsed whole.
        string? head = callId?.Split('.')[0];
        // The 10-digit bound rejects short ids and keeps sec * 1000 far from overflow. For
        // example, 1782650247 becomes 1_782_650_247_000.
        return long.TryParse(head, out long sec) && sec is >= 1_000_000_000 and <= 9_999_999_999
            ? sec * 1000L
            : null;
    }
}
