using VelreVan.Offline;
using Garvora.Voip;

namespace VelreVan.Api;

/// <summary>A resolved PA data scope: the caller-account identity tuple plus the loaded
/// profile. <see cref="Key"/> is the "sub|owner|location" format.</summary>
public sealed record PaDataScope(string? Sub, string? OwnerId, string? LocationId, PaBinding? Profile)
{
    /// <summary>
    /// Null parts render as empty, so a scope with no owner gives "sub||location"; the separator is
    /// not escaped, so a "|" inside a part makes keys ambiguous.
    /// </summary>
    public string Key => $"{Sub}|{OwnerId}|{LocationId}";
}

/// <summary>The host transport seen by the PA line engines.</summary>
public interface IPaDataLine
{
    PaRpc Rpc { get; }
    PaCapabilities Capabilities { get; }
    /// <summary>Short form of <see cref="PaRpc.Request"/> taking only the operation, its
    /// arguments and the callback.</summary>
    void Request(string op, System.Text.Json.Nodes.JsonObject? a, Action<PaOutcome> cb);
    void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener);
    void RefreshHello();
}

/// <summary>Adapter exposing the host <see cref="PaRpc"/> to core consumers.</summary>
public sealed class PaRpcDataLine : IPaDataLine
{
    private PaRpc rpc;
    public PaRpcDataLine(PaRpc rpc) => this.rpc = rpc;
    public PaRpc Rpc => rpc;
    public PaCapabilities Capabilities => rpc.Capabilities;
    public void Request(string op, System.Text.Json.Nodes.JsonObject? a, Action<PaOutcome> cb)
        => rpc.Request(op, a, cb, null, null, null);
    public void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener)
        => rpc.Watch(key, topics, listener);
    public void RefreshHello() => rpc.RefreshHello();
}

/// <summary>Parses a PA snapshot time.</summary>
public static class PaTime
{
    /// <summary>Unix ms, or null when the string is not PaWire.Time-shaped or cannot be parsed.</summary>
    public static long? Ms(string? s)
    {
        // The shape check runs before parsing, so strings DateTimeOffset would accept but
        // PaWire.Time rejects still yield null.
        if (s == null || !PaWire.Time.IsMatch(s)) return null;
        // A value without an offset is read as UTC rather than local time.
        return System.DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t.ToUnixTimeMilliseconds() : null;
    }
}
