namespace VelreVan.Discovery;

/// <summary>
/// Одна запись собственной нормы reach (contour-reach): «audience visible to
/// the authenticated actor across this actor's own brands». Форма после
/// fail-contracted разбора cloud-обёртки (`{contour,rows,brandErrors}`).
/// </summary>
public sealed record ReachRow(
    string Brand,
    string OwnerId,
    string? OwnerName,
    string? Role,
    bool Primary,
    bool Own,
    // Число мест, прописанных в аккаунте ВЛАДЕЛЬЦА в норме бренда
    // `ownerId` (а не объём самого документа `ownerId.Db`) —
    // `account.Families.Count ?? 0`. null — «не объявлено»: бренд нормы
    // есть, но владелец В НЁМ неразрешим/без делегирования (продукт TwoStep
    // оммит ключ), или эта запись хвостика листинга. 0 — действующий объявил
    // пустой корень; >0 — объём.
    int? Places)
{
    // Спрашивать стоит, пока объём не объявлен или он больше нуля.
    public bool WorthAsking => Places is null or > 0;
}

/// <summary>
/// Parse sets Contour to the requested contour after matching it against the cache, and BrandErrors
/// keys are trimmed lowercase brands.
/// </summary>
public sealed record ReachReply(
    string Contour,
    IReadOnlyList<ReachRow> Rows,
    IReadOnlyDictionary<string, string> BrandErrors);

/// <summary>
/// Четыре полиси-неудачи (paritet-definition «Coded unavailable»,
/// contract-reference «Полиси-неудачи»), sealed-исход, не исключение.
/// Unauthorized — self без идентифицированного владельца (запрос НЕ
/// отправился).
/// </summary>
public abstract record ReachResult
{
    /// <summary>
    /// Ok can carry a reply with no rows, so an empty audience counts as success, not failure.
    /// </summary>
    public sealed record Ok(ReachReply Reply) : ReachResult;
    public sealed record NotSupported : ReachResult;
    public sealed record Managed : ReachResult;
    public sealed record Unauthorized : ReachResult;
    /// <summary>
    /// This is the only outcome that carries a code; the other failures are told apart by type
    /// alone.
    /// </summary>
    public sealed record Unavailable(string Code) : ReachResult;
}
