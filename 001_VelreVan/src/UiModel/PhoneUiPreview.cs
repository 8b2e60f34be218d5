using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.UiModel;

/// <summary>
/// Builds a preview of how the phone renders home and a call under the current preferences.
/// Pure data: each line is an <see cref="PhoneUiElement"/> with its resolved limit, in the order
/// the surface shows them. Capability filtering is a supplied predicate.
/// </summary>
public static class PhoneUiPreview
{
    /// <summary>One preview line: an element and its resolved row limit (<c>null</c> = no limit).</summary>
    public sealed record Line(PhoneUiElement Element, int? Limit);

    /// <summary>Home under the preferences: the adjustable home elements, in render order,
    /// filtered by <paramref name="supported"/> (capability) and visibility; each carries the
    /// element's resolved limit.</summary>
    public static IReadOnlyList<Line> Home(PhoneUiPrefs prefs, Func<PhoneUiElement, bool>? supported = null)
        => PhoneUiElements.Adjustable(PhoneUiGroup.Home)
            .Where(e => (supported?.Invoke(e) ?? true) && prefs.Visible(e, true, true))
            .Select(e => new Line(e, prefs.Setting(e).Limit))
            .ToList();

    /// <summary>A call under the preferences: the adjustable call toggles, in render order,
    /// filtered by <paramref name="supported"/> and visibility. Toggles carry no limit.</summary>
    public static IReadOnlyList<Line> Call(PhoneUiPrefs prefs, Func<PhoneUiElement, bool>? supported = null)
        => PhoneUiElements.Adjustable(PhoneUiGroup.Call)
            .Where(e => PhoneUiElements.Control(e) == PhoneUiControl.Toggle
                && (supported?.Invoke(e) ?? true) && prefs.Visible(e, true, true))
            .Select(e => new Line(e, null))
            .ToList();
}
