using Garvora.UI.Localization;

namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    // --- диагностика: проверка канала и аналитика доступности ---

    // --- «Гид для гостей» ---

    // --- «Телефон на столе» ---
    public static string DtNotEnabled => Table.Get("DtNotEnabled");
    public static string DtNotEnabledHint => Table.Get("DtNotEnabledHint");

    // --- «Говорящий гид» ---

    // --- экран звонка: панель качества ---

    // --- экран звонка: skill-чипы ---

    // --- экран звонка: транскрипция, подсказки, гость ---

    // --- «Переадресация входящих» ---

    // --- «Моя линия» ---

    // --- настольные телефоны: привязка, журнал, PIN ---
}
