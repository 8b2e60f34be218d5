/*
 * Immutable state record in which every field defaults to null or false except GuestFacing, so
 * `with` copies change only the fields named.
 */
using Garvora.Voip;

namespace VelreVan.Intercom;

public sealed record SoloUi(
    bool Loading = false,
    bool? Available = null,
    string? Reason = null,
    string? StaffLang = null,
    string? DefaultGuestLang = null,
    string? PeerChosen = null,
    SoloCaps? Caps = null,
    bool Probing = false,
    string? Talk = null,
    bool GuestFacing = true,
    SoloPlan? Plan = null,
    string? ErrorKey = null
)
{
    /// <summary>
    /// Falls back to SoloCaps.None when Caps is null, so readers never need a null check.
    /// </summary>
    public SoloCaps HardCaps => Caps ?? SoloCaps.None;
}
