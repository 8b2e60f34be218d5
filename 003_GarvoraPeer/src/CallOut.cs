namespace Garvora.Peer;

/// <summary>Выходы автомата звонка: отправка сообщения, обновление интерфейса, медиа-операция.</summary>
public abstract record CallOut
{
    /// <summary>Отправить сообщение Msg адресату To.</summary>
    public sealed record Send(string To, Dictionary<string, object?> Msg) : CallOut;
    /// <summary>
    /// Screen update for a call. Reason and the flags stay null unless given, so callers can leave
    /// them unset.
    /// </summary>
    public sealed record Ui(string CallId, string St, string? Reason = null, bool? Stranger = null, bool? RemoteHold = null, bool? LocalHold = null) : CallOut;

    /// <summary>Медиа-операция Op для звонка CallId с поколением Gen.</summary>
    public sealed record Media(string CallId, string Op, int Gen) : CallOut;
}
