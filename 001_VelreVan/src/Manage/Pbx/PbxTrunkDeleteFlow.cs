using VelreVan.Manage.Pbx;

namespace VelreVan.Manage.Pbx;

/// <summary>Строка использования сервиса: ключ, параметры и необязательный оператор.</summary>
public sealed record PbxUsageLine(
    string Key,
    IReadOnlyDictionary<string, string> Params,
    string? OperatorId = null);

/// <summary>
/// Ход удаления сервиса: где он используется, можно ли удалить
/// принудительно, заблокировано ли удаление и ключ.
/// </summary>
public sealed record PbxTrunkDeleteFlow(
    string TrunkId,
    IReadOnlyList<PbxUsageLine> Usage,
    bool CanForce = false,
    bool Blocked = false,
    string? Key = null)
{
    /// <summary>Нет использований и не задан ключ.</summary>
    public bool Confirm => Usage.Count == 0 && Key is null;
}
