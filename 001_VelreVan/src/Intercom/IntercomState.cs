/*
 * Immutable records describe an intercom site and one snapshot of the intercom screen state, with
 * Empty as the starting snapshot before anything has loaded.
 */
using System;
using System.Collections.Generic;
using Garvora.Voip.Intercom;

namespace VelreVan.Intercom
{
    /// <summary>
    /// Positional record, so two places compare equal when all seven strings match.
    /// </summary>
    public sealed record IntercomPlace(
        string OwnerId,
        string LocationId,
        string WsUrl,
        string Brand,
        string Cloud,
        string InstallId,
        string UiLang
    );

    /// <summary>
    /// Record equality compares Feed and Disclose by list reference, not by content.
    /// </summary>
    public sealed record IntercomView(
        IcomRole Role,
        bool Loading,
        bool Available,
        string? Reason,
        string? Error,
        IntercomPairState Pair,
        string? DeviceLabel,
        bool Mode,
        bool Connecting,
        IntercomTalkState Talk,
        string? PeerLang,
        string? PeerLangSource,
        IntercomMicState Mic,
        IReadOnlyList<IntercomLine> Feed,
        string? Code,
        long CodeExpiresAt,
        IReadOnlyList<string> Disclose,
        bool Channel
    )
    {
        /// <summary>
        /// Loading starts true with Available false, and the lists are empty arrays rather than
        /// null.
        /// </summary>
        public static readonly IntercomView Empty = new IntercomView(
            Role: IcomRole.None,
            Loading: true,
            Available: false,
            Reason: null,
            Error: null,
            Pair: IntercomPairState.None,
            DeviceLabel: null,
            Mode: false,
            Connecting: false,
            Talk: IntercomTalkState.Idle,
            PeerLang: null,
            PeerLangSource: null,
            Mic: IntercomMicState.Off,
            Feed: Array.Empty<IntercomLine>(),
            Code: null,
            CodeExpiresAt: 0,
            Disclose: Array.Empty<string>(),
            Channel: false
        );
    }
}
