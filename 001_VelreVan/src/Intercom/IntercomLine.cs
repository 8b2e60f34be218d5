namespace VelreVan.Intercom;

/// <summary>Строка разговора: своя или собеседника, номер сегмента, исходный текст, перевод и его язык.</summary>
public sealed record IntercomLine(bool Mine, int Seg, string Source, string Translated, string Lang);
