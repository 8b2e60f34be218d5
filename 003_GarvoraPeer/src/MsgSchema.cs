using System.Collections.Generic;

namespace Garvora.Peer;

/// <summary>Схема сообщения: класс конверта, обязательные и необязательные поля.</summary>
internal sealed record MsgSchema(
    EnvClass Cls,
    IReadOnlyDictionary<string, FieldCheck> Req,
    IReadOnlyDictionary<string, FieldCheck>? Opt = null);
