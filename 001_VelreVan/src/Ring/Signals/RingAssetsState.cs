using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Ring.Signals;

/// <summary>
/// The tenant's assembled ringtones as seen by one connection.
/// <c>Signal</c> is a bare stable id ("signal-13"), never a pretty name: the
/// id is carried for every kind and its <see cref="Assets"/> row carries the
/// display title apart.
/// </summary>
public sealed record RingAssetsState(
    string ConnectionId,
    string? Extension = null,
    bool CanChange = false,
    // id -> URI — raw state. Apps show the PAIR of final
    // signals (Effective/Inherited below), never these ids.
    IReadOnlyDictionary<string, string>? RingSignals = null,
    string? SetBy = null,
    // Server-resolved final signals per kind ("builtin" = plain sound);
    // Inherited is what staff falls back to.
    IReadOnlyDictionary<string, RingKindView>? Effective = null,
    IReadOnlyDictionary<string, RingKindView>? Inherited = null,
    IReadOnlyDictionary<string, string>? GroupNames = null,
    string AppOverride = RingAssetsState.AppOverrideContact,
    bool StaffMayChangeOwn = true,
    bool FeatureReady = false,
    // Resolved row per final signal id in either pair — id, source,
    // url, hash, bytes, fallback, title.
    IReadOnlyList<RingAsset>? Assets = null,
    // Content hash of the ring set; "" = nothing to download. Compare it to skip
    // fetching unchanged ringtones.
    string RingSetHash = "",
    // What this tenant offers in the picker.
    IReadOnlyList<RingChoice>? Choices = null)
{
    /// <summary>
    /// One of the two values AppOverride takes in the shown code.
    /// </summary>
    public const string AppOverridePbx     = "pbx";
    /// <summary>
    /// The default for AppOverride when the constructor is not given one.
    /// </summary>
    public const string AppOverrideContact = "contact";

    /// <summary>Server-resolved final signals (id plus source URI) for every kind. This is what a ringtone screen must display.</summary>
    public IReadOnlyDictionary<string, RingKindView> EffectiveOrEmpty => Effective ?? Empty<RingKindView>();
    /// <summary>What the staff's own setting falls back to.</summary>
    public IReadOnlyDictionary<string, RingKindView> InheritedOrEmpty => Inherited ?? Empty<RingKindView>();
    /// <summary>Display names for the per-group keys.</summary>
    public IReadOnlyDictionary<string, string> GroupNamesOrEmpty => GroupNames ?? Empty<string>();
    /// <summary>Resolved tone rows present in either pair.</summary>
    public IReadOnlyList<RingAsset> AssetsOrEmpty => Assets ?? Array.Empty<RingAsset>();

    /// <summary>
    /// Returns the first row whose Id matches, or null when no row has that id. Duplicate ids after
    /// the first are never reached.
    /// </summary>
    public RingAsset Asset(string id) =>
        AssetsOrEmpty.FirstOrDefault(a=>a.Id == id);

    /// <summary>
    /// Builds a new empty dictionary on each call. Callers may not rely on getting the same
    /// instance twice, and SameAs compares these views by content, not by reference.
    /// </summary>
    private static IReadOnlyDictionary<string, T> Empty<T>() =>
        new Dictionary<string, T>();

    /// <summary>
    /// Field- and dictionary-wise equality. The generated record equality
    /// compares dictionaries by reference, so it would report "changed" for
    /// every freshly parsed state.
    /// </summary>
    public bool SameAs(RingAssetsState? o) =>
        o is not null
        && ConnectionId == o.ConnectionId && Extension == o.Extension && CanChange == o.CanChange
        && SetBy == o.SetBy && AppOverride == o.AppOverride
        && StaffMayChangeOwn == o.StaffMayChangeOwn && FeatureReady == o.FeatureReady
        && RingSetHash == o.RingSetHash
        && DictEq(RingSignals, o.RingSignals) && DictEq(EffectiveOrEmpty, o.EffectiveOrEmpty)
        && DictEq(InheritedOrEmpty, o.InheritedOrEmpty) && DictEq(GroupNamesOrEmpty, o.GroupNamesOrEmpty)
        && AssetsOrEmpty.SequenceEqual(o.AssetsOrEmpty)
        && (Choices ?? Array.Empty<RingChoice>()).SequenceEqual(o.Choices ?? Array.Empty<RingChoice>())
        && Choices is null == (o.Choices is null);

    /// <summary>
    /// Two null dictionaries are equal, but null and empty are not. SameAs passes RingSignals raw,
    /// so there null differs from empty. The other dictionaries go through the OrEmpty views, where
    /// null and empty match. Values are compared with the default comparer, so RingKindView rows
    /// match by value. The equal counts plus each key of a being found in b rule out extra keys in
    /// b.
    /// </summary>
    internal static bool DictEq<T>(
        IReadOnlyDictionary<string, T>? a, IReadOnlyDictionary<string, T>? b) =>
        a is null || b is null ? a is null && b is null
        : a.Count == b.Count
        && a.All(kv=>b.TryGetValue(kv.Key, out var v)
                  && EqualityComparer<T>.Default.Equals(kv.Value, v));
}

/// <summary>
/// One resolved signal's display/fallback row.
/// </summary>
public sealed record RingAsset(string Id, string Source, string Url, string Sha256, long Bytes, string? Fallback, string? Title);
