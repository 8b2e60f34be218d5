namespace VelreVan.Home;

/// <summary>The PA's two observable read axes: On site and Dnd. <c>null</c>
/// per axis = not observable. The pending flags mark unfinished writes;
/// <see cref="Stale"/>, <see cref="ObservedAt"/> and
/// <see cref="ChangedElsewhere"/> describe the observation.</summary>
public sealed record PresenceFacts(
    bool? OnSite, bool? Dnd,
    bool PausePending = false, bool DndPending = false,
    bool Stale = false, string? ObservedAt = null, bool ChangedElsewhere = false);
