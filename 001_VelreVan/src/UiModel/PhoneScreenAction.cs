namespace VelreVan.UiModel;


/// <summary>
/// One selectable action shown on a screen.
/// </summary>
/// <param name="Action">
/// opcode of the action.
/// </param>
/// <param name="TestId">
/// stable id of the action.
/// </param>
/// <param name="Icon">
/// path to the icon source, or <c>null</c>.
/// </param>
/// <param name="Glyph">
/// text glyph shown for the action.
/// </param>
/// <param name="Target">
/// target to fire on select, or <c>null</c>.
/// </param>
public sealed record PhoneScreenAction (
		string Action,
		string TestId,
		string Icon,
		string Glyph,
		string Target );
