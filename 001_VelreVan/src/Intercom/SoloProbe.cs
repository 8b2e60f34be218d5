namespace VelreVan.Intercom;

/// Итог пробы на железе: может ли этот компьютер поднять второй захват и вторую колонку вместе
/// с основными.
public sealed record SoloProbe(bool DualCapture, bool DualOutput, string? Error);
