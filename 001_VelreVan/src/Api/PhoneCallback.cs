namespace VelreVan.Api;

/// <summary>Обратный звонок из пропущенных.</summary>
public sealed record PhoneCallback(
    string Id,
    string Phone,
    string? LocationId = null,
    long MissedAtMs = 0,
    long? LastMissedAtMs = null,
    int Attempts = 1,
    string Status = PhoneCallback.StatusNew,
    string? Source = null,
    string? LineLabel = null,
    string? Name = null,
    string? Comment = null,
    string? AssigneeSub = null,
    string? AssigneeName = null,
    long? DueAtMs = null)
{
    /// <summary>
    /// Status is a plain string compared by equality with Open, so any value other than exactly
    /// "new" counts as closed.
    /// </summary>
    public const string StatusNew = "new";
    public const string StatusDone = "done";
    /// <summary>
    /// Stored value is "gaveup" without a separator; a differently spelled status would not match
    /// this constant.
    /// </summary>
    public const string StatusGaveUp = "gaveup";

    /// <summary>Без закрывающего статуса; все остальные полезны UI и не ограничивают новый звонок по номеру.</summary>
    public bool Open => Status == StatusNew;
    /// <summary>
    /// Set only when a case is closed; stays null while Status is still "new", so Open is decided
    /// by Status alone.
    /// </summary>
    public long? DoneAtMs { get; init; }
    /// <summary>Снимок линии очереди из отчёта origin; UI-фильтр показывает только совпадение с текущей линией.</summary>
    public string? LineId { get; init; }
    /// <summary>
    /// Paired with DoneAtMs as the record of who closed the case.
    /// </summary>
    public string? ClosedBy { get; init; }
    /// <summary>
    /// Used as AtMs when Assignee is rebuilt, so it only matters while AssigneeSub is non-empty.
    /// </summary>
    public long? AssigneeAtMs { get; init; }
    /// <summary>Полный актор ответственного; отдельные Assignee* остаются проекцией для совместимости.</summary>
    public PhoneCaseActor? Assignee => AssigneeSub is { Length: > 0 } sub
        ? new PhoneCaseActor(sub, AssigneeName, AssigneeAtMs)
        : null;
    /// <summary>Короткая exclusive-аренда кейса на время открытого исходящего звонка.</summary>
    public PhoneCaseLease? Calling { get; init; }
    /// <summary>Актор, который перевёл внутреннее задание в рабочее состояние.</summary>
    public PhoneCaseActor? CreatedBy { get; init; }
    /// <summary>Закрытый набор назначения; пустой результат означает отсутствие получателей, а не доступность для всех.</summary>
    public PhoneTaskRoute? Route { get; init; }
    /// <summary>Время отложенного старта внутреннего исходящего; null и 0 — исторически немедленный.</summary>
    public long? NotBeforeMs { get; init; }
    public PhoneTaskOffer? Offer { get; init; }
    public string? SourceCallId { get; init; }
    public long? SourceCallAtMs { get; init; }
    public string? Origin { get; init; }
    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int ContentRev { get; init; }
    /// <summary>Базовый телефон, гейт готовности и лимит попыток внутренних/auto исходящих.</summary>
    public PhoneTaskPreparation? Preparation { get; init; }
    public string? PaCallRef { get; init; }
    public string? PaCaseRev { get; init; }
}

/// <summary>Оператор кейса. Sub — стабильная идентичность, Name только вторичная подпись.</summary>
public sealed record PhoneCaseActor(string Sub, string? Name = null, long? AtMs = null, string? Surface = null);

/// <summary>Временная монопольная аренда кейса для исходящего звонка.</summary>
public sealed record PhoneCaseLease(string Sub, string? Name = null, long UntilMs = 0);
