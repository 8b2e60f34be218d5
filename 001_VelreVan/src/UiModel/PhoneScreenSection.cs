namespace VelreVan.UiModel;


/// <summary>
/// One group of rows in a screen, holding a list of
/// <see cref="PhoneScreenItem"/> rows under a header.
/// </summary>
/// <param name="Id">
/// stable id of the section.
/// </param>
/// <param name="LabelKey">
/// localisation key of the section header.
/// </param>
/// <param name="Rows">
/// list of <see cref="PhoneScreenItem"/> rows
/// under the section header.
/// </param>
public sealed record PhoneScreenSection (
		string Id,
		string LabelKey,
		IReadOnlyList<PhoneScreenItem> Rows );
