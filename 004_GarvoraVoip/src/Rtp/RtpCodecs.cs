using System.Collections.Concurrent;

namespace Garvora.Voip.Rtp;

/// <summary>Audio codec registry.</summary>
public static class RtpCodecs
{
    /// <summary>
    /// Keys are upper-cased names, and every lookup upper-cases its argument, so names match
    /// regardless of case. Registration and removal may run alongside lookups.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IAudioCodecFactory> Registry = new(new Dictionary<string, IAudioCodecFactory>
    {
        ["PCMU"] = new Builtin("PCMU", 8000, 0, () => new G711Codec(false)),
        ["PCMA"] = new Builtin("PCMA", 8000, 8, () => new G711Codec(true)),
        ["G722"] = new Builtin("G722", 8000, 9, () => new G722Codec()),
        ["OPUS"] = new Builtin("opus", 48000, 111, () => new OpusCodec(null), 2, OpusCodec.OfferFmtp),
    });

    /// <summary>
    /// Names Unregister refuses to remove, compared in upper case.
    /// </summary>
    private static readonly HashSet<string> Fixed = ["PCMU", "PCMA"];

    private sealed record Builtin(string Name, int Clock, int DefaultPt, Func<IAudioCodec> Make, int Channels = 1, string? Fmtp = null)
        : IAudioCodecFactory
    {
        public IAudioCodec Create() => Make();
    }

    /// <summary>Register a plug-in codec. Re-registering an existing name replaces the factory.</summary>
    public static void Register(IAudioCodecFactory f)
    {
        // The indexer overwrites any existing entry under the same upper-cased name, built-ins
        // included.
        Registry[f.Name.ToUpperInvariant()] = f;
    }

    /// <summary>Remove a registered plug-in (built-ins can't be removed).</summary>
    public static void Unregister(string name)
    {
        if (!Fixed.Contains(name.ToUpperInvariant()))
            Registry.TryRemove(name.ToUpperInvariant(), out _);
    }

    /// <summary>Every codec name we can decode.</summary>
    public static IReadOnlySet<string> Supported => Registry.Keys.ToHashSet();

    /// <summary>Lookup a factory by name (null if unknown).</summary>
    public static IAudioCodecFactory? Factory(string name) =>
        Registry.GetValueOrDefault(name.ToUpperInvariant());

    /// <summary>Fresh stateful codec for a negotiated name (null if unknown).</summary>
    public static IAudioCodec? Of(string name) => Factory(name)?.Create();

    /// <summary>name (upper) → RTP clock for SDP: built-ins + every registered codec.</summary>
    public static IReadOnlyDictionary<string, int> Clocks()
    {
        var m = new Dictionary<string, int>(Sdp.Known);
        // A registry entry replaces the clock from the base table when both have the same
        // upper-cased name.
        foreach (var f in Registry.Values) m[f.Name.ToUpperInvariant()] = f.Clock;
        return m;
    }
}
