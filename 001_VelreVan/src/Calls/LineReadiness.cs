using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// Pure readiness reducer — account + stored line + connection + registration → the wording and
/// severity the line page shows. Deliberately friendly and calm: the point is to reassure
/// ("connecting", "reconnecting"), not to alarm.
/// </summary>
public static class LineReadiness
{
    /// <summary>
    /// Readiness verdict.
    /// </summary>
    /// <param name="Text">What the line page shows.</param>
    /// <param name="Ready">The line can receive calls.</param>
    /// <param name="Problem">A problem state — show the caution treatment.</param>
    public sealed record State(PhoneText Text, bool Ready, bool Problem)
    {
        /// <summary>Whether the line page runs the cannot-dial treatment.</summary>
        /// <remarks>The inverse of <see cref="Ready"/>.</remarks>
        public bool NoLine => !Ready;
    }

    /// <summary>
    /// Reduce the readiness verdict.
    /// </summary>
    /// <param name="line">The stored line (<c>null</c> = not yet known).</param>
    /// <param name="hasAccount">A routing account exists (otherwise this device hasn't connected).</param>
    /// <param name="extensionEnabled">Phone is switched on (otherwise the line is disabled by design).</param>
    /// <param name="offline">No internet right now.</param>
    /// <param name="deviceRegistered">Whether the hotline currently has this device's softphone as a destination. <c>false</c> means a missed call would not be rung through — so we say so plainly; <c>null</c>/omitted means "not known", which keeps wording unchanged for callers that don't share it.</param>
    /// <returns>The verdict; one verdict, stated honestly:
    /// access off → <c>AccessDisabled</c>; no account → <c>PhoneNotConnected</c>;
    /// PIN mismatch → <c>SecurityCheckFailed</c>; offline → <c>NoInternet</c>. Then SIP: Registered →
    /// <c>ReadyForCalls</c>, or <c>PhoneConnected</c> when the device is known not to be one of the
    /// hotline's destinations; Failed → <c>NoTelephony</c>; mid-reconnect →
    /// <c>Reconnecting</c>; else <c>ConnectingPhone</c>.</returns>
    public static State Of(PhoneLineState? line, bool hasAccount, bool extensionEnabled, bool offline,
        bool? deviceRegistered = null)
    {
        // Revocation or a switched-off phone is checked first, so it outranks a missing account, a
        // PIN mismatch and being offline.
        if (line is { Revoked: true } || !extensionEnabled)
            return new State(PhoneText.Of("AccessDisabled"), Ready: false, Problem: true);
        // No account is not a problem state: the device has simply not connected yet.
        if (!hasAccount) return new State(PhoneText.Of("PhoneNotConnected"), Ready: false, Problem: false);
        if (line is { PinMismatch: true })
            return new State(PhoneText.Of("SecurityCheckFailed"), Ready: false, Problem: true);
        // Offline is checked before the SIP state, so a stale Registered state never reads as
        // ready while there is no internet.
        if (offline) return new State(PhoneText.Of("NoInternet"), Ready: false, Problem: true);
        // SIP readiness LAST, so the offline/locked wording always wins over it.
        return line?.State switch
        {
            // The hotline only routes a call to this device while its softphone is one of
            // the line's destinations; when that is known not to hold, say "connected".
            SipUaRegistrationState.Registered => deviceRegistered == false
                ? new State(PhoneText.Of("PhoneConnected"), Ready: true, Problem: false)
                : new State(PhoneText.Of("ReadyForCalls"), Ready: true, Problem: false),
            SipUaRegistrationState.Failed => new State(PhoneText.Of("NoTelephony"), Ready: false, Problem: true),
            _ when line?.Reconnecting == true => new State(PhoneText.Of("Reconnecting"), Ready: false, Problem: true),
            _ => new State(PhoneText.Of("ConnectingPhone"), Ready: false, Problem: false),
        };
    }
}
