namespace Garvora.Voip.Cloud;

/// <param name="CallId">Идентификатор облачного звонка.</param>
/// <param name="LocationId">Идентификатор расположения.</param>
/// <param name="Domain">Облачный домен звонка.</param>
/// <param name="Phase">Состояние облачного окна.</param>
/// <param name="CallerKind">Тип вызывающей стороны.</param>
/// <param name="CallerLabel">Подпись вызывающего; пустая — нет.</param>
/// <param name="CallerExt">Добавочный номер вызывающего; пустая — нет.</param>
/// <param name="Mine">Облачное окно принадлежит этому устройству.</param>
/// <param name="RingUntil">Момент окончания вызова.</param>
/// <param name="EndReason">Причина завершения.</param>
/// <param name="Origin">Источник облачного окна.</param>
/// <param name="Held">Облачный звонок удержан.</param>
public sealed record CloudCallInfo(
    string CallId,
    string LocationId,
    string Domain,
    CloudCallPhase Phase,
    string CallerKind,
    string? CallerLabel,
    string? CallerExt,
    bool Mine,
    long RingUntil,
    string EndReason,
    CloudOrigin Origin,
    bool Held = false)
{
    /// <summary>
    /// The label and extension are combined only when both are non-empty: "Reception" with "204"
    /// gives "Reception (204)". A null label falls back to the extension. An empty label gives "",
    /// and both null gives null.
    /// </summary>
    public string? CallerName => CallerLabel switch
    {
        { Length: > 0 } l when CallerExt is { Length: > 0 } x => $"{l} ({x})",
        _ => CallerLabel ?? CallerExt,
    };
};

/// <summary>Источник облачного окна.</summary>
public sealed record CloudOrigin(string Channel, string Page, string Branch);
