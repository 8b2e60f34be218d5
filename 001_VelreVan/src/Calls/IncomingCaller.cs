/*
 * Builds the texts for an incoming-call card from call data and a localized text table: the
 * caller's name and its source label, a kind-and-tags line, a note, one context headline, count
 * chips, a waiting timer and a "first to you" prompt. Every localized string goes through W, which
 * looks up a key in PhoneTexts and fills named placeholders. The business type only changes which
 * visit and people words are used, through SlotsOf. The methods keep no mutable state of their
 * own, so they can be called in any order. Time-dependent parts take the current time in
 * milliseconds and a zone name as arguments instead of reading the clock.
 */
using System.Globalization;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Contacts;
using VelreVan.NumberCard;

namespace VelreVan.Calls;

/// <summary>
/// Чистая логика карточки входящего: имя (приоритет №1), строка под ним,
/// контекст хедр, чипы, подпись ожидания, familiar-строка.
/// Ни Android, ни Compose. Всё локализованное — по ключам Inc*.
/// </summary>
public static class IncomingCaller
{
    /// <summary>
    /// MaxChips caps both Chips and ChipKinds. MaxTags caps only the counterparty tags in
    /// CallerKind, so a company can still show four parts.
    /// </summary>
    public const int MaxChips = 3;
    public const int MaxTags = 3;
    /// <summary>
    /// Waiting shows nothing until at least this many whole seconds have passed.
    /// </summary>
    public const int WaitAfterSec = 15;
    public const string Sep = " · ";
    public const string XferByHeader = "X-Garvora-Xfer-By";
    public const int TransferNoteRefetchMs = 2000;
    /// <summary>
    /// Used by SecretarySummary as the maximum length of the result, ellipsis included.
    /// </summary>
    public const int SecretarySummaryMax = 300;
    public const int SecretarySummaryLines = 4;

    /// <summary>
    /// Vocabulary words for one business vertical. Visit selects the visit keys in Headline, Chips
    /// and TransferNote, and People selects the CRM source label in NameSource.
    /// </summary>
    public sealed record Slots(string Visit, string People);

    /// <summary>
    /// Used for a null business type or any type missing from VerticalMap.
    /// </summary>
    public static readonly Slots DefaultSlots = new("booking", "clients");

    /// <summary>
    /// Keys are compared ordinally, so "Restaurant" with a capital letter is not found and falls
    /// back to DefaultSlots.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Slots> VerticalMap = new Dictionary<string, Slots>(StringComparer.Ordinal)
    {
        ["restaurant"] = new("reservation", "guests"),
        ["cafe"] = new("reservation", "guests"),
        ["bar"] = new("reservation", "guests"),
        ["fastfood"] = new("reservation", "guests"),
        ["canteen"] = new("reservation", "guests"),
        ["hotel"] = new("reservation", "guests"),
        ["education"] = new("lesson", "students"),
    };

    /// <summary>Слоты словаря по типу бизнеса; неизвестный тип → DefaultSlots.</summary>
    public static Slots SlotsOf(string? businessType) =>
        businessType != null && VerticalMap.TryGetValue(businessType, out var s) ? s : DefaultSlots;

    // =================================================================== имя ==

    public static readonly IReadOnlyList<string> NameOrder = ["contacts", "book", "crm", "signaling", "number"];

    /// <summary>
    /// Первое непустое имя по приоритету contacts → book → crm → signaling. Имя, равное номеру,
    /// пропускается; <c>signaling</c>-имя, которое само номер, НЕ считается кандидатом.
    /// Иначе — номер.
    /// </summary>
    public static CallerNamePick PickName(
        string? contacts, string? book, string? crm, string? signaling, string number)
    {
        // The order of this array is the priority order. The number is not a candidate here; it is
        // the fallback after the loop.
        var candidates = new (string? Name, string Source)[]
        {
            (contacts, "contacts"),
            (book, "book"),
            (crm, "crm"),
            (signaling, "signaling"),
        };
        foreach (var (raw, source) in candidates)
        {
            // Null and whitespace-only names are skipped. A trimmed name is returned, so
            // surrounding spaces never reach the card.
            var name = raw?.Trim();
            if (name == null || name.Length == 0) continue;
            // This is an exact string match after trimming. A formatted variant such as "(555)
            // 0100" only gets past it as a non-number if it came from a source other than
            // signaling.
            if (name == number) continue;
            // Only the signaling name gets the looser number test. A contacts or CRM name made of
            // digits is still accepted.
            if (source == "signaling" && SignalingIsNumber(name, number)) continue;
            return new CallerNamePick(name, source, name);
        }
        // With no usable name, the source is "number" and the number itself is what gets
        // displayed.
        return new CallerNamePick(null, "number", number);
    }

