namespace VelreVan.UiModel;

public static partial class PhoneUiElements
{
    /// <summary>Настраиваемые элементы группы: элементы с тумблером или выбором режима.</summary>
    public static IReadOnlyList<PhoneUiElement> Adjustable(PhoneUiGroup group) =>
    [
        .. Enum.GetValues<PhoneUiElement>()
            .Where(e => Group(e) == group && Control(e) != PhoneUiControl.None),
    ];
}
