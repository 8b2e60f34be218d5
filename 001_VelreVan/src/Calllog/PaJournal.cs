using System.Text.Json.Nodes;

using VelreVan.Api;
using Garvora.Voip;

namespace VelreVan.Calllog;

/// <summary>Результат чтения журнала PBX: страница или код отказа.</summary>
public abstract record PaJournalRead
{
    /// <summary>
    /// The private constructor keeps the nested Ok and Refused records as the only possible
    /// results.
    /// </summary>
    private PaJournalRead() { }

    public sealed record Ok(PaJournalPage Page) : PaJournalRead;

    public sealed record Refused(string Code) : PaJournalRead;
}

/// <summary>
/// Один проход журнала с AutoMore: PbxLog отдаёт по 20 строк за раз, остаток догоняем следующими
/// страницами. Шаги ограничены сверху (8 страниц = 160 строк), и проход останавливается, как только
/// набрано <c>want</c> строк.
/// </summary>
/// <remarks>
/// Дедуп по callId: бесплатная защита от записи, перетекшей на край страницы.
/// </remarks>
public static class PaJournalReader
{
    public const int PageRows = 20;
    public const int AutoPages = 8;

    public static async Task<PaJournalRead> ReadAsync(
        Func<JsonObject, Task<PaOutcome>> call, PaCallsQuery q,
        string? cursor, string? before = null, int want = PageRows, int maxPages = AutoPages)
    {
        var items = new List<PhonePbxLogEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        PaJournalCoverage? coverage = null;
        var more = false;
        for (var i = 0; i < maxPages; i++)
        {
            // The `before` bound goes only with the first call. Later pages continue from the
            // cursor alone.
            var outcome = await call(q.PbxArgs(cursor, PageRows, i == 0 ? before : null)).ConfigureAwait(false);
            // A failure after the first page still returns the rows collected so far. The returned
            // cursor is the one that just failed, so the next "more" retries that page. Only a
            // failure on the first call becomes Refused.
            if (outcome is not PaOutcome.Ok ok)
                return i > 0
                    ? new PaJournalRead.Ok(new PaJournalPage(items, more, cursor, coverage))
                    : new PaJournalRead.Refused(Code(outcome));

            foreach (var e in Rows(ok.Data["items"] as JsonArray))
                if (seen.Add(e.CallId))
                    items.Add(e);
            // If a page has no coverage block, the last known coverage is kept.
            coverage = PaJournalCoverage.Parse(ok.Data["coverage"] as JsonObject) ?? coverage;
            // Only a JSON true counts. A missing value, a string or a number means no more.
            more = ok.Data["more"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
            var next = ok.Data["cursor"] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
            // A "more" flag without a non-empty cursor is treated as the end of the log.
            if (!more || next is null)
            { more = false; cursor = null; break; }
            cursor = next;
            // The cursor is advanced before this check, so stopping early still leaves a resumable
            // cursor. For example, with want = 20, one page of 20 new rows stops after one call.
            // Duplicates can make the loop take more pages, up to maxPages.
            if (items.Count >= want) break; // экрану хватает — остаток догонит «ещё»
        }
        return new PaJournalRead.Ok(new PaJournalPage(items, more, more ? cursor : null, coverage));
    }

    /// <summary>PbxLog-записи из <c>items</c>.</summary>
    public static IReadOnlyList<PhonePbxLogEntry> Rows(JsonArray? items)
    {
        var rows = new List<PhonePbxLogEntry>();
        if (items is null) return rows;
        foreach (var node in items)
        {
            if (node is not JsonObject o) continue;
            var row = Row(o);
            if (row is not null) rows.Add(row);
        }
        return rows;
    }

    /// <summary>Одна PbxLog-запись; без callId или с битым JSON — <c>null</c>.</summary>
    public static PhonePbxLogEntry? Row(JsonObject o)
    {
        try
        {
            // The node is serialized to text and parsed again so that the JsonElement-based parser
            // can be reused.
            using var doc = System.Text.Json.JsonDocument.Parse(o.ToJsonString());
            var row = PhoneJson.PbxLogEntry(doc.RootElement);
            // An empty callId would break deduplication, so such rows are dropped.
            return row.CallId.Length == 0 ? null : row;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static string Code(PaOutcome o) => o switch
    {
        PaOutcome.Failed f => f.Code,
        PaOutcome.NotSent n => "not_sent:" + n.Reason,
        PaOutcome.Unknown u => "unknown:" + u.Reason,
        _ => "unknown",
    };
}

/// <summary>
/// Чтение истории вызовов: сначала PBX (через <see cref="IPaJournalPort"/>), докачка за его окном —
/// облаком. Записи дедуплицируются по callId.
/// </summary>
/// <remarks>
/// Две независимые линии курсора: у PBX своя, у облака своя, и смешивать их нельзя — поэтому граница
/// <see cref="CloudFrom"/> берётся из длины <c>_items</c> в момент первого запроса за облако.
/// </remarks>
public sealed class PaJournalFeed
{
    private readonly IPaJournalPort? _pa;
    private readonly Func<PaCallsQuery, string?, Task<PhonePbxLogPage>> _cloud;
    private readonly Func<bool> _cloudOnline;
    private readonly List<PhonePbxLogEntry> _items = new();
    /// <summary>
    /// One set is shared by the PBX and cloud branches, so cloud rows that repeat PBX rows are
    /// dropped.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private string? _pbxCursor;
    private bool _cloudStarted;

    public PaJournalFeed(PaCallsQuery query, IPaJournalPort? pa,
        Func<PaCallsQuery, string?, Task<PhonePbxLogPage>> cloud, Func<bool>? cloudOnline = null)
    {
        Query = query;
        _pa = pa;
        _cloud = cloud;
        _cloudOnline = cloudOnline ?? (() => true);
    }

    public PaCallsQuery Query { get; }

    /// <summary>Все принятые строки в порядке показа.</summary>
    public IReadOnlyList<PhonePbxLogEntry> Items => _items;
    /// <summary>В ветке PBX, а не в облаке.</summary>
    public bool FromPbx { get; private set; }
    /// <summary>Код отказа PBX, если PBX отказал.</summary>
    public string? PbxRefusal { get; private set; }
    /// <summary>Индекс строки, с которой начались облачные страницы после PBX-ветки.</summary>
    public int? CloudFrom { get; private set; }
    public string? CloudFromCallId => CloudFrom is { } f && f < _items.Count ? _items[f].CallId : null;

    /// <summary>Покрытие PBX (блок <c>coverage</c>).</summary>
    public PaJournalCoverage? Coverage { get; private set; }

    /// <summary>Курсор (<c>nextBefore</c>) для следующей облачной страницы.</summary>
    public string? CloudNext { get; private set; }
    /// <summary>Последняя принятая облачная страница.</summary>
    public PhonePbxLogPage? CloudPage { get; private set; }
    public bool Loaded { get; private set; }
    /// <summary>Хвост истории по покрытию PBX; после начала облачной ветки — <see cref="HistoryTail.None"/>.</summary>
    public HistoryTail Tail =>
        FromPbx && !_cloudStarted ? PaJournalCoverage.Tail(Coverage, _pbxCursor != null, _cloudOnline()) : HistoryTail.None;
    /// <summary>Есть что дозагрузить.</summary>
    public bool CanMore => Loaded && (FromPbx && !_cloudStarted ? _pbxCursor != null || Tail == HistoryTail.CloudMore : CloudNext != null);
    /// <summary>Нижняя граница охваченного PBX окна.</summary>
    public long? WindowFromMs => Coverage?.FromAtMs;

    /// <summary>
    /// Первый заход: сначала PBX (<see cref="TryPbxAsync"/>), облако — только если PBX не взялся.
    /// </summary>
    public async Task StartAsync()
    {
        if (await TryPbxAsync().ConfigureAwait(false)) return;
        var page = await _cloud(Query, null).ConfigureAwait(false);
        AcceptCloud(page);
        Loaded = true;
    }

    /// <summary>
    /// Первая PBX-страница, если PBX доступен и фильтр запроса ему подходит. При отказе запоминает код
    /// и возвращает <c>false</c>.
    /// </summary>
    public async Task<bool> TryPbxAsync()
    {
        if (_pa is null || !PaJournalRoutes.SearchOnPbx(_pa.Capabilities, _pa.Live()) || !Query.FitsPbx)
            return false;
        switch (await _pa.QueryAsync(Query, null, null, PaJournalReader.PageRows).ConfigureAwait(false))
        {
            case PaJournalRead.Ok ok:
                FromPbx = true;
                AcceptPbx(ok.Page);
                Loaded = true;
                return true;
            case PaJournalRead.Refused refusal:
                PbxRefusal = refusal.Code;
                return false;
            // Any other result records no refusal. The caller falls back to the cloud.
            default:
                return false;
        }
    }

    /// <summary>Нижняя граница докачки из облака в офлайне (<see cref="HistoryTail.Offline"/>).</summary>
    public long? OfflineFromMs => Tail == HistoryTail.Offline ? WindowFromMs ?? _items.LastOrDefault()?.StartedAtMs : null;

    /// <summary>
    /// Ещё страница. Пока живёт PBX-ветка и облачная ещё не началась, идём в PBX по его курсору.
    /// Иначе — облако: первая облачная страница стартует от последней принятой записи, следующие идут
    /// по <see cref="CloudNext"/>.
    /// </summary>
    public async Task MoreAsync()
    {
        if (!CanMore) return;

        // пока у PBX есть курсор — следующая PBX-страница
        if (FromPbx && !_cloudStarted && _pbxCursor is { } cur && _pa is not null)
        {
            switch (await _pa.QueryAsync(Query, cur, null, PaJournalReader.PageRows).ConfigureAwait(false))
            {
                case PaJournalRead.Ok ok:
                    AcceptPbx(ok.Page);
                    return;
                case PaJournalRead.Refused refusal:
                    PbxRefusal = refusal.Code;
                    // Clearing the cursor ends PBX paging. If the cloud is offline, paging stops
                    // here and the branch stays on PBX.
                    _pbxCursor = null;
                    if (!_cloudOnline()) return;
                    break; // дальше облако
                // Any other result also falls through to the first cloud page.
                default:
                    break;
            }
        }

        PhonePbxLogPage page;
        if (FromPbx && !_cloudStarted)
        {
            // CloudFrom is fixed before the fetch. The first cloud page starts from the last
            // accepted row rather than CloudNext, because the two cursor lines must not mix.
            _cloudStarted = true;
            CloudFrom = _items.Count;
            page = await _cloud(Query, PbxCalllogSync.CloudBefore(_items.LastOrDefault())).ConfigureAwait(false);
        }
        else
        {
            page = await _cloud(Query, CloudNext).ConfigureAwait(false);
        }
        AcceptCloud(page);
        // For example, with 30 rows and a cloud page of only duplicates, CloudFrom equals 30 and
        // is cleared.
        if (CloudFrom == _items.Count) CloudFrom = null; // ничего не прислали — границы хвоста нет
    }

    private void AcceptPbx(PaJournalPage p)
    {
        foreach (var e in p.Items) if (_seen.Add(e.CallId)) _items.Add(e);
        Coverage = p.Coverage ?? Coverage;
        // The cursor is kept only while the page says more is available.
        _pbxCursor = p.More ? p.Cursor : null;
    }

    private void AcceptCloud(PhonePbxLogPage page)
    {
        // CloudPage is replaced even when every row is a duplicate.
        CloudPage = page;
        foreach (var e in page.Items) if (_seen.Add(e.CallId)) _items.Add(e);
        // A null NextBefore ends cloud paging through CanMore.
        CloudNext = page.NextBefore;
    }
}

/// <summary>
/// Привязка журнала вызовов: sub, владелец, место, признак push и бренд. Push и pull независимы:
/// журнал читается и при push=False.
/// </summary>
public sealed record PbxCalllogBinding(string Sub, string? OwnerId, string? LocationId, bool Push, string? Brand = null)
{
    /// <summary>
    /// Place leaves out Push, which has no effect on reading the log.
    /// </summary>
    public PbxCalllogPlace Place => new(Sub, OwnerId, LocationId, Brand);
}
