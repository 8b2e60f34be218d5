/*
 * Keeps, for each platform, the UI elements that platform does not show at all, each with a
 * written reason, along with two independent version counters: one for the model and one for the
 * UI.* storage key scheme. Callers ask through Exception, which scans the list in declaration
 * order and returns the first record whose element id and platform both match, or null if there is
 * none. Ids are matched with ordinary case-sensitive string equality, so a query must spell the id
 * exactly as the list does. One element can have an entry per platform. For example,
 * settings.openClientOnAnswer has separate Android and iOS entries, so a query for it on Windows
 * returns null.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.UiModel;

/// <summary>
/// The class holds no mutable state; its only data is the readonly Exceptions list. The static
/// initializer fills that list before Exception first reads it, so a lookup never sees it empty.
/// Version and PrefsSchemaVersion are C# const fields, so code in another assembly keeps the value
/// it was compiled against until it is rebuilt. Because FirstOrDefault stops at the first match, a
/// second entry with the same element and platform would never be returned. A null id matches
/// nothing and yields null.
/// </summary>
public static class PhoneUiModel
{
    /// <summary>Версия модели — с нею живёт handoff window.Garvora.UiModel / UI_MODELS.ts.</summary>
    public const int Version = 1;

    /// <summary>
    /// Схема ключей хранения UI.*: remote
    /// рода :host, ключи <c>UI.&lt;группа&gt;.&lt;элемент&gt;</c> (идеология
    /// Образца). Счётчик этой схемы — не версия модели: родительный каталог
    /// держит его в <c>UI.__schema</c> и по его изменению запускает
    /// <c>UI-MIGRATE</c> с отметкой <c>UI.__migratedSchema</c>; отсутствующий
    /// ключ означает «давно» — запуск догоняющий. Пополнение схемы (новый
    /// элемент, новое значение) — <c>+ 1</c> сюда и запись
    /// <c>UI-MIGRATE</c>.
    ///
    /// Переименование стерло бы выбор из-под прав; правило outbox
    /// preset-migrate-never-delete: не удалять ключи выбора насовсем.
    /// </summary>
    public const int PrefsSchemaVersion = 1;

    /// <summary>Исключение по имени элемента для платформы — или null.</summary>
    public static PhoneUiException? Exception(string id, PhoneUiPlatform platform) =>
        Exceptions.FirstOrDefault(x => x.Element == id && x.Platform == platform);

    /// <summary>
    /// Исключения исполнения платформы. Синхронно с
    /// UI_MODELS.ts: пополняется только осмысленным ревью владельца.
    /// </summary>
    public static readonly IReadOnlyList<PhoneUiException> Exceptions = new PhoneUiException[]
    {
        new(
            "settings.checkUpdates",
            PhoneUiPlatform.Ios,
            "Приложение на iPhone ставится и обновляется только через App Store "
            + "(TestFlight для бета): самообновления APK с сайта у iOS нет и быть "
            + "не может (App Store Review Guidelines 2.5.2), проверку обновлений "
            + "делает App Store. Пункт — только Android (android/shared-update, ILN-UPD)."),
        new(
            "calls.devicePersonal",
            PhoneUiPlatform.Ios,
            "iOS не даёт приложениям читать журнал вызовов телефона: публичного API "
            + "нет (CallKit видит только звонки самого приложения, CXCallObserver — "
            + "лишь текущие вызовы без номеров и истории). Личных звонков в «Звонках» "
            + "iOS-приложения не будет; задание по номеру — ручным вводом в форме "
            + "«＋ Перезвонить», как раньше (todo/phone-who-answered-2026-10 §6.1)."),
        new(
            "call.incomingActions",
            PhoneUiPlatform.Ios,
            "Входящий на iOS — системный экран CallKit: подписи и жесты ответа/отклонения "
            + "задаёт ОС, свою кнопку туда не добавить (REVIEW §3.6 «Неизбежная разница», "
            + "§9 п.5). «Завершить» на iOS — на экране разговора приложения (call.core). "
            + "Туда же не дописать «Звонит также у…» / «Звонит только у вас» / "
            + "«Взял(а)…» (call.alsoRinging, RW-I): на iOS они — панелью приложения "
            + "поверх экрана, пока звонит входящий, и полосой на главной; на системном "
            + "экране CallKit и экране блокировки их нет."),
        new(
            "global.vendorPowerSteps",
            PhoneUiPlatform.Ios,
            "vendor_power_killer — код платформы android (каталог "
            + "shared/sip/device-problems.json): на iOS одна система без оболочек "
            + "производителей, у неё нет ни ApplicationExitInfo, ни «оболочка убила "
            + "процесс» — показывать нечего."),
        new(
            "call.notificationActions",
            PhoneUiPlatform.Ios,
            "На iOS разговор показывает система — CallKit (экран блокировки, Dynamic "
            + "Island, «Пункт управления»): «Завершить» и «Выключить звук» там даёт ОС "
            + "через CXEndCallAction/CXSetMutedCallAction, тем же путём, что кнопки "
            + "экрана приложения. Своё уведомление разговора поверх CallKit не добавить "
            + "(UI-R3, F-R10)."),
        new(
            "home.telLinksHint",
            PhoneUiPlatform.Android,
            "OD-05: на Android карточка не нужна — после категории BROWSABLE "
            + "у фильтра tel:/sip: (TL-02) система сама показывает выбор "
            + "«Открыть с помощью… · Всегда» при первом нажатии на ссылку; "
            + "состояние и путь — пункт settings.telLinks"),
        new(
            "call.translateAuto",
            PhoneUiPlatform.Ios,
            "Входящий на iOS — системный экран CallKit (то же исключение, что "
            + "call.incomingActions): своей строки под именем туда не добавить, а "
            + "приписка к имени звонящего (CXCallUpdate.localizedCallerName) уже "
            + "занята линией «<имя> · <линия>». После ответа iOS показывает "
            + "перевод своим путём — строкой «Переводит · <язык> · включён "
            + "настройкой транка» под звонком (call.translate, источник trunk)."),
        new(
            "settings.backgroundMode",
            PhoneUiPlatform.Ios,
            "На iPhone без PushKit система закрывает сокеты приложения в фоне: выбора "
            + "«Постоянно принимать звонки» для своих линий быть не может (D11 "
            + "todo/phone-sip-standalone-2026-11). Ограничение объясняет честная строка "
            + "global.sipBackgroundLimit (saBgIosNote); push для своих линий — "
            + "отдельная будущая работа."),
        new(
            "call.incomingGesture",
            PhoneUiPlatform.Ios,
            "Входящий на iOS — системный экран CallKit: жест ответа (слайдер на "
            + "заблокированном экране, кнопки на разблокированном) задаёт ОС, свою "
            + "пилюлю туда не добавить (как call.incomingActions)."),
        new(
            "pm.twoPane",
            PhoneUiPlatform.Ios,
            "iPad Garvora Phone не поддерживает (ios/project.yml — только iPhone, "
            + "портрет): двух столбцов на iOS нет, одна колонка экран в экран с "
            + "Android (FABLE-LAYOUT.md §6, OWNER.md «iPad не поддерживается вовсе»)"),
        new(
            "settings.openClientOnAnswer",
            PhoneUiPlatform.Android,
            "Телефон: после ответа досье звонящего (IS-20) и так остаётся слоем "
            + "поверх разговора — карточка уже перед глазами, а переход в Garvora "
            + "Business увёл бы с экрана разговора посреди звонка. «Открыть в "
            + "Garvora Business» — одним касанием в досье (dossier_link_business). "
            + "Настройка — только ПК и веб-телефон (README §4.4 "
            + "todo/phone-incoming-screen-2026-11)."),
        new(
            "settings.openClientOnAnswer",
            PhoneUiPlatform.Ios,
            "Телефон: после ответа досье звонящего (IS-20) остаётся в приложении "
            + "поверх разговора (D7), а автопереход в Garvora Business увёл бы из "
            + "приложения посреди звонка CallKit. «Открыть в Garvora Business» — "
            + "одним касанием в досье (dossier_link_business). Настройка — только "
            + "ПК и веб-телефон (README §4.4 todo/phone-incoming-screen-2026-11)."),
        new(
            "settings.checkUpdates",
            PhoneUiPlatform.Windows,
            "Windows-приложение ставится MSIX-пакетом из Microsoft Store (todo "
            + "windows-store-apps), обновляет его Store; самообновления APK с сайта "
            + "— механизма Android-установок (android/shared-update) — на ПК нет. "
            + "Пункт — только Android (ILN-UPD)."),
        new(
            "calls.devicePersonal",
            PhoneUiPlatform.Windows,
            "У ПК нет журнала сотовых вызовов: Windows не даёт приложению читать "
            + "звонки «Связи с телефоном» (публичного API нет). Личных звонков в "
            + "«Звонках» Windows-приложения не будет."),
        new(
            "global.vendorPowerSteps",
            PhoneUiPlatform.Windows,
            "Шаги производителей Android-оболочек (vivo, Xiaomi, Huawei…) против "
            + "выгрузки фона; на Windows приложение живёт в области уведомлений и "
            + "автозапуском пакета (startupTask), убийц фона нет."),
        new(
            "settings.roomPhone",
            PhoneUiPlatform.Windows,
            "«Телефон номера» — аппарат в номере отеля по QR (сканер камеры "
            + "смартфона); ПК в номере отеля — не сценарий продукта, как и на iOS."),
        new(
            "call.notificationActions",
            PhoneUiPlatform.Windows,
            "Уведомление идущего разговора Android (CallStyle.forOngoingCall) — замена "
            + "окна в шторке; на Windows разговор живёт в собственном окне поверх "
            + "остальных и в значке области уведомлений с «Завершить»."),
        new(
            "check.push",
            PhoneUiPlatform.Windows,
            "Шага «пуш-канал» в проверке связи ПК нет: регистрацию держит само приложение в "
            + "области уведомлений (автозапуск при входе), а закрытое будит toast WNS — "
            + "только в установке из Microsoft Store (WIN-24). Доставку toast проверяет лишь "
            + "живой звонок (todo/windows-store-apps-2026-10/work/WIN-24/LIVE-CHECK.md); "
            + "состояние канала ПК "
            + "владелец видит в окне соединений (ready — канал есть, desktop — "
            + "установка без канала)."),
        new(
            "settings.voiceFx",
            PhoneUiPlatform.Windows,
            "Шумоподавление на устройстве v1 — Android/iOS (VP-20/VP-21) и веб-телефон "
            + "(VP-22), todo/voice-processing-2026-10 D-20. Windows-клиент в программу v1 "
            + "не входил: порт общего ядра shared/voice-fx/native — отдельной карточкой по "
            + "решению владельца; до него звук ПК чистит АТС по плану точки (§4.3, no_header)."),
        new(
            "call.voiceFx",
            PhoneUiPlatform.Windows,
            "Шумоподавление на устройстве v1 — Android/iOS (VP-20/VP-21) и веб-телефон "
            + "(VP-22), todo/voice-processing-2026-10 D-20. Windows-клиент в программу v1 "
            + "не входил: порт общего ядра shared/voice-fx/native — отдельной карточкой по "
            + "решению владельца; до него звук ПК чистит АТС по плану точки (§4.3, no_header)."),
        new(
            "settings.backgroundMode",
            PhoneUiPlatform.Windows,
            "На ПК нет Doze и foreground service: приложение принимает звонки, пока запущено "
            + "(трей, автозапуск при входе в систему). Выбор режима фона Android не нужен; "
            + "если приложение закрыто — честная строка global.sipBackgroundLimit."),
        new(
            "call.incomingGesture",
            PhoneUiPlatform.Windows,
            "У ПК нет экрана блокировки со входящим и сенсорного жеста ответа: входящий — "
            + "окно с кнопками «Ответить / Отклонить» и горячими клавишами (call.incomingActions)."),
        new(
            "call.answerRoute",
            PhoneUiPlatform.Windows,
            "На ПК звук звонка идёт в устройство, выбранное в системе и в настройках «Звук» "
            + "приложения: разговорного динамика у уха и отдельной громкой связи нет, "
            + "Bluetooth-гарнитура — одно из устройств вывода, поэтому выбора «куда ответить» "
            + "на входящем не нужно (call.answerRoute — Android и iOS)."),
    };
}
