namespace VelreVan.Calls;

/// <summary>
/// The caller name chosen for display: the name (null when none was usable), the source it came
/// from ("contacts", "book", "crm", "signaling" or "number") and the text to show.
/// </summary>
public sealed record CallerNamePick(string? Name, string Source, string Shown);
