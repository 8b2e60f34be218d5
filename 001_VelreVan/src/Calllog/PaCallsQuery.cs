using System.Text.Json.Nodes;

namespace VelreVan.Calllog;

/// <summary>Фильтр журнала звонков. Режимы: `Q` — свободный текст серверу, `Phone` — собранный
/// на клиенте номер с режимом точности (exact — дефолт, contains — подстрокой), `Phones` —
/// поимённый набор номеров из контактов. `Scope` — область журнала, «mine» не отправляется.
/// Параметры PBX — GET-query, Cloud — body.</summary>
public sealed record PaCallsQuery(
    string? Q = null,
    string? Phone = null,
    string? PhoneMode = null,
    IReadOnlyList<string>? Phones = null,
    string Scope = "mine")
{
    /// <summary>
    /// A longer Q is dropped, not cut: a 40-character Q goes to Cloud but not to PBX, and FitsPbx
    /// turns false.
    /// </summary>
    public const int PbxMaxQ = 32, CloudMaxQ = 100, MaxPhones = 50;
    public const string Exact = "exact", Contains = "contains";

    /// <summary>Задан ли хоть один фильтр: текст, номер или непустой набор номеров.</summary>
    public bool Filtered => Q is not null || Phone is not null || Phones is { Count: > 0 };

    /// <summary>Помещается ли текст запроса в лимит PBX.</summary>
    public bool FitsPbx => Q is null || Q.Length <= PbxMaxQ;

    /// <summary>Запрос свежих записей без фильтров.</summary>
    public static PaCallsQuery Feed(string scope) => new(Scope: scope);

    /// <summary>
    /// Exact is never written as phoneMode, so this query sends only phone.
    /// </summary>
    public static PaCallsQuery ForNumber(string number, string scope) => new(Phone: number, PhoneMode: Exact, Scope: scope);

    /// <summary>Единый разбор поля ввода: цифры → собранный номер (подстрокой), текст → q вместе
    /// с номерами совпавших контактов (не больше MaxPhones). Без единого фильтра — null.</summary>
    public static PaCallsQuery? FromText(string text, string scope, IReadOnlyList<string>? bookPhones = null) => CallSearch.Parse(text) switch
    {
        CallSearch.Parsed.Number n => new PaCallsQuery(Phone: n.Digits, PhoneMode: Contains, Scope: scope),
        CallSearch.Parsed.Text t => new PaCallsQuery(Q: t.ListQ, Phones: bookPhones is { Count: > 0 } b ? b.Take(MaxPhones).ToList() : null, Scope: scope) is { Filtered: true } c
            ? c
            : null,
        _ => null,
    };

    /// <summary>
    /// Builds the PBX GET parameters; limit is passed as given, with no range check.
    /// </summary>
    public JsonObject PbxArgs(string? cursor, int limit, string? before = null)
    {
        // limit — всегда; курсор важнее границы before.
        var a = new JsonObject { ["limit"] = limit };
        if (cursor is not null) a["cursor"] = cursor; else if (before is not null) a["before"] = before;
        FillCommon(a, PbxMaxQ);
        // Scope "mine" is never sent; any other scope goes only to PBX, since FillCloud writes no
        // scope.
        if (Scope != "mine") a["scope"] = Scope;
        return a;
    }

    /// <summary>Только Cloud: поля фильтра в тело запроса.</summary>
    public void FillCloud(JsonObject body) => FillCommon(body, CloudMaxQ);

    /// <summary>Поля фильтра: номер с режимом точности (exact не отправляется), набор номеров, текст.</summary>
    private void FillCommon(JsonObject a, int maxQ)
    {
        if (Phone is not null)
        {
            a["phone"] = Phone;
            if (PhoneMode is not null && PhoneMode != Exact) a["phoneMode"] = PhoneMode;
        }
        // Capped again because a directly built query can hold more than MaxPhones numbers; the
        // extra ones are dropped in list order.
        if (Phones is { Count: > 0 } ph) a["phones"] = new JsonArray(ph.Take(MaxPhones).Select(p => (JsonNode?)JsonValue.Create(p)).ToArray());
        // Только в пределах лимита сервера.
        if (Q is { } q && q.Length <= maxQ) a["q"] = q;
    }
}
