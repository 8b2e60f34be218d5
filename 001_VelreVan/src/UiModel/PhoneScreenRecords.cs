/*
 * Immutable records describing a phone screen: sections hold rows of items, items may nest child
 * rows, and actions pair an icon with a target.
 */
using System;
using System.Collections.Generic;

namespace VelreVan.UiModel;

public sealed record PhoneScreenAction(
    string Action,
    string TestId,
    string Icon,
    string Glyph,
    string Target);

public sealed record PhoneScreenItem(
    string TestId,
    string Kind,
    string LabelKey,
    string Target)
{
    /// <summary>
    /// Defaults to an empty array, so an item built without child rows has an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<PhoneScreenItem> Rows { get; init; } = Array.Empty<PhoneScreenItem>();
}

public sealed record PhoneScreenSection(
    string Id,
    string LabelKey,
    IReadOnlyList<PhoneScreenItem> Rows);