    /// <summary>Имя от сигналинга — это номер: только цифры и «+()-. », и 5+ цифр или те же цифры, что у номера.</summary>
    public static bool SignalingIsNumber(string name, string number)
    {
        var n = name.Trim();
        // Any character other than ASCII digits and "+()-. " makes this a real name. For example,
        // "Anna 2" returns false.
        if (n.Length == 0 || n.Any(c => !char.IsAsciiDigit(c) && "+()-. ".IndexOf(c) < 0)) return false;
        var digits = new string(n.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0) return false;
        // Five or more digits count as a number whether or not they match: "(555) 01" has the
        // digits "55501" and returns true.
        if (digits.Length >= 5) return true;
        // Shorter digit runs count only when they equal the number's digits. Name "201" returns
        // true for number "201" and false for "202". A null number is treated as empty.
        return digits == new string((number ?? "").Where(char.IsAsciiDigit).ToArray());
    }

    /// <summary>Удобный перегруз для карточек целиком (name-кэш + <c>phone:card</c>).</summary>
    public static CallerNamePick PickName(
        string? contacts, PhoneCallerCard? card, string? signaling, string number) =>
        PickName(contacts, card?.Book?.Name, card?.Counterparty?.Name, signaling, number);

    /// <summary>
    /// Боевой перегруз: контакты (мои ?? книга) → имя из memo → <c>phone:card</c>:
    /// book ?? counterparty → сигналинг. Если memo очищен (имени нет), book из карточки и
    /// сигналинг не используются.
    /// </summary>
    public static CallerNamePick PickName(
        string number, string? signaling, NumberNameMemo memo, PhoneCallerCard? card,
        IEnumerable<MyContact>? mine = null, IEnumerable<SearchItem>? book = null)
    {
        // The number counts as cleared only when the memo holds no name for it and reports it
        // cleared. A memo name always overrides the cleared state.
        var cleared = memo.Name(number) == null && memo.IsCleared(number);
        var contact = ContactName(number, mine, book);
        // A memo name takes the book slot ahead of the card's book name. When the number is
        // cleared, the card's book name and the signaling name are both dropped.
        var bookName = memo.Name(number) ?? (cleared ? null : card?.Book?.Name);
        // A name from ContactName still wins over the memo. The counterparty name is passed even
        // when the number is cleared.
        return PickName(contact, bookName, card?.Counterparty?.Name, cleared ? null : signaling, number);
    }

    /// <summary>Только для внешнего номера: имя из моих контактов; иначе — из книги по совпадению номера.</summary>
    public static string? ContactName(string number, IEnumerable<MyContact>? mine, IEnumerable<SearchItem>? book)
    {
        // Short or star-prefixed numbers never look up contacts; see External.
        if (!External(number)) return null;
        // A matching personal contact with a blank name does not stop the search, and the book is
        // tried next.
        if (mine != null && MyContacts.FindByNumber(mine, number) is { } my)
        {
            var n = my.Name.Trim();
            if (n.Length > 0) return n;
        }
        if (book == null) return null;
        // Takes the first book entry with a non-blank name that has a number matching by
        // NumberCardHistory.SameNumber, and returns that name trimmed.
        return book.FirstOrDefault(i => i.Name.Trim().Length > 0
                && i.Numbers.Any(n => NumberCardHistory.SameNumber(n, number)))?.Name.Trim();
    }

    /// <summary>Подпись источника имени.</summary>
    public static string? NameSource(string? source, PhoneTexts t, string? businessType) => source switch
    {
        "contacts" => W(t, "IncSrcContacts"),
        "book" => W(t, "IncSrcBook"),
        "crm" => W(t, PeopleKey(SlotsOf(businessType).People)),
        "signaling" => W(t, "IncSrcCarrier"),
        _ => null,
    };

    // =========================================================== строка под ним ==

