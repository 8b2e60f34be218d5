namespace VelreVan.LocalSip;

/// <summary>
/// Файл, который нельзя понять, рядом с понятными линиями, а не «их
/// нет» — иначе пользователь попробует удалить их.
/// </summary>
public sealed record UnreadableLine(string File, string Reason);
