using System.Globalization;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.UiModel;
using PhoneTexts = VelreVan.Calllog.PhoneTexts;

namespace VelreVan.Calls;

/// <summary>Обзор карточки звонящего из снимка <see cref="PhoneCallerCard"/> — секции «сейчас» /
/// «история». Собирает только то, что есть: поля, которых не прислал
/// сервер, секции не трогают. Режим <see cref="PhoneCallerCard.Limited"/> показывает только
/// открытые перезвоны. Без сервера и БД; локализованные подписи — через <see cref="PhoneTexts"/>.</summary>
public static class CallerDossier
{
    /// <summary>Сколько последних звонков (и задач) показывать.</summary>
    public const int MaxRecent = 5;

    /// <summary>Сколько последних визитов/заказов показывать в «истории».</summary>
    public const int MaxHistoryEach = 5;

    /// <summary>Заметка относится к звонку, если создана не позже чем через столько минут
    /// после его окончания.</summary>
    private const int NoteMatchMinutes = 120;

    /// <summary>Полная сборка: карточка звонящего → секции. <paramref name="card"/>
    /// <see langword="null"/> (карточка еще грузится) — одна строка-заполнитель в «сейчас».</summary>
    public static DossierContent Build(PhoneCallerCard? card, PhoneTexts t, string? businessType, string? tz, long nowMs)
    {
        if (card is null)
            return DossierContent.Loading;

        var zone = DeviceTimeZone.Find(tz);
        // All "today" and "yesterday" decisions below compare calendar dates in this zone.
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone);
        var visitWord = W(t, VisitKey(IncomingCaller.SlotsOf(businessType).Visit));

        // «Сейчас» — то, что просит действия: открытые задачи и визиты/записи ближе сегодня.
        List<DossierRow> nowRows = [];
        /// <summary>Визиты/заказы ИЗ истории картой несут момент для упорядоченности и признак
        /// «состоялся-не-состоялся», но в «сейчас» уходят без этого хвоста.</summary>
        List<(long at, DossierRow row)> timestamped = [];

        if (card.OpenCallbacks is > 0)
        {
            var hl = card.Headline;
            // The headline payload is used only when it describes an open callback. Otherwise the
            // row falls back to the plain label.
            var cb = hl?.Kind == "callback_open" ? hl.P : null;
            // With two or more callbacks the count replaces the time. A single callback shows its
            // time only if it falls on today's local day.
            var head = card.OpenCallbacks >= 2
                ? W(t, "IncCallbacksMany", ("n", card.OpenCallbacks!.Value))
                : IncomingCaller.SameLocalDayHm(cb?.Since, tz, nowMs) is { } hmCb
                    ? W(t, "IncDosRowCallback", ("time", hmCb))
                    : W(t, "IncCallback");
            if (cb is { AssignedToMe: true })
                head += " · " + W(t, "IncTaskMine");
            else if (cb?.AssigneeName is { } who && who.Trim() is { Length: > 0 } whoTrim)
                head += " · " + W(t, "IncTaskOf", ("name", whoTrim));
            nowRows.Add(new DossierRow("dossier_now_callbacks", head, null, null));
        }

