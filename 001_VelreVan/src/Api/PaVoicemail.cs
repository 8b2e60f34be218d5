namespace VelreVan.Api;

using Garvora.Voip;

/// <summary>The PA voicemail surface: the new count comes from the MWI NOTIFY (<c>Messages-Waiting</c>) surfaced as
/// SipUaEvent.Mwi, and listening dials <see cref="ListenNumber"/>. A waiting flag with an unknown count renders as one
/// message; an explicit count renders as itself, zero clears.</summary>
public static class PaVoicemail
{
    public const string ListenNumber = "*5";

    public static int? NewCount(SipUaEvent.Mwi? m)
        => m is null ? null : m.Waiting ? Math.Max(1, m.NewCount) : m.NewCount > 0 ? m.NewCount : null;

    /// <summary>
    /// Listening is offered only outside a call.
    /// </summary>
    public static bool CanListen(bool inCall) => !inCall;
}
