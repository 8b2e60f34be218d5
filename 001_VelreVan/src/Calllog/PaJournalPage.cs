namespace VelreVan.Calllog;

/// <summary>Страница журнала звонков: записи, признак продолжения, курсор и покрытие.</summary>
public sealed record PaJournalPage(IReadOnlyList<VelreVan.Api.PhonePbxLogEntry> Items, bool More, string? Cursor, PaJournalCoverage Coverage);
