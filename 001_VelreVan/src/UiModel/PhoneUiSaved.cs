using System;
using System.Collections.Generic;

namespace VelreVan.UiModel;

/// <summary>
/// A complete saved arrangement: a preset plus its per-element overrides. Two saved
/// arrangements are equal when the preset matches and the overrides are the same.
/// </summary>
public sealed record PhoneUiSaved(PhoneUiPreset Preset,
    IReadOnlyDictionary<PhoneUiElement, PhoneUiOverride> Overrides)
{
    /// <summary>
    /// Replaces the record's default equality, which would compare the override dictionaries by
    /// reference; overrides are compared by content so two separately built arrangements can match.
    /// </summary>
    public bool Equals(PhoneUiSaved? other)
        => other is not null && Preset == other.Preset && PhoneUiPrefs.SameOverrides(Overrides, other.Overrides);

    /// <summary>
    /// Hashes only the override count, not the contents, so records that are equal by content
    /// always hash alike; unequal ones often share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Preset, Overrides.Count);
}

/// <summary>
/// One element's resolved setting: whether it shows, its limit, and its mode.
/// </summary>
public sealed record PhoneUiSetting(bool On, int? Limit, PhoneUiMode? Mode);
