namespace VelreVan.Home;

/// <summary>
/// Which key a colleague belongs on (2.1.15, the talkers2-style Home): what the row's
/// position and the PBX will answer, worked out from its Talkers key and presence the
/// way Talkers calculateLocationId does (lib-talkers2-config.js:158-178), plus a key of
/// the user's own: the favorites users set up for the people their colleagues do not
/// contain.
/// </summary>
public sealed record ShortcutSpec(
    string Id,
    ShortcutSpec.Kinds Kind,
    int Rank,
    string? Extension = null,
    string? Name = null,
    string? LocationId = null)
{
    /// <summary>
    /// DndOn, DndOff and DndUnknown are separate kinds, so the key can show an unknown state and
    /// not only on or off.
    /// </summary>
    public enum Kinds { Dial, DndOn, DndOff, DndUnknown, Colleagues, Favorite }
}

/// <summary>
/// What the Dnd key shows a caller (2.1.15): the flag the PBX holds (its ExecuteScript
/// presets write it as an upload, so the reach flow reads it straight off the user) in
/// on/off/unknown, and what an order to the PBX means while it is carried out. Pure, so
/// both the browse card and the reach page compute the same picture from the one field,
/// and the tile has an answer before a single effect has run.
/// </summary>
public sealed record DndQuick(
    bool? On = null,
    bool Supported = false,
    bool Pending = false,
    bool? RequestedOn = null,
    bool Allowed = true)
{
    /// <summary>
    /// What the key shows, which while an order is on its way is what the order asked
    /// for: the PBX has not confirmed, and rolling the tile back to its old red the
    /// moment the order is accepted is the flicker the pending state exists to avoid.
    /// </summary>
    public bool? ShownOn => Pending ? RequestedOn ?? On : On;
}