    /// <summary>«Юрлицо · опт · VIP» (до 3 тегов) — строка под именем. Для юрлица первым тегом kind=company.</summary>
    public static string? CallerKind(PhoneCounterparty? counterparty, PhoneTexts t)
    {
        var parts = new List<string>();
        // A company marker comes first, then up to MaxTags tags. Null and blank tags are dropped
        // before Take, so they do not use up a slot.
        if (counterparty?.Kind == "company") parts.Add(W(t, "IncKindCompany"));
        foreach (var tag in (counterparty?.Tags ?? []).Select(x => x?.Trim() ?? "").Where(x => x.Length > 0).Take(MaxTags))
            parts.Add(tag);
        return parts.Count > 0 ? string.Join(Sep, parts) : null;
    }

    /// <summary>Заметка карточки = непустые строки описания.</summary>
    public static string? NumberNote(PhoneCallerCard? card)
    {
        var d = card?.Book?.Description;
        if (d == null) return null;
        // CRLF is turned into LF before splitting. Each line is trimmed and blank lines are
        // removed, so a description made only of whitespace yields null.
        var lines = d.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        return lines.Count > 0 ? string.Join("\n", lines) : null;
    }

    // ================================================================ хедр ==

    /// <summary>Один контекст-хедр. Неизвестный вид или нехватка данных → null.</summary>
    public static string? Headline(PhoneCallerHeadline? headline, PhoneTexts t, string? businessType, string tz, long nowMs)
    {
        if (headline == null) return null;
        var p = headline.P;
        switch (headline.Kind)
        {
            case "called_back":
            {
                // A missing MinutesAgo counts as 0 and renders as "now". For example, 135 minutes
                // renders as 2 hours, because the hours are rounded down.
                var minutes = p.MinutesAgo ?? 0;
                var ago = minutes < 1 ? W(t, "IncAgoNow")
                    : minutes < 60 ? W(t, "IncAgoMin", ("n", minutes))
                    : W(t, "IncAgoHours", ("n", Math.Floor(minutes / 60)));
                // ByMe takes precedence over any ByName. Without either, the wording falls back to
                // a generic "us".
                if (p.ByMe == true) return W(t, "IncCalledBackMe", ("ago", ago));
                var by = p.ByName?.Trim();
                return by is { Length: > 0 } ? W(t, "IncCalledBackOther", ("name", by), ("ago", ago)) : W(t, "IncCalledBackUs", ("ago", ago));
            }
            case "callback_open":
            {
                // A missing count is treated as one callback.
                var count = p.Count ?? 1;
                // With two or more callbacks, the count is shown. For a single one, the time is
                // shown only when Since falls on the same local day as nowMs; otherwise the plain
                // callback text is used.
                var core = count >= 2 ? W(t, "IncCallbacksMany", ("n", count))
                    : SameLocalDayHm(p.Since, tz, nowMs) is { } hm ? W(t, "IncCallbackSince", ("time", hm))
                    : W(t, "IncCallback");
                if (p.AssignedToMe == true) core += Sep + W(t, "IncTaskMine");
                else if (p.AssigneeName?.Trim() is { Length: > 0 } n) core += Sep + W(t, "IncTaskOf", ("name", n));
                return core;
            }
            case "repeat_call":
            {
                // Both Calls and Minutes must be present. The number shown is Calls + 1, so Calls
                // = 2 within 10 minutes renders n = 3.
                if (p.Calls is not { } calls || p.Minutes is not { } mins) return null;
                var missed = p.Missed ?? 0;
                return missed <= 0
                    ? W(t, "IncRepeat", ("n", calls + 1), ("minutes", mins))
                    : W(t, "IncRepeatMissed", ("n", calls + 1), ("minutes", mins), ("missed", missed));
            }
            case "today":
            {
                // Without a time there is no headline. Types other than "visit" and "order" also
                // return null.
                if (string.IsNullOrEmpty(p.Time)) return null;
                if (p.Type == "visit")
                {
                    // Only Day "tomorrow" uses the tomorrow wording. Any other value, including
                    // null, reads as today.
                    var core = W(t, p.Day == "tomorrow" ? "IncTomorrowVisit" : "IncTodayVisit",
                        ("visit", W(t, VisitKey(SlotsOf(businessType).Visit))), ("time", p.Time!));
                    // The party size is appended only when it is positive.
                    if ((p.PartySize ?? 0) > 0) core += Sep + W(t, "IncPartySize", ("n", p.PartySize!));
                    return core;
                }
                if (p.Type == "order")
                {
                    var number = p.Number?.Trim();
                    return number is { Length: > 0 }
                        ? W(t, "IncOrderToday", ("number", number), ("time", p.Time!))
                        : W(t, "IncOrderTodayNoNumber", ("time", p.Time!));
                }
                return null;
            }
            case "last_talk":
            {
                // Zero, negative or missing DaysAgo means today, and 1 means yesterday.
                var days = p.DaysAgo ?? 0;
                var when = days <= 0 ? W(t, "IncWhenToday") : days == 1 ? W(t, "IncWhenYesterday") : W(t, "IncWhenDaysAgo", ("n", days));
                string core;
                if (p.ByMe == true) core = W(t, "IncTalkYou", ("when", when));
                else if (p.Who?.Trim() is { Length: > 0 } who) core = W(t, "IncTalkWho", ("when", when), ("who", who));
                else core = W(t, "IncTalk", ("when", when));
                // Note is preferred over Label, and whitespace-only values are skipped. The chosen
                // one is appended after a colon, trimmed.
                var memo = new[] { p.Note, p.Label }.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                return memo == null ? core : core + ": " + memo.Trim();
            }
            case "deal_open":
            {
                // A deal headline needs a non-blank title.
                if (p.Title?.Trim() is not { Length: > 0 } title) return null;
                var count = p.Count ?? 1;
                // With several open deals, the title is shown plus the rest as a count: 3 deals
                // render the title with n = 2.
                return count >= 2 ? W(t, "IncDealMore", ("title", title), ("n", count - 1)) : W(t, "IncDeal", ("title", title));
            }
            case "first_call":
                return W(t, "IncFirstCall");
            case "colleague_callback":
            {
                var time = p.Time;
                // Only the "DD:DD" shape is checked, not the ranges. "25:99" passes, while "9:30"
                // and a null time return null.
                if (time?.Length != 5 || !char.IsAsciiDigit(time[0]) || !char.IsAsciiDigit(time[1])
                    || time[2] != ':' || !char.IsAsciiDigit(time[3]) || !char.IsAsciiDigit(time[4])) return null;
                string when;
                // "tomorrow" and "later" get their own wording. For "later", the date comes from
                // DueAt, and if DueAt cannot be parsed the whole headline is dropped. Any other
                // Day uses the time-only wording.
                if (p.Day == "tomorrow") when = W(t, "IncByTomorrow", ("time", time));
                else if (p.Day == "later")
                {
                    if (LocalDm(p.DueAt, tz) is not { } date) return null;
                    when = W(t, "IncByDate", ("date", date), ("time", time));
                }
                else when = W(t, "IncByTime", ("time", time));
                var overdue = p.Overdue == true;
                string core;
                if (p.ByMe == true) core = W(t, "IncPromiseMe", ("when", when));
                else if (p.ByName?.Trim() is { Length: > 0 } name)
                    core = W(t, overdue ? "IncPromiseOtherOverdue" : "IncPromiseOther", ("name", name), ("when", when));
                else core = W(t, overdue ? "IncPromiseColleagueOverdue" : "IncPromiseColleague", ("when", when));
                // The late suffix is added for every overdue promise, including the ByMe wording,
                // which has no overdue variant of its own.
                return overdue ? core + Sep + W(t, "IncPromiseLate") : core;
            }
            // An unknown kind returns null, so the card shows no headline.
            default:
                return null;
        }
    }

