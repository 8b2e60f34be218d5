using System.Collections.Generic;
using System.Linq;

namespace VelreVan.UiModel;

/// <summary>
/// Фасет вида <see cref="PhoneUiElements.Adjustable"/> — элементы,
/// которые человек может наладить сам.
/// </summary>
public static partial class PhoneUiElements
{
    /// <summary>Настраиваемые элементы группы — в порядке вида.</summary>
    public static IReadOnlyList<PhoneUiElement> Adjustable(PhoneUiGroup group)
    {
        var elements = new List<PhoneUiElement>();
        // GetValues returns members sorted by underlying value, so renumbering the enum reorders
        // this list; no match gives an empty list.
        elements.AddRange(System.Enum.GetValues<PhoneUiElement>()
            .Where(e => Group(e) == group && Control(e) != PhoneUiControl.Fixed));
        return elements;
    }
}
