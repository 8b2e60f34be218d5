using VelreVan.Manage.Pbx;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Найденный номер Пбх: его статус и доступные
/// над ним действия.
/// </summary>
public sealed record PbxDiscovered(
    string Number,
    string Status,
    IReadOnlyList<string> Actions);