    /// <summary>Кто перевёл: «Перевод: Иван · 201». ext — 1–16 букв/цифр, иначе null; имя пустое или равно ext → «Перевод: 201».</summary>
    public static string? TransferredBy(string? ext, string? name, PhoneTexts t)
    {
        var e = ext?.Trim() ?? "";
        // The extension must be 1 to 16 ASCII letters or digits after trimming. Anything else
        // hides the transfer line entirely.
        if (e.Length < 1 || e.Length > 16 || !e.All(char.IsAsciiLetterOrDigit)) return null;
        var n = name?.Trim() ?? "";
        // A name equal to the extension is omitted: ext "201" with name "201" renders only the
        // extension form.
        return n.Length > 0 && n != e ? W(t, "IncXferBy", ("name", n), ("ext", e)) : W(t, "IncXferByExt", ("ext", e));
    }

    /// <summary>Заметка сотруднику: причина + текст, через «·».</summary>
    public static string? TransferNote(PhoneTransferNote? note, PhoneTexts t, string? businessType)
    {
        if (note == null) return null;
        var parts = new List<string>();
        // A missing or unknown code adds no reason, but the note text alone can still be returned.
        if (note.Code is { } code && NoteCodes.TryGetValue(code, out var reasonKey))
        {
            // The "@noteVisit" marker from NoteCodes is resolved here by the vertical's visit
            // word, so a "booking" code reads as a reservation or lesson where that applies.
            if (reasonKey == "@noteVisit") reasonKey = SlotsOf(businessType).Visit switch
            {
                "reservation" => "IncNoteReservation",
                "lesson" => "IncNoteLesson",
                _ => "IncNoteBooking",
            };
            parts.Add(W(t, reasonKey));
        }
        var text = Collapse(note.Text);
        if (text is { Length: > 0 }) parts.Add(text);
        return parts.Count > 0 ? string.Join(Sep, parts) : null;
    }

