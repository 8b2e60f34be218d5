using System;
using System.Text.RegularExpressions;

namespace VelreVan.Board;

/// <summary>
/// Подписи окна истории таблицы. Они — не внешний язык операторского
/// интерфейса: история остаётся сводкой за прошедшее, без цели и без оценки,
/// и общая таблица (<see cref="WallStrings"/>) её не получает — её передают
/// из точки. Раскладка та же: статические поля и синхронный <see cref="For"/>
/// без обращения в сеть; язык варианта берётся из голоса распознавания.
/// Места для подставляемых значений
/// в строке переводчика одинаковы во всех вариантах — рендер подставляет по
/// этим местам (<see cref="Fill"/>), а не по остаткам шаблона на прошлом языке:
/// так значения встают в свои места в любом языке и варианте, в том числе
/// там, где в шаблоне местоимения нет вовсе.
/// </summary>
public sealed record WallHistoryStrings(
    // Заголовок окна; <c>{metric}</c> —
    // показатель, <c>{scope}</c> — точка или выбранный оператор.
    string Title,
    // Пояснение под заголовком окна; <c>{metric}</c> — показатель.
    string OpenHint,
    // Подпись ряда кнопок периода (заголовок ряда, не отдельная кнопка).
    string WindowAria,
    string WindowDays,
    // Подпись в строке за период: суммарный показатель.
    string PeriodSum,
    // Подпись в строке за период без слова «всего»; <c>{n}</c> — число дней.
    string PeriodValue,
    // Средний день за период: те же ряды, но средние дневные
    // значения. <c>{v}</c> — среднее.
    string PerDay,
    // Частичное знание истории рядом с указателем конца:
    // <c>{date}</c> — самый ранний день, который история помнит,
    // <c>{k}</c> — сколько дней из <c>{n}</c> она знает.
    string Partial,
    // Пустая история: история АТС эти дни ещё не покрывает.
    string NoHistory,
    // Данных с сервера нет.
    string NoData,
    // День без данных внутри периода: знание есть, а значения нет — для прочерка
    // коротким полем и подсказки на самом поле.
    string NoBase,
    // Указатель на текущий календарный день в хвосте линии дней.
    string Today,
    string Loading,
    string Failed,
    string Retry,
    // 403 — сервер доступ закрывает: отношение по ролям.
    string Forbidden,
    // Заголовки табличного вида данных: столбец дня и столбец значения.
    string ColDay,
    string ColValue,
    // Кнопки показа и скрытия табличного вида.
    string ShowTable,
    string HideTable,
    // Описание графика; <c>{metric}</c> — показатель, <c>{n}</c> — число дней.
    string ChartAria,
    // Подпись уровня обслуживания: <c>{sec}</c> — порог ответа в секундах,
    // <c>{target}</c> — цель в процентах.
    string SlNote,
    // Подписи объёма: один оператор и одна очередь.
    string Agent,
    string Queue,
    // Вся точка целиком.
    string Total,
    // Длительность в секундах.
    string Sec,
    // Длительность за пределами минуты: минуты и остаток секунд.
    string MinSec,
    // Число принятых вызовов оператора; <c>{n}</c> — количество.
    string AgentAnswered)
{
    /// <summary>
    /// Each variant uses the same slot names in each field, such as {metric}, {scope}, {n}, {k},
    /// {v}, {date}, {sec}, {target}, {m} and {s}, while the word order around them differs by
    /// language. Renderers must fill by name through Fill, never by position or by splitting on the
    /// English text.
    /// </summary>
    public static readonly WallHistoryStrings En = new(
        Title: "{metric} · {scope}",
        OpenHint: "{metric}: history by day",
        WindowAria: "Period",
        WindowDays: "{n} days",
        PeriodSum: "Total for {n} days",
        PeriodValue: "For {n} days",
        PerDay: "on average {v} a day",
        Partial: "history starts {date}: {k} of {n} days known",
        NoHistory: "The PBX history does not cover these days yet.",
        NoData: "no data",
        NoBase: "no calls",
        Today: "today",
        Loading: "Loading history…",
        Failed: "Could not load the history.",
        Retry: "Retry",
        Forbidden: "History is available to the owner and to staff with the Telephony section.",
        ColDay: "Day",
        ColValue: "Value",
        ShowTable: "Show as table",
        HideTable: "Hide table",
        ChartAria: "{metric} by day for the last {n} days",
        SlNote: "answered within {sec} s, target {target}%",
        Agent: "Operator",
        Queue: "Queue",
        Total: "Whole location",
        Sec: "{n} s",
        MinSec: "{m} min {s} s",
        AgentAnswered: "{n} answered");

    /// <summary>
    /// Russian shortens day counts to "дн." so one form fits any number; this keeps the captions
    /// free of plural agreement with {n}.
    /// </summary>
    public static readonly WallHistoryStrings Ru = new(
        Title: "{metric} · {scope}",
        OpenHint: "{metric}: история по дням",
        WindowAria: "Период",
        WindowDays: "{n} дн.",
        PeriodSum: "Всего за {n} дн.",
        PeriodValue: "За {n} дн.",
        PerDay: "в среднем {v} в день",
        Partial: "история — с {date}: известно {k} из {n} дн.",
        NoHistory: "История АТС эти дни ещё не помнит.",
        NoData: "нет данных",
        NoBase: "не было звонков",
        Today: "сегодня",
        Loading: "Загружаем историю…",
        Failed: "Не удалось загрузить историю.",
        Retry: "Повторить",
        Forbidden: "История доступна владельцу и сотрудникам с разделом «Телефония».",
        ColDay: "День",
        ColValue: "Значение",
        ShowTable: "Показать таблицей",
        HideTable: "Скрыть таблицу",
        ChartAria: "{metric} по дням за последние {n} дн.",
        SlNote: "ответили за {sec} с, цель {target} %",
        Agent: "Оператор",
        Queue: "Очередь",
        Total: "Вся точка",
        Sec: "{n} с",
        MinSec: "{m} мин {s} с",
        AgentAnswered: "принято {n}");

    /// <summary>
    /// In Georgian the slots {date} and {n} carry a case suffix written right after the braces
    /// ("{date}-დან"), so the filled value has to be a bare token that the suffix can follow.
    /// </summary>
    public static readonly WallHistoryStrings Ka = new(
        Title: "{metric} · {scope}",
        OpenHint: "{metric}: ისტორია დღეების მიხედვით",
        WindowAria: "პერიოდი",
        WindowDays: "{n} დღე",
        PeriodSum: "სულ {n} დღეში",
        PeriodValue: "{n} დღეში",
        PerDay: "საშუალოდ {v} დღეში",
        Partial: "ისტორია იწყება {date}-დან: ცნობილია {k} დღე {n}-დან",
        NoHistory: "ატს-ის ისტორია ამ დღეებს ჯერ არ მოიცავს.",
        NoData: "მონაცემები არ არის",
        NoBase: "ზარები არ ყოფილა",
        Today: "დღეს",
        Loading: "ისტორია იტვირთება…",
        Failed: "ისტორიის ჩატვირთვა ვერ მოხერხდა.",
        Retry: "თავიდან ცდა",
        Forbidden: "ისტორია ხელმისაწვდომია მფლობელისთვის და „ტელეფონიის“ განყოფილების მქონე თანამშრომლებისთვის.",
        ColDay: "დღე",
        ColValue: "მნიშვნელობა",
        ShowTable: "ცხრილად ჩვენება",
        HideTable: "ცხრილის დამალვა",
        ChartAria: "{metric} დღეების მიხედვით ბოლო {n} დღეში",
        SlNote: "უპასუხეს {sec} წმ-ში, მიზანი {target}%",
        Agent: "ოპერატორი",
        Queue: "რიგი",
        Total: "მთელი ობიექტი",
        Sec: "{n} წმ",
        MinSec: "{m} წთ {s} წმ",
        AgentAnswered: "მიღებული {n}");

    /// <summary>
    /// Turkish places the percent sign before the value ("%{target}") and puts {n} before {k} in
    /// Partial, which is why positional filling would produce wrong text here.
    /// </summary>
    public static readonly WallHistoryStrings Tr = new(
        Title: "{metric} · {scope}",
        OpenHint: "{metric}: günlere göre geçmiş",
        WindowAria: "Dönem",
        WindowDays: "{n} gün",
        PeriodSum: "{n} günde toplam",
        PeriodValue: "{n} günde",
        PerDay: "günde ortalama {v}",
        Partial: "geçmiş {date} tarihinden başlıyor: {n} günün {k} günü biliniyor",
        NoHistory: "Santral geçmişi bu günleri henüz kapsamıyor.",
        NoData: "veri yok",
        NoBase: "arama yoktu",
        Today: "bugün",
        Loading: "Geçmiş yükleniyor…",
        Failed: "Geçmiş yüklenemedi.",
        Retry: "Tekrar dene",
        Forbidden: "Geçmiş, sahibe ve Telefon bölümü olan çalışanlara açıktır.",
        ColDay: "Gün",
        ColValue: "Değer",
        ShowTable: "Tablo olarak göster",
        HideTable: "Tabloyu gizle",
        ChartAria: "Son {n} günde günlere göre {metric}",
        SlNote: "{sec} sn içinde yanıtlanan, hedef %{target}",
        Agent: "Operatör",
        Queue: "Kuyruk",
        Total: "Tüm şube",
        Sec: "{n} sn",
        MinSec: "{m} dk {s} sn",
        AgentAnswered: "{n} cevaplandı");

    // Слот строки перевода: <c>{</c> имя <c>}</c>.
    // Рендер подставляет по слотам — см. <see cref="Fill"/>.
    private static readonly Regex Slot = new("\\{(\\w+)\\}", RegexOptions.CultureInvariant);

    /// <summary>Подставляет значения в слоты строки перевода по имени слота. Слоты без значения
    /// остаются в строке как есть.</summary>
    public static string Fill(string template, params (string Place, string Value)[] vars)
        => Slot.Replace(template, m =>
        {
            // Array.Find returns default for the tuple when no pair matches, so Place comes back
            // null; that is how a missing value is told apart from one given as an empty string.
            // With duplicate names the first pair in vars wins.
            var found = Array.Find(vars, v => v.Place == m.Groups[1].Value);
            // An unmatched slot keeps its braces, e.g. Fill("{n} of {k}", ("n", "3")) gives "3 of
            // {k}", so a forgotten value stays visible in the rendered caption rather than
            // silently vanishing.
            return found.Place is null ? m.Value : found.Value;
        });

    /// <summary>Строки окна истории по языку последнего распознавания; неизвестные языки
    /// получают английский вариант (<see cref="WallStrings.For"/>).</summary>
    public static WallHistoryStrings For(string? language)
    {
        // A null code is treated like an empty one, and trimming and lowering with the invariant
        // culture make " RU " and "ru" pick the same variant no matter what the current culture
        // is.
        var code = (language ?? "").Trim().ToLowerInvariant();
        // Only the primary subtag counts: "ru-RU", "ka_GE" and "tr-TR" all reduce to their first
        // part before the lookup.
        var dash = code.IndexOfAny(['-', '_']);
        // A dash at position zero leaves an empty code, which falls through to English.
        if (dash >= 0) code = code[..dash];
        // Georgian is reached by "ka" and also by "ge"; every other code, including an empty one,
        // gets English, so callers always receive a full set of captions and never null.
        return code switch
        {
            "ru" => Ru,
            "ka" or "ge" => Ka,
            "tr" => Tr,
            _ => En,
        };
    }
}
