/*
 * Describes, for each pair of a UI element and a platform, why that element is left out there, and
 * offers a lookup of these entries alongside two version constants. Each entry is a record holding
 * the element id as a plain string, the platform and a free-text reason. Exception(id, platform)
 * scans the Exceptions list in order with FirstOrDefault and returns the first entry whose id and
 * platform both match, or null. The id comparison is exact and case-sensitive string equality, and
 * nothing here checks the ids against the PhoneUiElement enum, so a misspelled id never matches
 * anything. The list is a static readonly field, so it is built once, before the lookup is first
 * used.
 */
using Garvora.Sip.Device;

namespace VelreVan.UiModel;

/// <summary>Помечает исключённый элемент пары платформ (phone.ui.exceptions.md).</summary>
public sealed record PhoneUiException(
    string Element,
    PhoneUiPlatform Platform,
    string Reason);

/// <summary>Таблица исключений phone.ui.exceptions.md и версии модели.</summary>
public static class PhoneUiModel
{
    /// <summary>
    /// This model version is kept separate from PrefsSchemaVersion, so each can change on its own.
    /// Both are const, so their values are copied into every assembly that references them at
    /// compile time, and changing either one only reaches those callers after they are rebuilt.
    /// </summary>
    public const int Version = 1;

    /// <summary>Версия схемы сохранённых настроек (ключ v).</summary>
    public const int PrefsSchemaVersion = 1;

    /// <summary>Исключение элемента для платформы или null, если элемент не исключён.</summary>
    public static PhoneUiException? Exception(string id, PhoneUiPlatform platform) =>
        Exceptions.FirstOrDefault(x => x.Element == id && x.Platform == platform);