    /// <summary>
    /// Резюме секретаря: пробелы и переводы строки схлопываются в один пробел; null/пусто → null.
    /// Длиннее 300 символов — 299 символов + «…».
    /// </summary>
    public static string? SecretarySummary(string? raw)
    {
        var text = Collapse(raw);
        if (text == null || text.Length == 0) return null;
        // Text over 300 characters keeps its first 299, trims trailing spaces and adds "…". A
        // 350-character summary therefore becomes at most 300 characters.
        return text.Length > SecretarySummaryMax ? text[..(SecretarySummaryMax - 1)].TrimEnd() + "…" : text;
    }

    /// <summary>
    /// Splitting with null separators breaks on any whitespace, and removing empty entries
    /// collapses runs and strips the ends. Whitespace-only input becomes an empty string, not null,
    /// so callers check the length.
    /// </summary>
    private static string? Collapse(string? s) =>
        s == null ? null : string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Unknown people words fall back to the clients label.
    /// </summary>
    private static string PeopleKey(string people) => people switch
    {
        "guests" => "IncSrcGuests",
        "students" => "IncSrcStudents",
        _ => "IncSrcClients",
    };

    /// <summary>
    /// Unknown visit words fall back to the booking label.
    /// </summary>
    private static string VisitKey(string visit) => visit switch
    {
        "reservation" => "IncVisitReservation",
        "lesson" => "IncVisitLesson",
        _ => "IncVisitBooking",
    };

    // ================================================================ чипы ==

    /// <summary>До 3 чипов «подпись · число»: слот-словарь, показатель > 0, фиксированный порядок.</summary>
    public static IReadOnlyList<string> Chips(PhoneCallerChips? chips, PhoneTexts t, string? businessType)
    {
        if (chips == null) return [];
        // Same vertical rule as VisitKey, but with chip keys.
        var visitKey = SlotsOf(businessType).Visit switch
        {
            "reservation" => "IncChipReservations",
            "lesson" => "IncChipLessons",
            _ => "IncChipBookings",
        };
        // The order is fixed: tasks, visits, orders, deals. The first three positive counts win,
        // so with all four positive the deals chip is dropped.
        var pairs = new (int? Count, string Key)[]
        {
            (chips.OpenTasks, "IncChipTasks"),
            (chips.Visits, visitKey),
            (chips.Orders, "IncChipOrders"),
            (chips.OpenDeals, "IncChipDeals"),
        };
        var list = new List<string>();
        foreach (var (count, key) in pairs)
        {
            // Null, zero and negative counts are skipped and do not take a chip slot. For example,
            // tasks 0, visits 2, orders 1 and deals 5 produce visits, orders, deals.
            if (count is not { } c || c <= 0) continue;
            // The count is formatted with the invariant culture, so digits never depend on the
            // device locale.
            list.Add(W(t, key) + Sep + c.ToString(CultureInfo.InvariantCulture));
            if (list.Count >= MaxChips) break;
        }
        return list;
    }

