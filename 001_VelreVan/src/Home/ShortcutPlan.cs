
/*
 * Builds the launcher's quick-action list from sign-in, DND and favorites state, and turns each
 * entry into the launch argument that QuickArgs or CallRequestParser reads back. Built-in tiles
 * map to --quick= values, while favorites become a garvora-phone:call URL carrying number, display
 * name, location and source.
 */
namespace VelreVan.Home;

/// <summary>The launcher's quick actions.</summary>
public static class ShortcutPlan
{
    public const int MaxFavorites = 2;
    public const string ShortcutSource = "shortcut";

    public static IReadOnlyList<ShortcutSpec> Of(
        bool signedIn,
        DndQuick dnd,
        bool favoritesShown,
        IReadOnlyList<(string Extension, string Name)> favorites,
        string? myExtension,
        string? locationId)
    {
        // Signed out, there are no actions at all.
        if (!signedIn) return Array.Empty<ShortcutSpec>();

        // DND on shows an off tile; when it is off but not allowed, or unsupported, the tile only
        // opens home.
        var kind = dnd switch
        {
            { Supported: true, ShownOn: true } => ShortcutSpec.Kinds.DndOff,
            { Supported: true, ShownOn: false, Allowed: false } => ShortcutSpec.Kinds.DndUnknown,
            { Supported: true, ShownOn: false } => ShortcutSpec.Kinds.DndOn,
            _ => ShortcutSpec.Kinds.DndUnknown,
        };

        var list = new List<ShortcutSpec>
        {
            new("dial", ShortcutSpec.Kinds.Dial, 0),
            new("dnd", kind, 1),
            new("colleagues", ShortcutSpec.Kinds.Colleagues, 2),
        };

        // Favorites take ranks 3 and 4 after the three fixed tiles, and your own extension is
        // skipped before the cap, so two others can still show.
        if (!favoritesShown) return list;

        // Never your own extension: calling yourself is a dead tile.
        list.AddRange(favorites
            .Where(f => f.Extension != myExtension)
            .Take(MaxFavorites)
            .Select((f, i) => new ShortcutSpec(
                Id: "fav_" + f.Extension,
                ShortcutSpec.Kinds.Favorite,
                Rank: 3 + i,
                Extension: f.Extension,
                Name: string.IsNullOrWhiteSpace(f.Name) ? f.Extension : f.Name,
                LocationId: locationId)));

        return list;
    }

    /// <summary>
    /// Fields with empty values are left out of the query, and the rest are URI-escaped.
    /// </summary>
    public static string Argument(ShortcutSpec s) => s.Kind switch
    {
        ShortcutSpec.Kinds.Dial => QuickArgs.Prefix + "dial",
        ShortcutSpec.Kinds.DndOn => QuickArgs.Prefix + "dnd_on",
        ShortcutSpec.Kinds.DndOff => QuickArgs.Prefix + "dnd_off",
        ShortcutSpec.Kinds.DndUnknown => QuickArgs.Prefix + "home",
        ShortcutSpec.Kinds.Colleagues => QuickArgs.Prefix + "colleagues",
        _ => "garvora-phone:call?" + string.Join("&", new[]
        {
            ("number", s.Extension),
            ("displayName", s.Name),
            ("locationId", s.LocationId),
            ("source", ShortcutSource),
        }.Where(p => !string.IsNullOrEmpty(p.Item2))
         .Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2!))),
    };
}
