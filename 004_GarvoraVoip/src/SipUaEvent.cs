namespace Garvora.Voip;

/// <summary>Событие слоя SIP, поставляемое в UI-поток.</summary>
public abstract record SipUaEvent
{
    /// <summary>Смена состояния регистрации.</summary>
    public sealed record Registration(SipUaRegistrationState State, int? Code = null, string? Reason = null) : SipUaEvent;

    /// <summary>Новый входящий вызов; необязательные поля — данные PBX
    /// о вызове, линии, автоответе и номере.</summary>
    public sealed record Incoming(
        string CallId,
        string From,
        string FromName,
        string? PbxCallId = null,
        PbxRing? Ring = null,
        string? RingKey = null,
        string? Line = null,
        PbxAutoAnswer? AutoAnswer = null,
        string? LineNumber = null,
        string? LineId = null,
        string? TranslateAuto = null,
        string? FreePhone = null) : SipUaEvent;

    /// <summary>Смена состояния вызова.</summary>
    public sealed record Call(string CallId, VoipCallState State, int? Code = null, string? Reason = null) : SipUaEvent;

    /// <summary>Media of the call is up: <paramref name="Early"/> for early media of an 18x.</summary>
    public sealed record Connected(string CallId, bool Early = false) : SipUaEvent;

    /// <summary>Шаг перевода вызова.</summary>
    public sealed record Transfer(string CallId, int Code, string? Reason, bool ViaNotify) : SipUaEvent;

    /// <summary>Смена состояния медиасессии.</summary>
    public sealed record Media(string CallId, string State) : SipUaEvent;

    /// <summary>Удалённая идентификация.</summary>
    public sealed record RemoteIdentity(string CallId, string? Uri, string? Name) : SipUaEvent;

    /// <summary>Удалённое видео активно/неактивно.</summary>
    public sealed record Video(string CallId, bool RemoteActive) : SipUaEvent;

    /// <summary>Попытка переподключения: номер попытки, задержка, причина.</summary>
    public sealed record Reconnecting(int Attempt, int DelayMs, string Reason) : SipUaEvent;

    /// <summary>Разрыв соединения.</summary>
    public sealed record ConnectionDropped(ConnDrop Drop) : SipUaEvent;

    /// <summary>Требуется обновление TURN-сервера.</summary>
    public sealed record TurnRefreshNeeded(string Reason) : SipUaEvent;

    /// <summary>Метрика вызова.</summary>
    public sealed record Metric(string CallId, CallMetric Value) : SipUaEvent;

    /// <summary>Переключение транспорта сигнализации.</summary>
    public sealed record SignalingSwitch(TransportSwitchEvent Event) : SipUaEvent;

    /// <summary>Путь сигнализации (<see cref="SignalingPath"/>) изменился.</summary>
    public sealed record SignalingPathChanged(SignalingPath Path, SignalingRouteMemory Memory) : SipUaEvent;

    /// <summary>Регистрация на новом соединении.</summary>
    public sealed record RegisteredNewConnection(string? Path) : SipUaEvent;

    /// <summary>Уведомление PBX о журнале вызовов.</summary>
    public sealed record PbxCalllog(string Body) : SipUaEvent
    {
        /// <summary>
        /// Replaces the record's generated ToString so that logging this event prints only the body
        /// length, never the notification text. A null Body would throw here, since the
        /// non-nullable annotation is not enforced at runtime.
        /// </summary>
        public override string ToString() => $"PbxCalllog({Body.Length} симв.)";
    }

    /// <summary>Уведомление PBX о звонке на линию.</summary>
    public sealed record PbxRinging(string Body) : SipUaEvent
    {
        /// <summary>
        /// Same rule as PbxCalllog: only the body length reaches the log, so the ringing
        /// notification text is kept out of the generated record output.
        /// </summary>
        public override string ToString() => $"PbxRinging({Body.Length} симв.)";
    }

    /// <summary>Уведомление PBX о телефоне.</summary>
    public sealed record PbxPhone(string Body) : SipUaEvent
    {
        /// <summary>
        /// Same rule as PbxCalllog: only the body length is printed. Equality and hashing still
        /// come from the record and still compare Body.
        /// </summary>
        public override string ToString() => $"PbxPhone({Body.Length} симв.)";
    }

    /// <summary>Индикатор ожидающих голосовых сообщений.</summary>
    public sealed record Mwi(bool Waiting, int NewCount, int OldCount) : SipUaEvent;

    /// <summary>Состояние линии PBX.</summary>
    public sealed record LineState(
        string Target,
        string Event,
        string? State,
        string? Direction = null,
        string? Peer = null) : SipUaEvent
    {
        /// <summary>
        /// Replaces the generated ToString and prints only Target, Event, State and Direction. Peer
        /// never appears in the output. A null State prints as "-", and a null Direction drops its
        /// comma and value. For example, LineState("101", "ringing", null) prints "LineState(101,
        /// ringing, -)". With Direction "in" added it prints "LineState(101, ringing, -, in)".
        /// </summary>
        public override string ToString() =>
            $"LineState({Target}, {Event}, {State ?? "-"}{(Direction == null ? "" : ", " + Direction)})";
    }

    /// <summary>Ошибка уровня подписки/медиа (вне смены состояния вызова).</summary>
    public sealed record Error(string CallId, string Message) : SipUaEvent;

    /// <summary>Входящий SIP MESSAGE отклонён с кодом ответа.</summary>
    public sealed record MessageRejected(int Code, string Detail) : SipUaEvent;
}
