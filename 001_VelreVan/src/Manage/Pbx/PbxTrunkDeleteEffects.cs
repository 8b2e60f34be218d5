using VelreVan.Manage.Pbx;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Последствия удаления сервиса: привязанные номера и признак
/// <c>OnlyProvider</c>.
/// </summary>
public sealed record PbxTrunkDeleteEffects(
    IReadOnlyList<string> Numbers,
    bool OnlyProvider);
