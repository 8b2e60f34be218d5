using VelreVan.Manage.Pbx;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// Состояние транка на машине: регистрация, ошибки
/// и применённая ревизия.
/// </summary>
public sealed record PbxMachineTrunk(
    bool Present,
    bool? Registered,
    string? State,
    int? RegErrorCode,
    string? RegErrorKind,
    bool Stopped,
    long? AppliedRev,
    bool ApplyError,
    long? RegSinceMs = null);
