using System.Net.Security;
using System.Net.Sockets;

namespace Garvora.Voip;

/// <summary>
/// The closed vocabulary of signaling-transport failures; reasons and outcomes are projected from <see cref="SignalingFailure"/>.
/// </summary>
public enum SignalingFailureKind
{
    /// <summary>Socket/DNS: nothing beyond the generic dial error.</summary>
    ConnectFailed,

    /// <summary>A measured connect timeout.</summary>
    ConnectTimeout,

    /// <summary>TLS handshake failed.</summary>
    HandshakeFailed,

    /// <summary>The stream was lost.</summary>
    StreamLost,

    /// <summary>Post-connect silence — keepalive watchdog.</summary>
    KeepaliveTimeout,

    /// <summary>Connected, then REGISTER timed out.</summary>
    RegisterTimeout,

    /// <summary>Transport refusal with a reason.</summary>
    Refused,

    /// <summary>Certificate pin mismatch.</summary>
    PinMismatch,

    /// <summary>401/403: a wrong login.</summary>
    AuthRejected,

    /// <summary>PBX down/removed.</summary>
    PbxOffline,

    /// <summary>No network.</summary>
    NoNetwork,

    /// <summary>An established connection dropped with no failure of its own.</summary>
    DropNone,

    /// <summary>The connection dropped before it registered.</summary>
    DropBeforeRegistered,
}

/// <summary>One failure. Kind says what happened; Refusal names the refusal reason.</summary>
public readonly record struct SignalingFailure(SignalingFailureKind Kind, string? Refusal = null)
{
    /// <summary>
    /// Shared instances for the kinds that carry no refusal reason; Refused is built per call so it
    /// can hold its reason.
    /// </summary>
    public static readonly SignalingFailure ConnectFailed = new(SignalingFailureKind.ConnectFailed);

    public static readonly SignalingFailure ConnectTimeout = new(SignalingFailureKind.ConnectTimeout);

    public static readonly SignalingFailure HandshakeFailed = new(SignalingFailureKind.HandshakeFailed);

    public static readonly SignalingFailure StreamLost = new(SignalingFailureKind.StreamLost);

    public static readonly SignalingFailure KeepaliveTimeout = new(SignalingFailureKind.KeepaliveTimeout);

    public static readonly SignalingFailure RegisterTimeout = new(SignalingFailureKind.RegisterTimeout);

    public static readonly SignalingFailure PinMismatch = new(SignalingFailureKind.PinMismatch);

    public static readonly SignalingFailure AuthRejected = new(SignalingFailureKind.AuthRejected);

    public static readonly SignalingFailure PbxOffline = new(SignalingFailureKind.PbxOffline);

    public static readonly SignalingFailure NoNetwork = new(SignalingFailureKind.NoNetwork);

    /// <summary>Refusal; <paramref name="why"/> is the refusal reason.</summary>
    public static SignalingFailure Refused(string? why) => new(SignalingFailureKind.Refused, why);

    /// <summary>
    /// -> the switch reason token. None for a refusal and for an exchange-layer failure (outcome set instead).
    /// </summary>
    public string? SwitchReason => Kind switch
    {
        SignalingFailureKind.ConnectFailed => "connect_failed",
        SignalingFailureKind.ConnectTimeout => "connect_timeout",
        SignalingFailureKind.HandshakeFailed => "handshake_failed",
        SignalingFailureKind.StreamLost => "stream_lost",
        SignalingFailureKind.KeepaliveTimeout => "keepalive_timeout",
        SignalingFailureKind.RegisterTimeout => "register_timeout",
        _ => null,
    };

    /// <summary>-> the outcome tag of an exchange-layer failure, null otherwise.</summary>
    public string? Outcome => Kind switch
    {
        SignalingFailureKind.PinMismatch => "pin_mismatch",
        SignalingFailureKind.AuthRejected => "auth_rejected",
        SignalingFailureKind.PbxOffline => "pbx_offline",
        SignalingFailureKind.NoNetwork => "no_network",
        SignalingFailureKind.Refused => Refusal is "device_disabled" or "extension_disabled" ? "device_disabled" : "feature_missing",
        _ => null,
    };

    /// <summary>A connect-layer error -> the failure vocabulary. TLS-pin-mismatch is its own value.</summary>
    public static SignalingFailure OfConnect(Exception error)
    {
        // Only transport exceptions are mapped by kind; any other exception falls through to the
        // errno check.
        if (error is SipTransportException ste)
        {
            switch (ste.Kind)
            {
                // A pin mismatch is an outcome, not a switch reason, so it is kept apart from the
                // generic TLS failure below.
                case SipTransportErrorKind.TlsPinMismatch: return PinMismatch;
                case SipTransportErrorKind.Tls: return HandshakeFailed;
                case SipTransportErrorKind.Timeout: return ConnectTimeout;
                // A relay error carries its own failure when set; without one it falls through to
                // the errno check and then ConnectFailed.
                case SipTransportErrorKind.Relay:
                    if (ste.RelayFailure is { } rf) return rf;
                    break;
            }
        }
        // A connect timeout in whatever shape the exception arrived.
        if (ConnDropReasons.ErrnoOf(error) == "ETIMEDOUT") return ConnectTimeout;
        // Anything unrecognized ends up as ConnectFailed, so the result always has a switch reason
        // unless a relay failure said otherwise.
        return ConnectFailed;
    }

    /// <summary>
    /// Example: a refusal with reason "device_disabled" prints as "Refused(device_disabled)"; kinds
    /// without a reason print the bare name.
    /// </summary>
    public override string ToString() => Refusal is not null ? $"{Kind}({Refusal})" : Kind.ToString();
}

/// <summary>Route memory: the path that last registered, kept with the policy id and the network identity that earned it.</summary>
/// <param name="NetworkKey">the remembered phone network</param>
/// <param name="AtMs">the remembered unix ms</param>
/// <param name="PolicyId">null = none</param>
/// <param name="Path">The path that last registered.</param>
public sealed record SignalingRouteMemory(SignalingPath Path, string NetworkKey, long AtMs, string? PolicyId);
