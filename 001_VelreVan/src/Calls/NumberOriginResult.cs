namespace VelreVan.Calls;

/// <summary>Откуда номер: страна, вид источника, исходная запись и поясняющий текст.</summary>
public sealed record NumberOriginResult(string Country, string Kind, string Home, string Text);