    /// <summary>
    /// Entries are keyed by the pair of element id and platform, so one id can appear once for each
    /// platform: settings.checkUpdates, calls.devicePersonal, global.vendorPowerSteps,
    /// call.notificationActions, settings.backgroundMode and call.incomingGesture each have both an
    /// Ios entry and a Windows entry. For example, Exception("settings.checkUpdates", Windows)
    /// skips the earlier Ios entry and returns the Windows one. Exception("home.telLinksHint", Ios)
    /// returns null, because that id is listed only for Android. If the same pair were listed
    /// twice, only the earlier entry would ever be returned. Entry order matters only in that case;
    /// the grouping comments do not change the lookup.
    /// </summary>
    public static readonly IReadOnlyList<PhoneUiException> Exceptions =
    [
        // §1 iOS-бета
        new("settings.checkUpdates", PhoneUiPlatform.Ios,
            "Приложение на iPhone ставится и обновляется только через App Store (TestFlight для бета): самообновления APK с сайта у iOS нет и быть не может (App Store Review Guidelines 2.5.2), проверку обновлений делает App Store. Пункт — только Android (android/shared-update, ILN-UPD)."),
        new("calls.devicePersonal", PhoneUiPlatform.Ios,
            "iOS не даёт приложениям читать журнал вызовов телефона: публичного API нет (CallKit видит только звонки самого приложения, CXCallObserver — лишь текущие вызовы без номеров и истории). Личных звонков в «Звонках» iOS-приложения не будет; задание по номеру — ручным вводом в форме «＋ Перезвонить», как раньше (todo/phone-who-answered-2026-10 §6.1)."),
        new("call.incomingActions", PhoneUiPlatform.Ios,
            "Входящий на iOS — системный экран CallKit: подписи и жесты ответа/отклонения задаёт ОС, свою кнопку туда не добавить (REVIEW §3.6 «Неизбежная разница», §9 п.5). «Завершить» на iOS — на экране разговора приложения (call.core). Туда же не дописать «Звонит также у…» / «Звонит только у вас» / «Взял(а)…» (call.alsoRinging, RW-I): на iOS они — панелью приложения поверх экрана, пока звонит входящий, и полосой на главной; на системном экране CallKit и экране блокировки их нет."),
        new("global.vendorPowerSteps", PhoneUiPlatform.Ios,
            "vendor_power_killer — код платформы android (каталог shared/sip/device-problems.json): на iOS одна система без оболочек производителей, у неё нет ни ApplicationExitInfo, ни «оболочка убила процесс» — показывать нечего."),
        new("call.notificationActions", PhoneUiPlatform.Ios,
            "На iOS разговор показывает система — CallKit (экран блокировки, Dynamic Island, «Пункт управления»): «Завершить» и «Выключить звук» там даёт ОС через CXEndCallAction/CXSetMutedCallAction, тем же путём, что кнопки экрана приложения. Своё уведомление разговора поверх CallKit не добавить (UI-R3, F-R10)."),
        new("home.telLinksHint", PhoneUiPlatform.Android,
            "OD-05: на Android карточка не нужна — после категории BROWSABLE у фильтра tel:/sip: (TL-02) система сама показывает выбор «Открыть с помощью… · Всегда» при первом нажатии на ссылку; состояние и путь — пункт settings.telLinks"),

        // §1a iOS — скоуп контрольных пакетов call-system v2 (CS-17/CS-21)
        new("call.translateAuto", PhoneUiPlatform.Ios,
            "Входящий на iOS — системный экран CallKit (то же исключение, что call.incomingActions): своей строки под именем туда не добавить, а приписка к имени звонящего (CXCallUpdate.localizedCallerName) уже занята линией «<имя> · <линия>». После ответа iOS показывает перевод своим путём — строкой «Переводит · <язык> · включён настройкой транка» под звонком (call.translate, источник trunk)."),

        // §1b iOS — SIP-ядро отдельным телефоном
        new("settings.backgroundMode", PhoneUiPlatform.Ios,
            "На iPhone без PushKit система закрывает сокеты приложения в фоне: выбора «Постоянно принимать звонки» для своих линий быть не может (D11 todo/phone-sip-standalone-2026-11). Ограничение объясняет честная строка global.sipBackgroundLimit (saBgIosNote); push для своих линий — отдельная будущая работа."),
        new("call.incomingGesture", PhoneUiPlatform.Ios,
            "Входящий на iOS — системный экран CallKit: жест ответа (слайдер на заблокированном экране, кнопки на разблокированном) задаёт ОС, свою пилюлю туда не добавить (как call.incomingActions)."),

        // §2 Windows-порт
        new("settings.checkUpdates", PhoneUiPlatform.Windows,
            "Windows-приложение ставится MSIX-пакетом из Microsoft Store (todo windows-store-apps), обновляет его Store; самообновления APK с сайта — механизма Android-установок (android/shared-update) — на ПК нет. Пункт — только Android (ILN-UPD)."),
        new("calls.devicePersonal", PhoneUiPlatform.Windows,
            "У ПК нет журнала сотовых вызовов: Windows не даёт приложению читать звонки «Связи с телефоном» (публичного API нет). Личных звонков в «Звонках» Windows-приложения не будет."),
        new("global.vendorPowerSteps", PhoneUiPlatform.Windows,
            "Шаги производителей Android-оболочек (vivo, Xiaomi, Huawei…) против выгрузки фона; на Windows приложение живёт в области уведомлений и автозапуском пакета (startupTask), убийц фона нет."),
        new("settings.roomPhone", PhoneUiPlatform.Windows,
            "«Телефон номера» — аппарат в номере отеля по QR (сканер камеры смартфона); ПК в номере отеля — не сценарий продукта, как и на iOS."),
        new("call.notificationActions", PhoneUiPlatform.Windows,
            "Уведомление идущего разговора Android (CallStyle.forOngoingCall) — замена окна в шторке; на Windows разговор живёт в собственном окне поверх остальных и в значке области уведомлений с «Завершить»."),

        new("check.push", PhoneUiPlatform.Windows,
            "Шага «пуш-канал» в проверке связи ПК нет: регистрацию держит само приложение в области уведомлений (автозапуск при входе), а закрытое будит toast WNS — только в установке из Microsoft Store (WIN-24). Доставку toast проверяет лишь живой звонок (todo/windows-store-apps-2026-10/work/WIN-24/LIVE-CHECK.md); состояние канала ПК владелец видит в окне соединений (ready — канал есть, desktop — установка без канала)."),

        // §3 голосовая обработка (todo/voice-processing-2026-10 VP-20): v1 — Android/iOS (VP-20/VP-21) и
        // веб-телефон VP-22; порт общего ядра для Windows — отдельной карточкой по решению владельца
        new("settings.voiceFx", PhoneUiPlatform.Windows,
            "Шумоподавление на устройстве v1 — Android/iOS (VP-20/VP-21) и веб-телефон (VP-22), todo/voice-processing-2026-10 D-20. Windows-клиент в программу v1 не входил: порт общего ядра shared/voice-fx/native — отдельной карточкой по решению владельца; до него звук ПК чистит АТС по плану точки (§4.3, no_header)."),
        new("call.voiceFx", PhoneUiPlatform.Windows,
            "Шумоподавление на устройстве v1 — Android/iOS (VP-20/VP-21) и веб-телефон (VP-22), todo/voice-processing-2026-10 D-20. Windows-клиент в программу v1 не входил: порт общего ядра shared/voice-fx/native — отдельной карточкой по решению владельца; до него звук ПК чистит АТС по плану точки (§4.3, no_header)."),

        // §1c/§2c Windows — SIP-ядро отдельным телефоном (AV/MSIX)
        new("settings.backgroundMode", PhoneUiPlatform.Windows,
            "На ПК нет Doze и foreground service: приложение принимает звонки, пока запущено (трей, автозапуск при входе в систему). Выбор режима фона Android не нужен; если приложение закрыто — честная строка global.sipBackgroundLimit."),
        new("call.incomingGesture", PhoneUiPlatform.Windows,
            "У ПК нет экрана блокировки со входящим и сенсорного жеста ответа: входящий — окно с кнопками «Ответить / Отклонить» и горячими клавишами (call.incomingActions)."),
    ];
}
