using System;
using System.Collections.Generic;
using Garvora.Voip.Intercom;

namespace VelreVan.Intercom;

// Интерком укладывается в тот же контракт внешнего Place, что бейдж, встреча
// и обход: сид приходит Terminal.v1-кадром place.enter (TS /terminal/intercom).
// Раздельные члены контракта — линия Владельца (ownerId + wsUrl: клиент ходит
// в linePairToken по HTTP этого же origin) и служебные поля брендинга/облака/
// языка. Точки собственные: WS линии к менеджер-DO, relay-токены.
public sealed record IntercomPlace(
    string OwnerId,
    string LocationId,
    string WsUrl,
    string Brand,
    string Cloud,
    string InstallId,
    string UiLang);

// Срез интерфейса: кадры компонента — это IntercomView, а не строковые статусы.
// Роль — из интерфейсного контракта token/init пульта Владельца:
// "station" | "point" | "peer".
public sealed record IntercomView(
    IcomRole Role,
    bool Loading,
    bool Available,
    string? Reason,
    string? Error,
    IntercomPairState Pair,
    string? DeviceLabel,
    bool Mode,
    bool Connecting,
    IntercomTalkState Talk,
    string? PeerLang,
    string? PeerLangSource,
    IntercomMicState Mic,
    IReadOnlyList<IntercomLine> Feed,
    string? Code,
    long CodeExpiresAt,
    IReadOnlyList<string> Disclose,
    bool Channel)
{
    /// <summary>
    /// Starting view: loading, nothing available, no pairing, empty lists and a zero code expiry.
    /// It is shared, and updates go through with-expressions that copy it, so it stays unchanged.
    /// Record equality compares Feed and Disclose by reference, so new lists with equal contents
    /// still make two views unequal.
    /// </summary>
    public static readonly IntercomView Empty = new IntercomView(
        IcomRole.Staff, true, false, null, null, IntercomPairState.None, null, false, false,
        IntercomTalkState.Idle, null, null, IntercomMicState.Off, Array.Empty<IntercomLine>(),
        null, 0, Array.Empty<string>(), false);

    /// <summary>
    /// These init-only members sit outside the positional constructor, so they start at null or
    /// false, including in Empty, and are set only through initializers or with-expressions.
    /// </summary>
    public string? Ended { get; init; }
    public string? Listen { get; init; }
    public bool FarHint { get; init; }
    public bool AutoOff { get; init; }
    public bool LineLost { get; init; }
    // Владелец ушёл с пульта.
    public bool PeerAway { get; init; }

    // Пока Владелец не ушёл, PeerOffline показывается как Paired.
    public IntercomPairState PairShown =>
        Pair == IntercomPairState.PeerOffline && !PeerAway ? IntercomPairState.Paired : Pair;
    public bool Offline { get; init; }
    public string? MicIssue { get; init; }
    public LangLockOffer? LangOffer { get; init; }
    public LangLockNotice? LangNotice { get; init; }
    public bool LangOff { get; init; }
    public bool Guest { get; init; }
    public string? PointMic { get; init; }
    public bool ModeStarting { get; init; }
    public bool OpenStand { get; init; }
}
