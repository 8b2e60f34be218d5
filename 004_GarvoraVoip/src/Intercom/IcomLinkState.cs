namespace Garvora.Voip.Intercom;

/// <summary>
/// Public snapshot of the intercom link's state machine. Immutable.
/// </summary>
/// <param name="Status">The high-level state (<see cref="Intercom.IcomLinkStatus" />).</param>
/// <param name="Code">The pairing code.</param>
/// <param name="EndedReason">Why a session ended; empty otherwise.</param>
/// <param name="PairState">Raw link state reported by the server.</param>
/// <param name="PeerPresent">Whether the station reports a peer as present.</param>
/// <param name="PairEpoch">The station's pairing attempt id.</param>
/// <param name="MediaEpoch">Current media generation.</param>
/// <param name="Rev">Station state revision.</param>
/// <param name="Mode">
/// Pair mode: <see langword="false" /> = dynamic pair, <see langword="true" /> = manual.
/// </param>
/// <param name="GuestLang">The guest language code held by the station, or <c>null</c>.</param>
/// <param name="GuestLangSource">Which path supplies <see cref="GuestLang" />.</param>
/// <param name="StaffLang">The staff station's language choice; <c>null</c> when none chosen.</param>
/// <param name="PeerTalk">A second staff device holds the talk lock.</param>
/// <param name="Label">The label for the code field.</param>
/// <param name="Ll">This side declared the icomll1 extension (language offers).</param>
/// <param name="PeerLl">The peer declared icomll1 too.</param>
public sealed record IcomLinkState(
    IcomLinkStatus Status,
    string? Code,
    string? EndedReason,
    string? PairState,
    bool PeerPresent,
    int PairEpoch,
    int MediaEpoch,
    int Rev,
    bool Mode,
    string? GuestLang,
    string? GuestLangSource,
    string? StaffLang,
    bool PeerTalk,
    string? Label,
    bool Ll = false,
    bool PeerLl = false)
{
    /// <summary>The initial, idle state.</summary>
    public static readonly IcomLinkState Off = new(
        Status: IcomLinkStatus.Off,
        Code: null,
        EndedReason: null,
        PairState: null,
        PeerPresent: false,
        PairEpoch: 0,
        MediaEpoch: 0,
        Rev: 0,
        Mode: false,
        GuestLang: null,
        GuestLangSource: null,
        StaffLang: null,
        PeerTalk: false,
        Label: null);
}
