namespace VelreVan.UiModel;


/// <summary>
/// One row in a screen section.
/// </summary>
/// <param name="TestId">
/// stable id of the row.
/// </param>
/// <param name="Kind">
/// classification of the row's content.
/// </param>
/// <param name="LabelKey">
/// localisation key of the row label.
/// </param>
/// <param name="Target">
/// action target of the row, or <c>null</c>.
/// </param>
public sealed record PhoneScreenItem (
		string TestId,
		string Kind,
		string LabelKey,
		string Target )
{
	/// <summary>
	/// sub-rows of the row; empty unless set.
	/// </summary>
	public IReadOnlyList<PhoneScreenItem> Rows { get; init; } = Array.Empty<PhoneScreenItem> ();
}
