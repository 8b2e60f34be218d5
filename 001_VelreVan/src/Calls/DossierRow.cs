namespace VelreVan.Calls;

/// <summary>One row of a dossier section — the shape the PC's SectionList cells
/// take: an id, the main text, and the optional second and third cell texts
/// (dossier.html's rowHtml, already escaped by the producer). CallId names the
/// loaded call a Calls row refers to; a tap selects that call in the
/// bar row (no app built). Null everywhere else — the PC's cells make nothing
/// of an id, so the tablet's display ignores it.</summary>
public sealed record DossierRow(string Id, string Text, string? Second = null, string? Third = null, string? CallId = null);