    /// <summary>Те же чипы видом-токенами (в том же порядке).</summary>
    public static IReadOnlyList<string> ChipKinds(PhoneCallerChips? chips)
    {
        if (chips == null) return [];
        // This must mirror the order and filter in Chips, so that the kinds line up index by index
        // with the chip labels.
        var pairs = new (int? Count, string Kind)[]
        {
            (chips.OpenTasks, "openTasks"),
            (chips.Visits, "visits"),
            (chips.Orders, "orders"),
            (chips.OpenDeals, "openDeals"),
        };
        var list = new List<string>();
        foreach (var (count, kind) in pairs)
        {
            if (count is not { } c || c <= 0) continue;
            list.Add(kind);
            if (list.Count >= MaxChips) break;
        }
        return list;
    }

    // =============================================== ожидание / familiar ==

    /// <summary>«Ожидает М:СС», не раньше WaitAfterSec. ringing.since=null → без подписи.</summary>
    public static string? Waiting(long? sinceMs, long nowMs, PhoneTexts t)
    {
        if (sinceMs is not { } s) return null;
        // Negative elapsed time, such as from clock skew, is clamped to 0. Whole seconds come from
        // integer division.
        var sec = Math.Max(0, (nowMs - s) / 1000);
        if (sec < WaitAfterSec) return null;
        // Minutes are unpadded and seconds have two digits: 75 seconds renders as "1:15", 605
        // seconds as "10:05".
        return W(t, "IncWaiting", ("time", (sec / 60) + ":" + (sec % 60).ToString("00")));
    }

    /// <summary>Фаза headstart И (кандидат ∈ мои ИЛИ, без кандидата, мой номер в списке звонящих).</summary>
    public static bool FamiliarForMe(PhoneRingingBlock? block, IReadOnlySet<string> myExtensions)
    {
        // Requires the phase to be exactly "headstart" and at least one own extension.
        if (block?.Familiar is not { Phase: "headstart" } f || myExtensions.Count == 0) return false;
        var cand = f.CandidateExtension;
        // A named candidate decides alone: if the candidate is not mine, it is false even when my
        // extension is ringing. Without a candidate, any of my extensions in RingingList is
        // enough.
        return cand is { Length: > 0 } ? myExtensions.Contains(cand) : block.RingingList.Any(myExtensions.Contains);
    }

    /// <summary>«Вам первым — примите» или null.</summary>
    public static string? Familiar(PhoneRingingBlock? block, IReadOnlySet<string> myExtensions, PhoneTexts t) =>
        FamiliarForMe(block, myExtensions) ? W(t, "IncFamiliar") : null;

    // ============================================================ общее ==

    /// <summary>Внешний номер: &gt;5 символов, не начинается с *.</summary>
    public static bool External(string? number) => number is { Length: > 5 } n && !n.StartsWith('*');

    /// <summary>
    /// Looks up the template for the key and fills it with name–value pairs through
    /// PhoneTexts.FillTemplate.
    /// </summary>
    private static string W(PhoneTexts t, string key, params (string, object)[] values) =>
        PhoneTexts.FillTemplate(t.Get(key), values);

    /// <summary>ДД.ММ локальной даты ISO-срока; не разобрать → null.</summary>
    internal static string? LocalDm(string? iso, string tz)
    {
        // Input without an offset is read as UTC, then shown as day and month in the zone resolved
        // by DeviceTimeZone.Find.
        if (string.IsNullOrEmpty(iso) || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt)) return null;
        return TimeZoneInfo.ConvertTime(dt, DeviceTimeZone.Find(tz)).ToString("dd.MM", CultureInfo.InvariantCulture);
    }

    /// <summary>HH:mm по локальной дате-времени, если он ЛОКАЛЬНО ТОТ ЖЕ день, что сейчас (иначе null).</summary>
    internal static string? SameLocalDayHm(string? iso, string tz, long nowMs)
    {
        if (string.IsNullOrEmpty(iso) || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dt)) return null;
        var zone = DeviceTimeZone.Find(tz);
        var a = TimeZoneInfo.ConvertTime(dt, zone);
        // Both instants are converted into the same zone before their dates are compared. So 23:30
        // UTC in a UTC+3 zone counts as the next day, at 02:30.
        var b = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone);
        return a.Date != b.Date ? null : a.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    public static readonly IReadOnlyDictionary<string, string> NoteCodes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["billing"] = "IncNoteBilling",
        ["complaint"] = "IncNoteComplaint",
        ["manager"] = "IncNoteManager",
        ["booking"] = "@noteVisit",
        ["order"] = "IncNoteOrder",
        ["urgent"] = "IncNoteUrgent",
    };
}