        if (!card.Limited)
        {
            // Задачи, привязанные к перезвонам, при открытых перезвонах не повторяются:
            // в «сейчас» их сводит строка перезвонов.
            foreach (var task in (card.Tasks ?? []).Where(x => card.OpenCallbacks is not > 0 ||
                                                               string.IsNullOrEmpty(x.CallbackCaseId)).Take(MaxRecent))
            {
                // Blank tasks are skipped after the MaxRecent cut, so fewer than MaxRecent task
                // rows can appear.
                if (task.Text.Trim() is not { Length: > 0 } text) continue;
                var row = W(t, "IncDosRowTask", ("title", text));
                if (task.AssigneeName is { } to && to.Trim() is { Length: > 0 } toTrim)
                    row += " · " + W(t, "IncTaskOf", ("name", toTrim));
                nowRows.Add(new DossierRow("dossier_now_tasks", row, Due(task.DueDate, task.DueTime, t, now)));
            }

            foreach (var visit in card.VisitList)
            {
                var local = LocalTime(visit.At, zone);
                var gone = GoneVisitStatuses.Contains(visit.Status ?? "");
                var row = $"{visitWord}{(local is { } vl ? " · " + When(vl, now, t) : "")}";
                if (visit.PartySize is > 0)
                    row += " · " + W(t, "IncPartySize", ("n", visit.PartySize!.Value));
                // A visit counts as current when its local date is today or later, so one that
                // started earlier today still stays in "now". Visits with no readable time always
                // go to history, sorted by creation time or by 0.
                if (local is { } lv && lv.Date >= now.Date && !gone)
                    nowRows.Add(new DossierRow("dossier_now_visit", row));
                else
                    timestamped.Add((local?.ToUnixTimeMilliseconds() ?? visit.CreatedAtMs ?? 0,
                        new DossierRow("dossier_history_visit", row)));
            }

            foreach (var order in card.OrderList)
            {
                var head = order.Number?.Trim() is { Length: > 0 } num
                    ? W(t, "IncDosRowOrder", ("number", num))
                    : W(t, "IncDosRowOrderNoNumber");
                var when = order.AtMs is { } ordMs
                    ? " · " + When(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ordMs), zone), now, t)
                    : "";
                var row = head + when;
                // An order with a null or empty status goes to history. Only a non-empty status
                // outside DoneOrderStatuses keeps it current. A missing AtMs sorts it last.
                if (order.Status is { Length: > 0 } st && !DoneOrderStatuses.Contains(st))
                    nowRows.Add(new DossierRow("dossier_now_order", row));
                else
                    timestamped.Add((order.AtMs ?? 0, new DossierRow("dossier_history_order", row)));
            }

            // Активные сделки (воронка) — фактура «сейчас».
            var reals = (card.Deals ?? []).Where(d => d.Title.Trim().Length > 0).Take(3).ToList();
            for (var i = 0; i < reals.Count; i++)
            {
                var title = reals[i].Title.Trim();
                // Сервер посчитал все (блок обзора), показываем первые три: хвост («и ещё N») честный.
                var rest = (card.OpenDeals ?? 0) - reals.Count;
                // Only the last shown deal carries the tail. With OpenDeals 7 and 3 shown, it
                // reads "and 4 more". If OpenDeals is null, rest is negative and no tail is added.
                var row = i == reals.Count - 1 && rest > 0
                    ? W(t, "IncDealMore", ("title", title), ("n", rest))
                    : W(t, "IncDeal", ("title", title));
                nowRows.Add(new DossierRow("dossier_now_deals", row));
            }
        }

        // «История» — последние звонки с подобранной к каждому заметкой.
        List<DossierRow> recent = [];
        if (!card.Limited)
        {
            // Only call notes with an outcome, a wrap label or a wrap note can match. Notes
            // without a creation time never match, because the lifted comparisons in MatchNote are
            // false for null.
            var notes = (card.Notes ?? []).Where(n =>
                n.Type == "call" && (n.Outcome != null || n.WrapLabel != null || n.WrapNote != null)).ToList();
            foreach (var c in (card.RecentCalls ?? []).Take(MaxRecent))
            {
                List<string> day = [];
                if (c.AtMs is { } atMs) day.Add(When(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(atMs), zone), now, t));
                if (c.Who?.Trim() is { Length: > 0 } who) day.Add(who);
                // Minutes are not wrapped into hours: 125 s gives "2:05" and 3725 s gives "62:05".
                // A missed status is shown only when there is no positive duration.
                if (c.DurationSec is > 0 and var sec) day.Add($"{sec / 60}:{sec % 60:00}");
                else if (c.Status is { } miss && PhonePbxLogEntryMissed(miss)) day.Add(W(t, "IncBarMissed"));
                // A call with no time, no name, no duration and no missed status produces no row.
                if (day.Count == 0) continue;
                // The match key is the call's end, not its start: a call at 10:00 lasting 90 s
                // ends at 10:01:30, so notes created from 10:00:30 to 12:01:30 qualify. A call
                // without a duration matches from its start.
                var note = c.AtMs is { } cMs ? MatchNote(notes, cMs + (c.DurationSec ?? 0) * 1000L) : null;
                // A note attaches to at most one call; once taken it is removed, so a later call
                // in list order cannot show it again.
                if (note is not null) notes.Remove(note);
                var memo = note is null ? null : string.Join(" · ",
                    new[] { note.Outcome, note.WrapLabel }.Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x!.Trim()));
                recent.Add(new DossierRow("dossier_recent_call", string.Join(" · ", day),
                    string.IsNullOrEmpty(memo) ? null : memo,
                    note?.WrapNote?.Trim() is { Length: > 0 } nt ? nt : null,
                    c.Id));
            }
        }

        List<DossierRow> episodes = [];

        // В «истории» — последние визиты по дате (те, что уже были) и последние заказы.
        if (!card.Limited)
        {
            // Each kind is capped separately before merging, so history holds up to MaxHistoryEach
            // visits plus MaxHistoryEach orders, newest first.
            var histVisits = timestamped.Where(x => x.row.Id == "dossier_history_visit")
                .OrderByDescending(x => x.at).Take(MaxHistoryEach);
            var histOrders = timestamped.Where(x => x.row.Id == "dossier_history_order")
                .OrderByDescending(x => x.at).Take(MaxHistoryEach);
            episodes.AddRange(histOrders.Concat(histVisits).OrderByDescending(x => x.at).Select(x => x.row));

        }

        // The counterparty link is withheld in limited mode and when the id is empty.
        string? hubId = card.Limited ? null : card.Counterparty?.Id is { Length: > 0 } cv ? cv : null;
        return new DossierContent(true, card.Limited,
            nowRows,
            recent,
            episodes,
            !card.Limited,
            !card.Limited,
            hubId,
            CallerExtras.Money(card.Balance, card.Limited));
    }

    /// <summary>В какую секцию ведет чип: заказы и визиты/
    /// записи — «История», остальное — «Сейчас».</summary>
    public static string ChipSection(string chipKind)
        => chipKind is "visits" or "orders" ? "history" : "now";

    /// <summary>Крупный шрифт: крупной сетке
    /// [<see cref="PhoneUiSize.Larger"/>] или масштабу 130%+.</summary>
    public static bool LargeFont(PhoneUiPrefs view)
        => view.Size == PhoneUiSize.Larger
           || PhoneUiScales.Percent(view.Scale) >= 130;

    /// <summary>Статус PBX означает пропущенный звонок.</summary>
    private static bool PhonePbxLogEntryMissed(string status)
        => PhonePbxLogEntry.MissedStatuses.Contains(status);

    /// <summary>Заметка к звонку: создана не раньше чем за минуту до его конца и не позже
    /// <see cref="NoteMatchMinutes"/> после; из подходящих берется ближайшая по времени.</summary>
    private static PhoneCallerNote? MatchNote(List<PhoneCallerNote> notes, long endMs)
        => notes
            .Where(n => n.CreatedAtMs is var at && at >= endMs - 60_000 && at <= endMs + NoteMatchMinutes * 60_000)
            .OrderBy(n => Math.Abs(n.CreatedAtMs!.Value - endMs))
            .FirstOrDefault();

    /// <summary>Время в локальной TZ устройства: «Сегодня 14:30», «Вчера 14:30»,
    /// иначе дата и время.</summary>
    internal static string When(DateTimeOffset local, DateTimeOffset now, PhoneTexts t)
    {
        // Invariant culture keeps 24-hour digits whatever the device locale is.
        var hm = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        // The difference is counted in calendar days, not 24-hour spans. Future dates give a
        // negative count and fall through to the date format.
        var days = (now.Date - local.Date).Days;
        if (days == 0) return W(t, "IncWhenToday") + " " + hm;
        if (days == 1) return W(t, "IncWhenYesterday") + " " + hm;
        // Год в дате — только если это другой год (иначе шумит).
        var pattern = local.Year == now.Year ? "dd.MM" : "dd.MM.yyyy";
        return local.ToString(pattern, CultureInfo.InvariantCulture) + " " + hm;
    }

    /// <summary>Срок по дате/времени задачи локально к сегодня: «Сегодня HH:mm» /
    /// «Сегодня» / «Вчера» / «dd.MM».</summary>
    private static string? Due(string? date, string? time, PhoneTexts t, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(date)) return null;
        // An unparseable date is shown as received, with the time appended if present.
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
            return date + (time is null ? "" : " " + time);
        // The sign is reversed compared with When: -1 means yesterday, and tomorrow is shown as a
        // date.
        var days = (d.Date - now.Date).Days;
        var head = days == 0 ? W(t, "IncWhenToday")
            : days == -1 ? W(t, "IncWhenYesterday")
            : d.ToString(d.Year == now.Year ? "dd.MM" : "dd.MM.yyyy", CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(time) ? head : head + " " + time;
    }

    /// <summary>Момент события → локальное время устройства: значение с offset переводится
    /// в зону, наивное считается временем зоны.
    /// Нечитаемо — <see langword="null"/>.</summary>
    internal static DateTimeOffset? LocalTime(string? at, TimeZoneInfo zone)
    {
        if (string.IsNullOrWhiteSpace(at)) return null;
        // TryParse also accepts strings without an offset, so HasOffset decides whether the parsed
        // offset is trusted.
        if (DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var withOffset) && HasOffset(at))
            return TimeZoneInfo.ConvertTime(withOffset, zone);
        if (!DateTime.TryParse(at, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var naive)) return null;
        // Clearing the kind keeps the DateTimeOffset constructor from throwing when parsing
        // yielded a Local or Utc kind whose offset differs from the zone's.
        naive = DateTime.SpecifyKind(naive, DateTimeKind.Unspecified);
        return new DateTimeOffset(naive, zone.GetUtcOffset(naive));
    }

    /// <summary>В строке есть явный UTC-offset в конце (<c>+03:00</c>, <c>Z</c>).</summary>
    private static bool HasOffset(string s)
        => s.EndsWith('Z') || s.EndsWith('z')
           || (s.Length > 6 && s[^6] is '+' or '-' && s[^3] == ':');

    /// <summary>Название карты визита под нишу в ключе i18n.</summary>
    private static string VisitKey(string visit)
        => visit switch
        {
            "reservation" => "IncVisitReservation",
            "lesson" => "IncVisitLesson",
            _ => "IncVisitBooking",
        };

    /// <summary>Подстановка значений в переведенный шаблон.</summary>
    private static string W(PhoneTexts t, string key, params (string Name, object Value)[] values)
        => PhoneTexts.FillTemplate(t.Get(key), values);

    /// <summary>Статусы заказа из CRM, после которых он в «истории»;
    /// прочие статусы — «в работе».</summary>
    public static readonly IReadOnlySet<string> DoneOrderStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "done", "cancelled", "closed" };

    /// <summary>Статусы визита/записи, при которых он уходит в «историю» даже в будущем.</summary>
    private static readonly IReadOnlySet<string> GoneVisitStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "cancelled", "canceled", "no_show", "noshow", "declined" };
}
