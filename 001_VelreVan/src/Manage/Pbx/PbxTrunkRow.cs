using VelreVan.Manage.Pbx;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Одна строка таблицы Пбх: транк, его состояние и
/// число занятых номеров.
/// </summary>
public sealed record PbxTrunkRow(
    PbxTrunk Trunk,
    PbxTrunkStatus Status,
    int Numbers);
